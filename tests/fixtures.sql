-- The rows only the tests use (ids 4xxx, 8xxx, 9xx, 10xxx, 11xx, 12xxx, 13xxx and their users), loaded by
-- ./test.sh into the slot's database after ./start.sh has made it from db/schema.sql and db/seed.sql.
SET NAMES utf8mb4;

-- Admin grading (issue 10). The jobs that make courses, tests, questions, enrolments and the learners'
-- answers belong to other areas: here one course (10001) with its final test (exno 10001: a choice, a short
-- answer, an essay), an assignment (sdno 10001) and a discussion (sdno 10002), four learners enrolled
-- (lectno 10001..10004), their test answers, submissions and discussion posts.
INSERT INTO users (userno, userid, userpass, username, usertype, asno, status) VALUES
  (10001, 'grade1', SHA2('Grade!2345', 256), '채점일', 1, 1, 1),
  (10002, 'grade2', SHA2('Grade!2345', 256), '채점이', 1, 1, 1),
  (10003, 'grade3', SHA2('Grade!2345', 256), '채점삼', 1, 1, 1),
  (10004, 'grade4', SHA2('Grade!2345', 256), '채점사', 1, 1, 1);
INSERT INTO cm (cmno, cname, cshape) VALUES (10001, '채점 과정', 1);
INSERT INTO lect (lectno, userno, cmno, sdate, edate) VALUES
  (10001, 10001, 10001, '2024-03-01', '2024-03-31 23:59:59'), (10002, 10002, 10001, '2024-03-01', '2024-03-31 23:59:59'),
  (10003, 10003, 10001, '2024-03-01', '2024-03-31 23:59:59'), (10004, 10004, 10001, '2024-03-01', '2024-03-31 23:59:59');
INSERT INTO question (qno, qtext, atype, ispassspace, isignorecase) VALUES
  (10001, '1 + 1 = ?', 0, 0, 0), (10002, '미국의 도시', 1, 1, 1), (10003, '소감을 쓰시오', 2, 0, 0);
INSERT INTO questionitem (qino, qno, qiseq, isright, qitext) VALUES
  (10001, 10001, 1, 0, '1'), (10002, 10001, 2, 1, '2'), (10003, 10001, 3, 0, '3'), (10004, 10002, 1, 1, 'New York');
INSERT INTO cmex (exno, cmno, extype, eqtype, tpoint, qcount) VALUES (10001, 10001, 1, 0, 100, 3);
INSERT INTO cmexq (eqno, exno, qno, qseq, rpoint) VALUES (10001, 10001, 10001, 1, 40), (10002, 10001, 10002, 2, 30), (10003, 10001, 10003, 3, 30);
INSERT INTO lectex (lectno, exno, estate) VALUES (10001, 10001, 2), (10002, 10001, 2), (10003, 10001, 2), (10004, 10001, 2);
INSERT INTO lectexq (lectno, exno, eqno, atext) VALUES
  (10001, 10001, 10001, '10002'), (10001, 10001, 10002, 'newyork'), (10001, 10001, 10003, '좋았습니다'),
  (10002, 10001, 10001, '10002'), (10002, 10001, 10002, 'Boston'),
  (10004, 10001, 10001, '10001'), (10004, 10001, 10002, 'Busan');
INSERT INTO cmsd (sdno, cmno, sdtype, sdtitle) VALUES (10001, 10001, 1, '채점 과제'), (10002, 10001, 2, '채점 토론');
INSERT INTO lectsd (lectno, sdno, sdtext, sdstate) VALUES
  (10001, 10001, '과제 답안 1', 1), (10002, 10001, '과제 답안 2', 1), (10003, 10001, '과제 답안 3', 1),
  (10001, 10002, '토론 의견 1', 1), (10002, 10002, '토론 의견 2', 1);
INSERT INTO lectsdboard (sdno, lectno, userno, bcontent) VALUES
  (10002, 10001, 10001, '첫 글'), (10002, 10001, 10001, '둘째 글'), (10002, 10001, 10001, '셋째 글'), (10002, 10002, 10002, '한 글');
