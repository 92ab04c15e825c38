using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using GARVEDOR.Base;
using GARVEDOR.Model;

namespace GARVEDOR.Dao
{
    /// <summary>The sites' data access: named statements plus the writes that take several statements.</summary>
    public class CommonDao : GARVEDOR.Frame.Dao
    {
        public Task<int> Log(PageLog log)
        {
            return Task.Run(() => Save("sys.pagelog.in", log));
        }

        public IList<File> GetFiles(long fgno)
        {
            return Get<File>("sys.files", new Hashtable() { { "fgno", fgno } });
        }

        public IList<File> GetFiles(string fgnos)
        {
            return Get<File>("sys.files", new Hashtable() { { "fgnos", fgnos } });
        }

        /// <summary>
        /// Runs work in one DB transaction (the TransactionScope the controllers use too): every statement
        /// run inside it (each Get/Save/Insert opens its own connection, one after the other) enlists in the
        /// same MariaDB transaction. It is committed only when work returns true; a false return or an
        /// exception rolls it all back.
        /// </summary>
        static bool InTransaction(Func<bool> work)
        {
            using (var scope = new IBatisNet.Common.Transaction.TransactionScope())
            {
                if (!work())
                {
                    return false;
                }
                scope.Complete();
                return true;
            }
        }

        #region Pay
        /// <summary>
        /// Writes a payment (a new row, or the existing row when pay.payno > 0), its items pay.PIs and,
        /// for each course item (ptype 0, itemno = cmno), the learner's enrolment (lect).
        /// Returns the payno, or a value ≤ 0 when nothing was saved.
        /// </summary>
        public int SavePay(Pay pay)
        {
            if (pay == null)
            {
                return 0;
            }
            try
            {
                return InTransaction(() => WritePay(pay, null)) ? (int)pay.payno : 0;
            }
            catch (Exception e)
            {
                Logger.ErrorPay("CommonDao.SavePay payno " + pay.payno + " userno " + pay.userno, e);
                return -1;
            }
        }

