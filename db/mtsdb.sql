-- SMS agent database (appSetting "mtsdb" is its MySQL connection string): the agent's queue
-- tables. The sites insert one row per message; the agent (not part of this project) sends the
-- rows with tran_status '1' and updates them. Only the columns the code uses:
--   BaseController SaveSmsMulti/SendSms: tran_phone, tran_callback, tran_msg, tran_date, tran_type, tran_etc2 (+ tran_subject for LMS)
--   ACommonController SEM (type 3):      tran_phone, tran_callback, tran_msg, tran_date, tran_type, tran_etc1, tran_etc2
-- tran_type: 0 = SMS (mts_sms_msg), 4 = LMS (mts_mms_msg). tran_etc1 = memo number (SEM), tran_etc2 = userno.

CREATE TABLE IF NOT EXISTS mts_sms_msg (
  tran_pr       BIGINT NOT NULL AUTO_INCREMENT,
  tran_phone    VARCHAR(20)  NOT NULL,
  tran_callback VARCHAR(20)  NOT NULL DEFAULT '',
  tran_status   CHAR(1)      NOT NULL DEFAULT '1',
  tran_date     DATETIME     NOT NULL,
  tran_msg      VARCHAR(4000) NOT NULL,
  tran_type     INT          NOT NULL DEFAULT 0,
  tran_etc1     VARCHAR(160) NULL,
  tran_etc2     VARCHAR(160) NULL,
  PRIMARY KEY (tran_pr),
  KEY ix_mts_sms_msg_status (tran_status, tran_date)
) DEFAULT CHARSET=utf8mb4;

CREATE TABLE IF NOT EXISTS mts_mms_msg (
  tran_pr       BIGINT NOT NULL AUTO_INCREMENT,
  tran_phone    VARCHAR(20)  NOT NULL,
  tran_callback VARCHAR(20)  NOT NULL DEFAULT '',
  tran_status   CHAR(1)      NOT NULL DEFAULT '1',
  tran_date     DATETIME     NOT NULL,
  tran_subject  VARCHAR(120) NULL,
  tran_msg      VARCHAR(4000) NOT NULL,
  tran_type     INT          NOT NULL DEFAULT 4,
  tran_etc1     VARCHAR(160) NULL,
  tran_etc2     VARCHAR(160) NULL,
  PRIMARY KEY (tran_pr),
  KEY ix_mts_mms_msg_status (tran_status, tran_date)
) DEFAULT CHARSET=utf8mb4;