-- ---------------------------------------------------------------------------------------------------
-- learner site: courses, eligibility, schedules, study progress and attendance codes (issue 4).
-- Test data, ids 4xxx: the codes the eligibility rules name (typeman 25/27/28, typeedu 29/30/31/35,
-- typegrade 36-39), course categories 102-105, a master course 4001 with its courses 4002-4004
-- (4002: sessions 4001 online, 4002 offline with schedules 4001-4004, 4003 online; quota 1), courses
-- 4005-4007 the learner is also enrolled in (types chosen at application in pplog), course 4008 with
-- twelve one-page sessions for the learner 'studier', and the learner 'applicant' holding schedule 4002.
INSERT IGNORE INTO comcode (ccode, cgroup, cname, corder, isuse) VALUES
  (25, 'typeman', '시공담당자', 3, 1), (27, 'typeman', '공무담당자', 4, 1), (28, 'typeman', '계약담당자', 5, 1),
  (29, 'typeedu', '기본교육', 3, 1), (30, 'typeedu', '최초교육', 4, 1), (31, 'typeedu', '계속교육', 5, 1), (35, 'typeedu', '승급교육', 6, 1),
  (36, 'typegrade', '초급', 1, 1), (37, 'typegrade', '중급', 2, 1), (38, 'typegrade', '고급', 3, 1), (39, 'typegrade', '특급', 4, 1),
  (4041, 'typejob', '건축직', 1, 1), (4051, 'studyplace', '서울교육장', 1, 1), (4052, 'studyplace', '부산교육장', 2, 1);

-- studier / Learner!2345, applicant / Learner!2345
INSERT INTO users (userno, userid, userpass, username, usertype, asno, status, email, mobile) VALUES
  (4001, 'studier', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '진도학습자', 1, 1, 1, 'studier@example.com', '01040010001'),
  (4002, 'applicant', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '신청학습자', 1, 1, 1, 'applicant@example.com', '01040010002');

INSERT INTO cg (cgno, cgcode, cgname) VALUES (4001, '102', '건축'), (4002, '103', '시공'), (4003, '104', '계약'), (4004, '105', '유관');

INSERT INTO cm (cmno, cgno, cname, cshape, quota, isuse, ismaster, pcmno, rstime, retime, isseq, typeman, typeedu, typegrade, typejob) VALUES
  (4001, 4002, '[i4] 혼합과정 마스터', 2, 0, 1, 1, NULL, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 1, '25,28', '30,35', '36,38', '4041'),
  (4002, 4002, '[i4] 혼합과정 1기', 2, 1, 1, 0, 4001, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 1, '25,28', '30,35', '36,38', '4041'),
  (4003, 4002, '[i4] 혼합과정 2기', 2, 1, 1, 0, 4001, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 1, '25,28', '30,35', '36,38', '4041'),
  (4004, 4002, '[i4] 혼합과정 3기(미사용)', 2, 1, 0, 0, 4001, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 1, '25', '30', '36', '4041'),
  (4005, 4003, '[i4] 계약 승급과정', 0, 0, 1, 0, NULL, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 0, '28', '35', '38', '4041'),
  (4006, 4001, '[i4] 건축 승급과정', 0, 0, 1, 0, NULL, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 0, '28', '35', '38', '4041'),
  (4007, 4004, '[i4] 유관 기본과정', 0, 0, 1, 0, NULL, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 0, '27', '29', '36', '4041'),
  (4008, 4002, '[i4] 진도제한 과정', 0, 0, 1, 0, NULL, NOW() - INTERVAL 1 DAY, NOW() + INTERVAL 60 DAY, 0, '25', '31', '36', '4041');
INSERT INTO cmrelay (cmno, rcmno, ispre) VALUES (4002, 4005, 1), (4002, 4003, 0);

INSERT INTO ct (ctno, ctname) VALUES (4001, '[i4] 두 쪽 콘텐츠'), (4002, '[i4] 한 쪽 콘텐츠');
INSERT INTO ctpage (cpno, ctno, pseq, cpname, srcp, srcm) VALUES
  (4001, 4001, 1, '1쪽', '/contents/4001/p1.html', '/contents/4001/m1.html'),
  (4002, 4001, 2, '2쪽', '/contents/4001/p2.html', '/contents/4001/m2.html'),
  (4003, 4002, 1, '1쪽', '/contents/4002/p1.html', '/contents/4002/m1.html');

