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

-- Boards and the learner site's content: codes of the learner site's search menu (SetFrontDepthHtml
-- reads the groups typeman, typeedu, typegrade, typejob and typejob40..57 in lower case).
INSERT INTO comcode (ccode, cgroup, cname, corder, isuse) VALUES
  (9601, 'typegrade', '초급', 1, 1),
  (9602, 'typegrade', '중급', 2, 1),
  (9603, 'typejob', '건설', 1, 1),
  (9604, 'typejob40', '토목', 1, 1);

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
