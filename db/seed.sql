-- The rows a fresh start needs: the head-office company, one administrator and one learner,
-- the admin site's menus and the common codes the jobs read.
SET NAMES utf8mb4;

INSERT INTO assign (asno, asname, subdomain, issite) VALUES (1, '본사', 'www', 0);

-- admin / Admin!2345 (usertype 99), learner / Learner!2345 (usertype 1)
INSERT INTO users (userno, userid, userpass, username, usertype, asno, status, email, mobile) VALUES
  (2, 'admin', '6158c8539a9a8d3dfd06a54ec838643110b025bfb14e1cec75cd22314fa9574a', '관리자', 99, 1, 1, 'admin@example.com', '01000000001'),
  (3, 'learner', '4de235b5445e3168410960007b7a3cff438da2c7cf5b33bbf702bf1d497c0c88', '학습자', 1, 1, 1, 'learner@example.com', '01000000002');

INSERT INTO menu (menuno, pmenuno, topmenuno, menuname, menuurl, menulevel, ishid, menurout, dseq) VALUES
  (100, 0, 1, 'Home', '/Home/Index', 1, 0, '100', 1),
  (110, 100, 1, '회원관리', '/User/Index', 2, 0, '100,110', 2);
INSERT INTO menuauth (menuno, usertype) VALUES (100, 99), (110, 99);

INSERT INTO comcode (ccode, cgroup, cname, corder, isuse) VALUES
  (1, 'typeman', '일반', 1, 1),
  (2, 'typeman', '교원', 2, 1),
  (11, 'typeedu', '고졸', 1, 1),
  (12, 'typeedu', '대졸', 2, 1);

-- Boards and the learner site's content: codes of the learner site's search menu (SetFrontDepthHtml
-- reads the groups typeman, typeedu, typegrade, typejob and typejob40..57 in lower case).
INSERT INTO comcode (ccode, cgroup, cname, corder, isuse) VALUES
  (9601, 'typegrade', '초급', 1, 1),
  (9602, 'typegrade', '중급', 2, 1),
  (9603, 'typejob', '건설', 1, 1),
  (9604, 'typejob40', '토목', 1, 1);