INSERT INTO cminning (cmino, cmno, ctno, iseq, ititle, isonline, isscd) VALUES
  (4001, 4002, 4001, 1, '1차시 온라인', 1, 0), (4002, 4002, NULL, 2, '2차시 집합교육', 0, 1), (4003, 4002, 4001, 3, '3차시 온라인', 1, 0),
  (4011, 4008, 4002, 1, '1차시', 1, 0), (4012, 4008, 4002, 2, '2차시', 1, 0), (4013, 4008, 4002, 3, '3차시', 1, 0),
  (4014, 4008, 4002, 4, '4차시', 1, 0), (4015, 4008, 4002, 5, '5차시', 1, 0), (4016, 4008, 4002, 6, '6차시', 1, 0),
  (4017, 4008, 4002, 7, '7차시', 1, 0), (4018, 4008, 4002, 8, '8차시', 1, 0), (4019, 4008, 4002, 9, '9차시', 1, 0),
  (4020, 4008, 4002, 10, '10차시', 1, 0), (4021, 4008, 4002, 11, '11차시', 1, 0), (4022, 4008, 4002, 12, '12차시', 1, 0);
INSERT INTO cminningscd (cmisno, cmino, estart, eend, studyplace) VALUES
  (4001, 4002, DATE(NOW() + INTERVAL 10 DAY) + INTERVAL 10 HOUR, DATE(NOW() + INTERVAL 10 DAY) + INTERVAL 18 HOUR, 4051),
  (4002, 4002, DATE(NOW() + INTERVAL 20 DAY) + INTERVAL 10 HOUR, DATE(NOW() + INTERVAL 20 DAY) + INTERVAL 18 HOUR, 4052),
  (4003, 4002, NOW() + INTERVAL 1 DAY, NOW() + INTERVAL 1 DAY + INTERVAL 8 HOUR, 4051),
  (4004, 4002, NOW() - INTERVAL 5 DAY, NOW() - INTERVAL 5 DAY + INTERVAL 8 HOUR, 4051);

INSERT INTO pplog (pplno, typeman, typeedu, typegrade, typejob) VALUES
  (4001, 25, 30, 36, 4041), (4002, 28, 35, 38, 4041), (4003, 28, 35, 38, 4041), (4004, 27, 29, 36, 4041);
INSERT INTO pay (payno, userno, pplno) VALUES (4001, 3, 4001), (4002, 3, 4002), (4003, 3, 4003), (4004, 3, 4004);
INSERT INTO lect (lectno, userno, cmno, status, sdate, edate, payno, cmisno, iscomplete) VALUES
  (4001, 3, 4002, 1, NOW(), NOW() + INTERVAL 30 DAY, 4001, 4001, 0),
  (4002, 3, 4005, 1, NOW(), NOW() + INTERVAL 30 DAY, 4002, NULL, 0),
  (4003, 3, 4006, 1, NOW(), NOW() + INTERVAL 30 DAY, 4003, NULL, 0),
  (4004, 3, 4007, 1, NOW() - INTERVAL 60 DAY, NOW() - INTERVAL 1 DAY, 4004, NULL, 1),
  (4005, 4002, 4002, 2, NOW(), NOW() + INTERVAL 30 DAY, NULL, 4002, 0),
  (4006, 4001, 4008, 1, NOW(), NOW() + INTERVAL 30 DAY, NULL, NULL, 0);

-- Enrolment, completion and offline attendance (issue 9): courses 901 and 902 with offline sessions
-- (cminning 9011, 9012, 9021) and a schedule (cminningscd 9011), package 903 of both courses, the codes the
-- completion record names, and a past completion document.
INSERT IGNORE INTO cm (cmno, cname, cshape, quota, fee) VALUES
  (901, '오프라인 안전교육', 1, 0, 50000),
  (902, '오프라인 심화교육', 1, 0, 70000),
  (903, '안전교육 패키지', 1, 0, 100000);
INSERT IGNORE INTO cmpccm (pcno, cmno, dseq) VALUES (903, 901, 1), (903, 902, 2);
INSERT IGNORE INTO cminning (cmino, cmno, iseq, ititle, isonline, isscd) VALUES
  (9011, 901, 1, '1차시 집합교육', 0, 1),
  (9012, 901, 2, '2차시 집합교육', 0, 1),
  (9021, 902, 1, '1차시 집합교육', 0, 1);
INSERT IGNORE INTO cminningscd (cmisno, cmino, estart, eend) VALUES
  (9011, 9011, CURDATE() + INTERVAL 7 DAY + INTERVAL 9 HOUR, CURDATE() + INTERVAL 7 DAY + INTERVAL 18 HOUR);
INSERT IGNORE INTO comcode (ccode, cgroup, cname, corder, isuse) VALUES
  (901, 'TYPEGRADE', '초급', 1, 1),
  (902, 'TYPEJOB', '사무직', 1, 1),
  (903, 'STUDYPLACE', '본사 교육장', 1, 1);
