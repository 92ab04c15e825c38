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
  (1, 'TYPEMAN', '일반', 1, 1),
  (2, 'TYPEMAN', '교원', 2, 1),
  (11, 'TYPEEDU', '고졸', 1, 1),
  (12, 'TYPEEDU', '대졸', 2, 1);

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