        /// <summary>
        /// LectBatch: rows "userno:cmno:rbank:rbankaccnum:tbankuser:person:ptype" joined by ';'. Each row
        /// whose learner and course exist and whose learner is not enrolled in that course yet becomes a
        /// payment with one course item and its enrolment. Returns the number of rows saved (all or none).
        /// </summary>
        public int SavePayBatch(string datas, int userno, string uip)
        {
            int count = 0;
            try
            {
                bool ok = InTransaction(() =>
                {
                    foreach (var row in (datas ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var s = row.Split(':');
                        int learner = ToInt(s, 0), cmno = ToInt(s, 1);
                        if (learner < 1 || cmno < 1)
                        {
                            continue;
                        }
                        // The learner's name; nothing when the learner or the course is unknown or the
                        // learner is already enrolled (also by an earlier row of this batch).
                        var username = Get<string>("pay.batch.check", new Hashtable { { "userno", learner }, { "cmno", cmno } }).FirstOrDefault();
                        if (username == null)
                        {
                            continue;
                        }
                        var pay = new Pay
                        {
                            ptype = ToInt(s, 6),
                            userno = learner,
                            username = username,
                            pstatus = 1,
                            rstatus = 0,
                            refunding = 0,
                            orgamt = 0,
                            isinmoney = 1,
                            payamt = 0,
                            cmno = cmno,
                            cmnos = cmno.ToString(),
                            iscashrct = 0,
                            uno = userno,
                            uip = uip,
                            PIs = new List<PayItem>
                            {
                                new PayItem
                                {
                                    ptype = 0, itemno = cmno, userno = learner, status = 1, ispc = 0, pstatus = 1, rstatus = 0, pcnt = 1,
                                    rbank = Part(s, 2), rbankaccnum = Part(s, 3), tbankuser = Part(s, 4), uno = userno, uip = uip
                                }
                            }
                        };
                        if (!WritePay(pay, Part(s, 5)))
                        {
                            return false;
                        }
                        count++;
                    }
                    return true;
                });
                return ok ? count : 0;
            }
            catch (Exception e)
            {
                Logger.ErrorPay("CommonDao.SavePayBatch " + datas, e);
                return -1;
            }
        }

        /// <summary>The payment row, its items and their enrolments; runs inside a transaction.</summary>
        bool WritePay(Pay pay, string person)
        {
            if (pay.payno > 0 && Get<int>("pay.pay.exists", new Hashtable { { "payno", pay.payno } }).First() > 0)
            {
                // The row (possibly with some items) was written before: rewrite it, and its items.
                Save("pay.pay.up", pay);
                Save("pay.payitems.del", new Hashtable { { "payno", pay.payno } });
            }
            else
            {
                var row = PayRow(pay, person);
                Insert("pay.pay.in", row);
                pay.payno = Convert.ToInt64(row["payno"] ?? 0L);
            }
            if (pay.payno < 1)
            {
                return false;
            }
            foreach (var pi in pay.PIs ?? new List<PayItem>())
            {
                pi.payno = pay.payno;
                if (pi.userno < 1) pi.userno = pay.userno;
                if (pi.uno < 1) pi.uno = pay.uno;
                if (pi.uip == null) pi.uip = pay.uip;
                Insert("pay.payitem.in", pi);
                if (pi.pino < 1)
                {
                    return false;
                }
                if (pi.ptype == 0)
                {
                    // A course item enrols its learner in the course.
                    Insert("pay.lect.in", new Hashtable
                    {
                        { "userno", pi.userno }, { "cmno", pi.itemno }, { "payno", pay.payno }, { "pino", pi.pino },
                        { "cmisno", pi.cmisno > 0 ? pi.cmisno : pay.cmisno }, { "uno", pi.uno }, { "uip", pi.uip }
                    });
                }
            }
            return true;
        }

        static Hashtable PayRow(Pay pay, string person)
        {
            return new Hashtable
            {
                { "userno", pay.userno }, { "username", pay.username }, { "ptype", pay.ptype }, { "pstatus", pay.pstatus },
                { "rstatus", pay.rstatus }, { "refunding", pay.refunding }, { "orgamt", pay.orgamt }, { "isinmoney", pay.isinmoney },
                { "payamt", pay.payamt }, { "cmno", pay.cmno }, { "cmnos", pay.cmnos }, { "iscashrct", pay.iscashrct },
                { "pplno", pay.pplno }, { "cmisno", pay.cmisno }, { "person", person }, { "uno", pay.uno }, { "uip", pay.uip }
            };
        }
        #endregion

        #region Exam
        /// <summary>
        /// Writes the course test (a new row when cmex.exno &lt; 1, else the existing one), keeps its
        /// questions to cmex.cmexqs (rows by eqno are updated, new ones inserted, the others removed) and
        /// replaces its layers by cmex.cmexlayers. Returns the exno, or a value ≤ 0 when nothing was saved.
        /// </summary>
        public int SaveExam(CMEX cmex)
        {
            if (cmex == null)
            {
                return 0;
            }
            try
            {
                cmex.testsdate = ToDateTimeText(cmex.testsdate);
                cmex.testedate = ToDateTimeText(cmex.testedate);
                bool ok = InTransaction(() =>
                {
                    if (cmex.exno > 0 && Get<int>("cm.exam.exists", new Hashtable { { "exno", cmex.exno } }).First() > 0)
                    {
                        Save("cm.exam.up", cmex);
                    }
                    else
                    {
                        cmex.exno = 0;
                        Insert("cm.exam.in", cmex);
                    }
                    if (cmex.exno < 1)
                    {
                        return false;
                    }

                    var existing = new HashSet<int>(Get<int>("cm.exam.eqnos", new Hashtable { { "exno", cmex.exno } }));
                    var kept = new List<int>();
                    foreach (var q in cmex.cmexqs ?? new List<CMEXQ>())
                    {
                        var h = new Hashtable { { "exno", cmex.exno }, { "eqno", q.eqno }, { "qno", q.qno }, { "qseq", q.qseq }, { "rpoint", q.rpoint } };
                        if (q.eqno > 0 && existing.Contains(q.eqno) && !kept.Contains(q.eqno))
                        {
                            Save("cm.examq.up", h);
                        }
                        else
                        {
                            Insert("cm.examq.in", h);
                            q.eqno = Convert.ToInt32(h["eqno"]);
                        }
                        kept.Add(q.eqno);
                    }
                    Save("cm.examq.del", new Hashtable { { "exno", cmex.exno }, { "eqnos", kept } });

                    Save("cm.examlayer.del", new Hashtable { { "exno", cmex.exno } });
                    if (cmex.cmexlayers != null && cmex.cmexlayers.Count > 0)
                    {
                        foreach (var l in cmex.cmexlayers) l.exno = cmex.exno;
                        Save("cm.examlayer.in", cmex);
                    }
                    return true;
                });
                return ok ? cmex.exno : 0;
            }
            catch (Exception e)
            {
                Logger.TryError("CommonDao.SaveExam exno " + cmex.exno, e);
                return -1;
            }
        }

        /// <summary>"yyyy-MM-dd HH:mm" (or any date text) as "yyyy-MM-dd HH:mm:ss"; null when it is no date.</summary>
        static string ToDateTimeText(string s)
        {
            DateTime d;
            if (string.IsNullOrWhiteSpace(s)
                || !DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return null;
            }
            return d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        #endregion

        #region Question
        /// <summary>
        /// Writes a question (a new row when question.qno &lt; 1, else the existing one) and keeps its items
        /// to question.QIs in that order: items by qino are updated, new ones inserted, the others removed.
        /// flag: 1 (the only value sent, QuestionSave) is this full save. Returns the qno, or ≤ 0.
        /// </summary>
        public int SaveQuestion(Question question, int flag)
        {
            if (question == null)
            {
                return 0;
            }
            try
            {
                bool ok = InTransaction(() =>
                {
                    if (question.qno > 0 && Get<int>("cm.question.exists", new Hashtable { { "qno", question.qno } }).First() > 0)
                    {
                        Save("cm.question.up", question);
                    }
                    else
                    {
                        question.qno = 0;
                        Insert("cm.question.in", question);
                    }
                    if (question.qno < 1)
                    {
                        return false;
                    }

                    var existing = new HashSet<int>(Get<int>("cm.question.qinos", new Hashtable { { "qno", question.qno } }));
                    var kept = new List<int>();
                    int seq = 0;
                    foreach (var qi in question.QIs ?? new List<QuestionItem>())
                    {
                        qi.qno = question.qno;
                        var h = ItemRow(qi, ++seq);
                        h["qino"] = qi.qino;
                        if (qi.qino > 0 && existing.Contains(qi.qino) && !kept.Contains(qi.qino))
                        {
                            Save("cm.questionitem.up", h);
                        }
                        else
                        {
                            Insert("cm.questionitem.in", h);
                            qi.qino = Convert.ToInt32(h["qino"]);
                        }
                        kept.Add(qi.qino);
                    }
                    Save("cm.questionitem.del", new Hashtable { { "qno", question.qno }, { "qinos", kept } });
                    return true;
                });
                return ok ? question.qno : 0;
            }
            catch (Exception e)
            {
                Logger.TryError("CommonDao.SaveQuestion qno " + question.qno + " flag " + flag, e);
                return -1;
            }
        }

        /// <summary>
        /// The Excel question upload: inserts every question with its items, all or none.
        /// Returns the number of questions saved, or ≤ 0.
        /// </summary>
        public int SaveQuestionBatch(List<Question> questions, long uno, string uip)
        {
            if (questions == null || questions.Count == 0)
            {
                return 0;
            }
            try
            {
                int count = 0;
                bool ok = InTransaction(() =>
                {
                    foreach (var q in questions)
                    {
                        q.uno = (int)uno;
                        q.uip = uip;
                        q.qno = 0;
                        Insert("cm.question.in", q);
                        if (q.qno < 1)
                        {
                            return false;
                        }
                        var items = new List<Hashtable>();
                        foreach (var qi in q.QIs ?? new List<QuestionItem>())
                        {
                            qi.qno = q.qno;
                            items.Add(ItemRow(qi, items.Count + 1));
                        }
                        if (items.Count > 0)
                        {
                            Save("cm.questionitem.batchin", new Hashtable { { "qno", q.qno }, { "items", items } });
                        }
                        count++;
                    }
                    return true;
                });
                return ok ? count : 0;
            }
            catch (Exception e)
            {
                Logger.TryError("CommonDao.SaveQuestionBatch " + questions.Count + " questions", e);
                return -1;
            }
        }

        static Hashtable ItemRow(QuestionItem qi, int qiseq)
        {
            return new Hashtable
            {
                { "qno", qi.qno }, { "qiseq", qiseq }, { "fgno", qi.fgno }, { "isright", qi.isright }, { "qitext", qi.qitext }
            };
        }
        #endregion

        #region Contents
        /// <summary>
        /// The Excel contents upload: inserts every content item with its pages (Ds), all or none.
        /// Returns the number of content items saved, or ≤ 0.
        /// </summary>
        public int SaveContentsBatch(List<CT> contents)
        {
            if (contents == null || contents.Count == 0)
            {
                return 0;
            }
            try
            {
                int count = 0;
                bool ok = InTransaction(() =>
                {
                    foreach (var ct in contents)
                    {
                        var row = new Hashtable
                        {
                            { "cmno", ct.cmno }, { "ctype", ct.ctype }, { "ccode", ct.ccode }, { "ctname", ct.ctname }, { "tfurl", ct.tfurl },
                            { "qdiff", ct.qdiff }, { "cc1", ct.cc1 }, { "cc2", ct.cc2 }, { "cc3", ct.cc3 }, { "cc4", ct.cc4 }, { "cc5", ct.cc5 },
                            { "ismenu", ct.ismenu }, { "isuse", ct.isuse }, { "uno", ct.uno }, { "uip", ct.uip }, { "Ds", ct.Ds }
                        };
                        Insert("cm.ct.in", row);
                        if (Convert.ToInt64(row["ctno"] ?? 0L) < 1)
                        {
                            return false;
                        }
                        if (ct.Ds != null && ct.Ds.Count > 0)
                        {
                            Save("cm.ctpage.in", row);
                        }
                        count++;
                    }
                    return true;
                });
                return ok ? count : 0;
            }
            catch (Exception e)
            {
                Logger.TryError("CommonDao.SaveContentsBatch " + contents.Count + " contents", e);
                return -1;
            }
        }
        #endregion

        static string Part(string[] s, int i)
        {
            return i < s.Length && !string.IsNullOrWhiteSpace(s[i]) ? s[i].Trim() : null;
        }

        static int ToInt(string[] s, int i)
        {
            int v;
            return int.TryParse(Part(s, i), out v) ? v : 0;
        }
    }
}