INSERT IGNORE INTO document (no, userpno, username, cg, cgname, kind, ssdate, sedate) VALUES
  (901, '8001011234567', '홍길동', 'S01', '안전교육', '수료증', '2015-03-02', '2015-03-31');

-- admin: users, counselling records, companies and page logs
-- a default board (isdefault 2): AssignSiteSave gives each company its own copy
INSERT IGNORE INTO boardmaster (bmcode, bmname, bmposition, isdefault) VALUES ('asnotice', '공지사항', 0, 2);
-- one page the administrator opened (written by AFilter on the admin site's pages), read back by PageLogs
INSERT INTO pagelog (uno, uip, logsite, menuno, loginfo, cdt) VALUES (2, '127.0.0.1', 0, 110, '회원관리', '2024-01-02 10:00:00');

-- Admin: course sessions, tests, assignments, surveys and the question bank (issue 8). CMSave (the
-- course's own job) is not in this tree: one course the session/test/survey jobs hang on, and one
-- content item in use that ContentFind finds.
INSERT INTO cm (cmno, cname) VALUES (8001, '과정운영 시험과정');
INSERT INTO ct (cmno, ctype, ccode, ctname, isuse) VALUES (8001, 1, 'I8CT01', '과정운영 콘텐츠', 1);
-- ---------------------------------------------------------------------------------------------------
-- admin: SMS, talk and mail to users (issue 12). Users 12001-12004 (password Learner!2345), all in
-- course 12001: msg1 has a mobile and accepts mail; msg2 declines mail (isacceptemail 0); msg3 has no
-- mobile and an address that declined mail (emailban, sendno 0); msg4 has a mobile the talk stand-in
-- refuses (ends in 0000) and no valid e-mail address.
INSERT INTO users (userno, userid, userpass, username, usertype, asno, status, email, mobile, isacceptemail) VALUES
  (12001, 'msg1', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '메시지일', 1, 1, 1, 'msg1@example.com', '010-1200-0001', 1),
  (12002, 'msg2', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '메시지이', 1, 1, 1, 'msg2@example.com', '01012000002', 0),
  (12003, 'msg3', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '메시지삼', 1, 1, 1, 'declined@example.com', NULL, 1),
  (12004, 'msg4', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '메시지사', 1, 1, 1, 'not-an-address', '010-1200-0000', 1);
INSERT INTO emailban (sendno, semail) VALUES (0, 'declined@example.com');
INSERT INTO cm (cmno, cname) VALUES (12001, '메시지 발송 과정');
INSERT INTO lect (lectno, userno, cmno, status) VALUES (12001, 12001, 12001, 1), (12002, 12002, 12001, 1), (12003, 12003, 12001, 1), (12004, 12004, 12001, 1);
-- Payments, refunds and tax invoices (issue 11). The payment jobs need payments; the learner site's checkout (card
-- payments through the PG, book orders) is not in this code, so two are seeded for the learner (userno 3), and the
-- tests make the others through LectBatch on course 1101.
--   1101: two books (payitem ptype 2) paid by transfer, with a delivery fee;
--   1102: course 1101 paid by card through the PG (ispg 1, pgkey: the PG's transaction id).
INSERT INTO cm (cmno, cname) VALUES (1101, '결제 시험과정');
INSERT INTO book (bkno, bkname) VALUES (1101, '결제 교재 상'), (1102, '결제 교재 하');
INSERT INTO pay (payno, userno, username, ptype, pstatus, rstatus, orgamt, isinmoney, payamt, deliamt, payoktime, uno) VALUES
  (1101, 3, '학습자', 2, 1, 0, 33000, 1, 33000, 3000, '2024-03-04 10:00:00', 3);
INSERT INTO pay (payno, userno, username, ptype, pstatus, rstatus, orgamt, isinmoney, payamt, cmno, cmnos, payoktime, ispg, pgkey, uno) VALUES
  (1102, 3, '학습자', 1, 1, 0, 55000, 1, 55000, 1101, '1101', '2024-03-05 11:00:00', 1, 'tlgdacomxpay2024030511000001', 3);
INSERT INTO payitem (pino, payno, ptype, itemno, userno, status, pstatus, rstatus, pcnt, orgamt, payamt, uno) VALUES
  (1101, 1101, 2, 1101, 3, 1, 1, 0, 1, 15000, 15000, 3),
  (1102, 1101, 2, 1102, 3, 1, 1, 0, 1, 15000, 15000, 3),
  (1103, 1102, 0, 1101, 3, 1, 1, 0, 1, 55000, 55000, 3);
INSERT INTO lect (lectno, userno, cmno, status, payno, pino) VALUES (1101, 3, 1101, 1, 1102, 1103);
-- Admin: Excel uploads (issue 13): what the upload sheets of the tests refer to, ids 13xxx. Question / content codes
-- (ccdiff, cc1, cc2); the instructor i13prof, the learner i13grader (resident no 1301011300001), exam takers
-- i13taker1/2 (exam 13002, pstatus 1) and i13enrolled; master course 13001; course 13002; package 13003 of courses
-- 13004, 13005; course 13006 (instructor i13prof, content I13-CT1), 13008 (an enrolment), 13009 (a
-- session with a schedule); course 13010 with its final test (tpoint 80) ending i13grader's enrolment on 2024-05-31;
-- exam 13001; the NCS tree of type 13 down to depth-3 code 13010203 with its unit U13001.
INSERT IGNORE INTO comcode (ccode, cgroup, cname, corder, isuse) VALUES
  (13001, 'ccdiff', '상', 1, 1), (13002, 'ccdiff', '하', 2, 1), (13011, 'cc1', '건축일반', 1, 1), (13021, 'cc2', '법규', 1, 1);
INSERT INTO users (userno, userid, userpass, username, usertype, asno, status, email, mobile, userpno) VALUES
  (13001, 'i13prof', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '업로드강사', 10, 1, 1, 'i13prof@example.com', '01013000001', NULL),
  (13002, 'i13grader', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '성적학습자', 1, 1, 1, 'i13grader@example.com', '01013000002', '1301011300001'),
  (13003, 'i13taker1', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '응시자일', 1, 1, 1, 'i13taker1@example.com', '01013000003', NULL),
  (13004, 'i13taker2', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '응시자이', 1, 1, 1, 'i13taker2@example.com', '01013000004', NULL),
  (13005, 'i13enrolled', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '수강중', 1, 1, 1, 'i13enrolled@example.com', '01013000005', NULL);
INSERT INTO cm (cmno, cname, cshape, ismaster) VALUES
  (13001, '[i13] 마스터과정', 0, 1), (13002, '[i13] 일반과정', 0, 0), (13003, '[i13] 패키지', 0, 0), (13004, '[i13] 패키지 1과정', 0, 0),
  (13005, '[i13] 패키지 2과정', 0, 0), (13006, '[i13] 회차등록과정', 0, 0), (13008, '[i13] 수강생있는과정', 0, 0),
  (13009, '[i13] 일정있는과정', 1, 0), (13010, '[i13] 성적과정', 0, 0);
INSERT INTO cmpccm (pcno, cmno, dseq) VALUES (13003, 13004, 1), (13003, 13005, 2);
INSERT INTO cmpr (cmno, userno) VALUES (13006, 13001);
INSERT INTO cmex (exno, cmno, extype, tpoint) VALUES (13001, 13010, 1, 80);
INSERT INTO ct (ctno, ccode, ctname, isuse) VALUES (13001, 'I13-CT1', '[i13] 회차 콘텐츠', 1);
INSERT INTO lect (lectno, userno, cmno, status, edate) VALUES
  (13001, 13005, 13002, 1, NOW() + INTERVAL 30 DAY), (13002, 13005, 13004, 1, NOW() + INTERVAL 30 DAY),
  (13003, 13002, 13010, 1, '2024-05-31 23:59:59'), (13004, 3, 13008, 1, NOW() + INTERVAL 30 DAY);
INSERT INTO cminning (cmino, cmno, iseq, ititle, isonline) VALUES (13001, 13009, 1, '1차시 집합교육', 0);
INSERT INTO cminningscd (cmisno, cmino) VALUES (13001, 13001);
INSERT INTO exam (exno, exname, certdate, certindate) VALUES (13001, '[i13] 자격시험', '2024-01-01', '2026-12-31'), (13002, '[i13] 점수시험', '2024-01-01', '2026-12-31');
INSERT INTO examuser (exno, userno, status, pstatus) VALUES (13002, 13003, 1, 1), (13002, 13004, 1, 1);
INSERT INTO ncs (ncsno, ndepth, pno, ncscode, acode, ncsname) VALUES
  (13001, 0, 13, '13', '13', '건설'), (13002, 1, 13001, '01', '1301', '건축'), (13003, 2, 13002, '02', '130102', '건축시공'),
  (13004, 3, 13003, '03', '13010203', '건축마감'), (13005, 4, 13004, 'U13001', 'U13001', '기존능력단위');
