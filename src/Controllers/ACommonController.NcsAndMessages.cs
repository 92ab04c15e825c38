/*
 * Handles the classification tree and outgoing messages for the signed-in user, stamping each
 * write with SUserInfo.UserNo and GetUserIP() as audit fields. NCS records sit at depths 0 to 4:
 * depth 0 goes to the "cm.ncst.*" statements and deeper levels go to "cm.ncs.*". Each child's
 * acode is built from its parent's hierarchy prefix. SEM sends one message to a comma list of user
 * numbers by messaging API, SMS database rows, email or internal memo, and logs per-recipient
 * results before returning the counts. The remaining actions issue random authentication keys,
 * compute day spans, check and delete tree nodes, and remove lecture files.
 */
using ICSharpCode.SharpZipLib.Zip;
using log4net;
using MySql.Data.MySqlClient;
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.ENUM;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Web.UI;

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
        [HttpPost]
        public JsonResult GetSms(long mno)
        {
            // Returns the stored SMS recipient rows for memo number mno.
            return JsonBack(Dao.Get<MemoUser>("common.smssend.get", mno));
        }

        [HttpPost]
        public JsonResult NCSSave(NCS n)
        {
            // Codes above the leaf level are normalised to two digits, so if GetInt yields 7 the
            // stored code is "07"; depth 4 keeps the code as typed.
            if (n.ndepth < 4)
                n.ncscode = GetInt(n.ncscode).ToString("00");
            n.uno = SUserInfo.UserNo;
            n.uip = GetUserIP();
            // Chooses the parent number from the field that matches the depth: 0 uses ntype, 1
            // ntno, 2 nmno, 3 nbno and 4 ndno; any other depth gets 0. For example, a depth 2 node
            // with nmno 15 gets pno 15.
            n.pno = n.ndepth == 0 ? n.ntype : n.ndepth == 1 ? n.ntno : n.ndepth == 2 ? n.nmno : n.ndepth == 3 ? n.nbno : n.ndepth == 4 ? n.ndno : 0;
            // The check queries receive null when the record is new (ncsno below 1) and the
            // record's own number when it is being updated.
            n.notno = n.ncsno < 1 ? (int?)null : n.ncsno;

            // A positive count from the depth-specific check stops the save and returns -1.
            if (n.ndepth == 0 && Dao.Get<NCS, int>("cm.ncst.check", n).First() > 0)
                return JsonOK(-1);
            else if (n.ndepth > 0 && Dao.Get<NCS, int>("cm.ncs.check", n).First() > 0)
                return JsonOK(-1);

            // New records (ncsno below 1) use the "in" statement and existing ones use "up".
            if (n.ndepth == 0)
                return JsonOK(Dao.Save("cm.ncst." + (n.ncsno < 1 ? "in" : "up"), n));
            else
            {
                n.acode = n.ncscode;
                // The parent's hierarchy prefix is prepended to the two-digit code, so a prefix of
                // "0103" and code "07" give acode "010307"; leaf nodes keep only their own code.
                if (n.ndepth < 4)
                    n.acode = Dao.Get<string>("cm.ncs.hierarchy", new Hashtable { { "ndepth", n.ndepth }, { "pno", n.pno } }).First() + n.ncscode;
                return JsonOK(Dao.Save("cm.ncs." + (n.ncsno < 1 ? "in" : "up"), n));
            }
        }

        public JsonResult NCSGet(NCS n)
        {
            return JsonBack(Dao.Get<NCS, NCS>("cm.ncs.child", n));
        }

        public JsonResult NCSGetHierarchy(NCS n)
        {
            Hashtable h = new Hashtable();
            // First() throws when the node does not exist, so the caller must pass an existing
            // ncsno for the given depth.
            if (n.ndepth == 0)
                h["ncs"] = Dao.Get<NCS, NCS>("cm.ncst.get", n).First();
            else
                h["ncs"] = Dao.Get<NCS, NCS>("cm.ncs.get", n).First();
            // Parent rows are read only below the top level, through a statement whose name ends
            // with ndepthname.
            if (n.ndepth > 0)
                h["ncss"] = Dao.Get<NCS>("cm.ncs.parents." + n.ndepthname, n.ncsno);
            return JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = h });
        }

        public JsonResult NCSDel(NCS n)
        {
            // Deleting a node removes its descendants as well, passed as comma lists of their
            // numbers. Depth 4, or a node without descendants, falls through to the single-row
            // "cm.ncs.del".
            Hashtable h = new Hashtable();
            string nmnos = "", nbnos = "", ndnos = "", nunos = "";
            if (n.ndepth < 4)
            {
                h.Add("ncs" + n.ndepthname, n.ncsno);
                // If the union check returns more than one row, nothing is deleted and the caller
                // gets code 1.
                if (Dao.Get<NCS>("cm.ncs.union.check", h).Count() > 1)
                    return JsonBack(new JsonRtn { code = 1 });
                var ncss = Dao.Get<NCS>("cm.ncs.ncss", h);

                // The hashtable is rebuilt so the delete statement receives only the node identity
                // and the descendant lists.
                h = new Hashtable();
                h.Add("ndepthname", n.ndepthname);
                h.Add("ncsno", n.ncsno);

                if (ncss.Count > 0)
                {
                    // The switch collects more descendant levels the shallower the node is: depth
                    // 3 collects only nunos, depth 2 adds ndnos, depth 1 adds nbnos, and depth 0
                    // also adds nmnos. Only positive numbers are joined.
                    switch (n.ndepth)
                    {
                        case 3:
                            nunos = nunos + "," + string.Join(",", ncss.Where(w => w.nuno > 0).Select(w => w.nuno));
                            break;
                        case 2:
                            nunos = nunos + "," + string.Join(",", ncss.Where(w => w.nuno > 0).Select(w => w.nuno));
                            ndnos = ndnos + "," + string.Join(",", ncss.Where(w => w.ndno > 0).Select(w => w.ndno));
                            break;
                        case 1:
                            nunos = nunos + "," + string.Join(",", ncss.Where(w => w.nuno > 0).Select(w => w.nuno));
                            ndnos = ndnos + "," + string.Join(",", ncss.Where(w => w.ndno > 0).Select(w => w.ndno));
                            nbnos = nbnos + "," + string.Join(",", ncss.Where(w => w.nbno > 0).Select(w => w.nbno));
                            break;
                        default:
                            nunos = nunos + "," + string.Join(",", ncss.Where(w => w.nuno > 0).Select(w => w.nuno));
                            ndnos = ndnos + "," + string.Join(",", ncss.Where(w => w.ndno > 0).Select(w => w.ndno));
                            nbnos = nbnos + "," + string.Join(",", ncss.Where(w => w.nbno > 0).Select(w => w.nbno));
                            nmnos = nmnos + "," + string.Join(",", ncss.Where(w => w.nmno > 0).Select(w => w.nmno));
                            break;
                    }
                    // Substring(1) drops the leading comma that every list is built with.
                    if (!string.IsNullOrEmpty(nunos))
                        h.Add("nunos", nunos.Substring(1));
                    if (!string.IsNullOrEmpty(ndnos))
                        h.Add("ndnos", ndnos.Substring(1));
                    if (!string.IsNullOrEmpty(nbnos))
                        h.Add("nbnos", nbnos.Substring(1));
                    if (!string.IsNullOrEmpty(nmnos))
                        h.Add("nmnos", nmnos.Substring(1));
                    return JsonOK(Dao.Save("cm.ncs.del2", h));
                }
            }
            return JsonOK(Dao.Save("cm.ncs.del", n));
        }

        /// <summary>
        /// datas holds records separated by ';', and each record has at least three ':'-separated
        /// fields (code, name, description); a shorter record makes the indexing throw.
        /// </summary>
        public JsonResult NCSBatch(string datas)
        {
            NCS n = new NCS { inquery = "", uno = SUserInfo.UserNo, uip = GetUserIP() };
            // Each record becomes one VALUES tuple. The name field is written twice and the audit
            // columns are filled from the user and IP. Before escaping, two fixed tokens in the
            // text are turned back into ';' and ':', so those characters can appear inside fields.
            // For example, "3:Name:Desc" yields
            // ",(3,'Name','Name','Desc',now(),uno,now(),uno,'ip')".
            foreach (string s in datas.Split(';'))
                n.inquery += ",(" + GetInt(s.Split(':')[0]) + ",'" + MySqlHelper.EscapeString(s.Split(':')[1].Replace("홍길동$김철수", ";").Replace("홍길동$이영희", ":")) + "','" + MySqlHelper.EscapeString(s.Split(':')[1].Replace("홍길동$김철수", ";").Replace("홍길동$이영희", ":")) + "','" + MySqlHelper.EscapeString(s.Split(':')[2].Replace("홍길동$김철수", ";").Replace("홍길동$이영희", ":")) + "',now()," + n.uno + ",now()," + n.uno + ",'" + MySqlHelper.EscapeString(n.uip ?? "") + "')";

            // The leading comma from the first tuple is removed before the batch insert.
            return JsonOK(Dao.Save("cm.ncs4.in.batch", n.inquery.Substring(1)));
        }

        /// <summary>
        /// type selects the channel: 0 sends through the messaging HTTP API, 3 writes SMS/LMS rows,
        /// 1 sends email and 2 saves internal memos; any other value returns 0.
        /// </summary>
        public JsonResult SEM(int type, string usernos, string title, string msg)
        {
            // Non-numeric entries are dropped before usernos reaches any query.
            usernos = ToNumberList(usernos);
            Memo memo = new Memo
            {
                mcontents = msg,
                uno = SUserInfo.UserNo,
                uip = GetUserIP(),
                Users = new List<MemoUser>()
            };
            if (type == 0)
            {
                var users = Dao.Get<Users>("users.byusernos", usernos);
                foreach (var u in users)
                {
                    // Recipients without a mobile number are marked -1 and are never sent to.
                    // Numbers are stored without hyphens.
                    memo.Users.Add(new MemoUser { userno = u.userno, smstype = "A", isok = string.IsNullOrEmpty(u.mobile)?-1:1, mobile = (u.mobile ?? "").Replace("-", "") });
                }

                // The "talk" setting is a comma list that needs at least six fields: field 0 is
                // the API URL, field 4 is sent as the userid header and field 5 is the profile
                // value in each message.
                String[] send = GetConfig("talk").Split(',');
                String apiURL = send[0];
                String iBotApiKey = send[4];
                String sendPhn = send[5];

                StringBuilder sbSms = new StringBuilder();
                // The text is cut to 1000 characters before it is stored or sent.
                memo.mcontents = memo.mcontents.Length > 1000 ? memo.mcontents.Substring(0, 1000) : memo.mcontents;
                // validUsers holds the same MemoUser objects as memo.Users, so status changes made
                // below are what "common.smsuser.in" saves.
                var validUsers = memo.Users.Where(w => w.isok == 1).ToList();
                if (validUsers.Count() > 0)
                {
                    for (int i = 0; i < validUsers.Count(); i++)
                    {
                        // Messages go out in batches of 100. A new JSON array starts at indexes 0,
                        // 100, 200… and is posted at 99, 199… or at the last user, so 250 users
                        // make requests of 100, 100 and 50.
                        if ((i + 1) % 100 == 1)
                        {
                            sbSms = new StringBuilder();
                            sbSms.Append("[");
                        }
                        sbSms.Append("{\"message_type\": \"AT\", \"phn\": \"" + validUsers[i].mobile.Replace("-", "") + "\", \"profile\": \"" + sendPhn + "\", \"reserveDt\": \"00000000000000\", \"msg\": \"" + HttpUtility.JavaScriptStringEncode(memo.mcontents) + "\", \"tmplId\": \"alimtalktest_001\",\"smsKind\": \"N\"},");
                        if ((i + 1) % 100 == 0 || i == validUsers.Count() - 1)
                        {
                            String result = "";
                            HttpWebRequest http;
                            http = (HttpWebRequest)WebRequest.Create(apiURL);
                            http.Method = "POST";
                            http.ContentType = "application/json";
                            http.Accept = "application/json";
                            http.Headers.Add("userid", iBotApiKey);

                            // The trailing comma after the last object is cut before the array is
                            // closed.
                            result = ApiCall(http, (sbSms.ToString().Substring(0, sbSms.Length - 1) + "]"));

                            // A result with this prefix marks every user in the current batch -2.
                            // i/100*100 is the batch start, for example 200 when i is 249.
                            if (result.StartsWith("nptecherr:"))
                            {
                                foreach (var u in validUsers.Skip(i / 100 * 100).Take(100))
                                    u.isok = -2;
                            }
                            else
                            {
                                JavaScriptSerializer serializer = new JavaScriptSerializer();
                                // A single reply object is wrapped in brackets so it always
                                // deserialises as an array.
                                var replies = serializer.Deserialize<TalkRtn[]>(result.StartsWith("[") ? result : "[" + result + "]");
                                foreach (TalkRtn reply in replies)
                                {
                                    // A reply without data marks the whole batch 0; otherwise the
                                    // reply is matched to a recipient by phone number.
                                    if (reply.data == null)
                                    {
                                        foreach (var u in validUsers.Skip(i / 100 * 100).Take(100))
                                            u.isok = 0;
                                    }
                                    else
                                    {
                                        var recipient = validUsers.Where(w => w.mobile.Replace("-", "") == reply.data.phn).FirstOrDefault();
                                        if (recipient != null)
                                        {
                                            recipient.msgid = reply.data.msgid;
                                            recipient.message = reply.message;
                                            // Only a "fail" code, in any case, clears a matched
                                            // recipient's success flag; the message id and text
                                            // are kept either way.
                                            if ("fail".Equals(reply.code.ToLower()))
                                                recipient.isok = 0;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                memo.uno = SUserInfo.UserNo;
                memo.uip = GetUserIP();
                Dao.Insert<Memo>("common.sms.in", memo);
                Dao.Save<Memo>("common.smsuser.in", memo);
                // Every user not still marked 1 is counted in the third figure, which includes API
                // failures as well as missing numbers.
                return JsonBack(new JsonRtn
                {
                    code = (long)JSONCode.OK,
                    obj = validUsers.Where(w => w.isok == 1).Count(),
                    msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />휴대폰번호오류: {2}", users.Count(), validUsers.Where(w => w.isok == 1).Count(), users.Count() - validUsers.Where(w => w.isok == 1).Count())
                });
            }
            else if (type == 3)
            {
                var users = Dao.Get<Users>("users.byusernos", usernos);
                foreach (var u in users)
                {
                    memo.Users.Add(new MemoUser { userno = u.userno, smstype = "S", isok = string.IsNullOrEmpty(u.mobile) ? -1 : 1, mobile = (u.mobile ?? "").Replace("-", "") });
                }

                StringBuilder sbSms = new StringBuilder();
                var sendnum = GetConfig("mtssendnum");
                // Messages over 90 bytes in the default encoding are sent as long messages: they
                // go to the mts_mms_msg table with type 4, while shorter ones go to mts_sms_msg
                // with type 0. The length is measured before truncation.
                bool lms = Encoding.Default.GetBytes(memo.mcontents).Length > 90;

                // Double quotes become single quotes after the text is cut to 1000 characters.
                memo.mcontents = (memo.mcontents.Length > 1000 ? memo.mcontents.Substring(0, 1000) : memo.mcontents).Replace("\"", "'");
                var validUsers = memo.Users.Where(w => w.isok == 1).ToList();
                memo.uno = SUserInfo.UserNo;
                memo.uip = GetUserIP();
                // The memo is inserted before the rows are built, and memo.mno is read only after
                // this insert.
                Dao.Insert<Memo>("common.sms.in", memo);

                if (validUsers.Count() > 0)
                {
                    var parameters = new List<MySqlParameter> { new MySqlParameter("@callback", sendnum), new MySqlParameter("@msg", memo.mcontents) };
                    for (var no = 0; no < validUsers.Count(); no++)
                    {
                        var rcvno = validUsers[no].mobile.Replace("-", "");
                        // Each tuple binds its own @phoneN parameter and shares @callback and
                        // @msg. Placeholder {3} is the tran_type, {1} the memo number and {2} the
                        // user number.
                        sbSms.Append(string.Format(",(@phone{0},@callback,@msg, now(),{3},'{1}','{2}')", no, memo.mno, validUsers[no].userno, lms ? 4 : 0));
                        parameters.Add(new MySqlParameter("@phone" + no, rcvno));
                    }
                    String mtsdb = GetConfig("mtsdb");
                    using (MySqlConnection conn = new MySqlConnection(mtsdb))
                    {
                        conn.Open();
                        MySqlCommand command = new MySqlCommand("insert into mts_" + (lms ? "m" : "s") + "ms_msg(tran_phone,tran_callback,tran_msg,tran_date,tran_type,tran_etc1,tran_etc2) values" + sbSms.ToString().Substring(1), conn);
                        command.Parameters.AddRange(parameters.ToArray());
                        command.ExecuteNonQuery();
                    }
                }

                // This path never changes isok after recipients are listed, so "success" here
                // means users that have a mobile number.
                Dao.Save<Memo>("common.smsuser.in", memo);
                return JsonBack(new JsonRtn
                {
                    code = (long)JSONCode.OK,
                    obj = validUsers.Where(w => w.isok == 1).Count(),
                    msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />휴대폰번호오류: {2}", users.Count(), validUsers.Where(w => w.isok == 1).Count(), users.Count() - validUsers.Where(w => w.isok == 1).Count())
                });
            }
            else if (type == 1)
            {
                EmailSend mail = new EmailSend { uno = SUserInfo.UserNo, uip = GetUserIP() };
                var lists = Dao.Get<Lect>("users.getlectbyusernos", usernos).ToList();
                int sentCount = 0;

                mail.rcvcount = lists.Count();
                // rcvs is stored as "name:email" pairs joined by ';', with ':' and ';' removed
                // from names so the pairs can be split again.
                mail.rcvs = string.Join(";", lists.Select(s => string.Format("{0}:{1}", s.username.Replace(":", "").Replace(";", ""), s.email)));
                mail.uno = SUserInfo.UserNo;
                mail.uip = GetUserIP();
                mail.reademails = "";
                if (!string.IsNullOrEmpty(title))
                    mail.etitle = "[" + title + "]";
                mail.ehtml = msg.Replace("\n", "<br>");
                // The send log is inserted before sending, and mail.sendno is then passed in the
                // "0:" tracking argument.
                Dao.Insert<EmailSend>("common.emailsend.in", mail);

                var nosend = Dao.Get<EmailSend>("common.emailbanpool", string.Join(",", lists.Select(s => "'" + MySqlHelper.EscapeString(s.email ?? "") + "'")));
                mail.sendeds = "";
                int banCount = 0;

                mail.ehtml = mail.ehtml.Replace("^fronturl^", GetConfig("fronturl")).Replace("../img/mail", GetConfig("fronturl") + "/img/mail");
                var me = Dao.Get<Users>("users.me", SUserInfo.UserNo).First();
                var master = GetConfig("masteremail");
                // Replies go to the sender's own valid address unless the request is local or that
                // address is missing; otherwise they go to the first field of the "masteremail"
                // setting.
                var replyEmail = !Request.IsLocal && !string.IsNullOrEmpty(me.email) && IsEmail(me.email) ? me.email : master.Split(';')[0];

                foreach (var l in lists)
                {
                    // Recipients with no address, an invalid address, the opt-out flag
                    // isacceptemail 0, or an entry in the ban pool are counted in banCount and
                    // skipped.
                    if (string.IsNullOrEmpty(l.email) || !IsEmail(l.email) || l.isacceptemail == 0 || nosend.Where(w => w.semail == l.email).FirstOrDefault() != null)
                    {
                        banCount++;
                        continue;
                    }
                    else
                    {
                        // Fields 1 to 4 of "masteremail" are passed as the first four SendEmail
                        // arguments, so that setting needs at least five ';'-separated fields.
                        if (SendEmail(master.Split(';')[1], GetInt(master.Split(';')[2]), master.Split(';')[3], master.Split(';')[4], 999, l.email, replyEmail, SUserInfo.UserName, mail.etitle, mail.ehtml, "", "0:" + mail.sendno) > 0)
                        {
                            sentCount++;
                            mail.sendeds += ";" + l.email;
                        }
                    }
                }

                // The success record is written only when at least one mail went out, because
                // Substring(1) on an empty list would throw.
                if (sentCount > 0)
                {
                    mail.readcount = sentCount;
                    mail.sendeds = mail.sendeds.Substring(1);
                    Dao.Save<EmailSend>("common.emailsendok", mail);
                }

                return JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = sentCount, msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />수신거부/이메일주소오류: {2}", lists.Count(), sentCount, banCount) });
            }
            else if (type == 2)
            {
                if (!string.IsNullOrEmpty(title))
                    memo.mtitle = "[" + title + "]";
                memo.mcontents = msg;
                memo.usernos = usernos;
                memo.uno = SUserInfo.UserNo;
                memo.uip = GetUserIP();
                // The reported count is the save result minus one.
                int sentCount = Dao.Save<Memo>("common.memo.insertmulti", memo) - 1;
                return JsonBack(new JsonRtn
                {
                    code = (long)JSONCode.OK,
                    obj = sentCount,
                    msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />수신거부/이메일주소오류: {2}", usernos.Split(',').Length, sentCount, 0)
                });
            }
            return JsonOK(0);
        }

        /// <summary>
        /// Keeps only entries that parse as long after trimming, so " 12, x,7" becomes "12,7", and
        /// null becomes an empty string.
        /// </summary>
        private static string ToNumberList(string s)
        {
            return string.Join(",", (s ?? "").Split(',')
                .Select(p => { long v; return long.TryParse(p.Trim(), out v) ? (long?)v : null; })
                .Where(v => v.HasValue)
                .Select(v => v.Value.ToString()));
        }

        [HttpPost]
        public JsonResult AuthKey(int authtype, string jobkey)
        {
            int randkey;
            using (var rng = new RNGCryptoServiceProvider())
            {
                byte[] bytes = new byte[4];
                rng.GetBytes(bytes);
                // The remainder is below 89999999, so the key always has eight digits, from
                // 10000000 to 99999998.
                randkey = 10000000 + (int)(BitConverter.ToUInt32(bytes, 0) % 89999999u);
            }
            var o = new Hashtable { { "authtype", authtype }, { "userno", SUserInfo.UserNo }, { "jobkey", jobkey }, { "randkey", randkey } };
            // The key is returned only when the save affected rows; 0 means nothing was stored.
            return JsonOK(Dao.Save("common.authkey.save", o) > 0 ? (int)o["randkey"] : 0);
        }

        [HttpPost]
        public JsonResult SetAuthKey(Data d)
        {
            d.intval30 = GetRand();
            // Returns the random value from GetRand only when the save succeeded, otherwise 0.
            return JsonOK(Dao.Save("common.authkey.set", d) > 0 ? d.intval30 : 0);
        }

        [HttpPost]
        public JsonResult DayTerm(DateTime s, DateTime e)
        {
            // Gives a fractional day count that is negative when e is before s; two times 36 hours
            // apart give 1.5.
            return JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = (e - s).TotalDays });
        }

        [HttpPost]
        public JsonResult NCSDelCheck(int ndepth, int ncsno)
        {
            // The statement name gets a depth suffix ("t", "m", "b" or "d" for depths 0 to 3, and
            // "x" otherwise). A positive intval blocks the delete with -1; otherwise intval2 is
            // returned.
            var d = Dao.Get<Data>("sys.ncs.check." + (ndepth == 0 ? "t" : ndepth == 1 ? "m" : ndepth == 2 ? "b" : ndepth == 3 ? "d" : "x"), ncsno).First();
            if (d.intval > 0)
                return JsonOK(-1);
            return JsonBack(new JsonRtn { code = (long)JSONCode.OK, obj = d.intval2 });
        }

        [HttpPost]
        public JsonResult NCSDelNew(int ndepth, int ncsno)
        {
            // Deletes the node through a single statement keyed by depth and number.
            return JsonOK(Dao.Save("sys.ncs.delall", new Hashtable { { "ndepth", ndepth }, { "ncsno", ncsno } }));
        }

        [HttpPost]
        public JsonResult delfileOk(int sdno, long lectno)
        {
            // The user number and IP travel with the delete parameters as audit fields.
            return JsonOK(Dao.Save("lect.lectsd.del", new Hashtable()
            {
                { "sdno", sdno },
                { "lectno", lectno },
                { "uno",SUserInfo.UserNo },
                { "uip",GetUserIP()}
            }));
        }
    }
}
