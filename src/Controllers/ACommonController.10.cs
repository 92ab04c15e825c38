using ICSharpCode.SharpZipLib.Zip;
using log4net;
using MySql.Data.MySqlClient;
using GARVEDOR.Base.Auth;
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
            return JsonBack(Dao.Get<MemoUser>("common.smssend.get", mno));
        }

        [HttpPost]
        public JsonResult NCSSave(NCS n)
        {
            if (n.ndepth < 4)
                n.ncscode = GetInt(n.ncscode).ToString("00");
            n.uno = SUserInfo.UserNo;
            n.uip = GetUserIP();
            n.pno = n.ndepth == 0 ? n.ntype : n.ndepth == 1 ? n.ntno : n.ndepth == 2 ? n.nmno : n.ndepth == 3 ? n.nbno : n.ndepth == 4 ? n.ndno : 0;
            n.notno = n.ncsno < 1 ? (int?)null : n.ncsno;

            if (n.ndepth == 0 && Dao.Get<NCS, int>("cm.ncst.check", n).First() > 0)
                return JsonOK(-1);
            else if (n.ndepth > 0 && Dao.Get<NCS, int>("cm.ncs.check", n).First() > 0)
                return JsonOK(-1);

            if (n.ndepth == 0)
                return JsonOK(Dao.Save("cm.ncst." + (n.ncsno < 1 ? "in" : "up"), n));
            else
            {
                n.acode = n.ncscode;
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
            if (n.ndepth == 0)
                h["ncs"] = Dao.Get<NCS, NCS>("cm.ncst.get", n).First();
            else
                h["ncs"] = Dao.Get<NCS, NCS>("cm.ncs.get", n).First();
            if (n.ndepth > 0)
                h["ncss"] = Dao.Get<NCS>("cm.ncs.parents." + n.ndepthname, n.ncsno);
            return JsonBack(new JsonRtn { code = 1000, obj = h });
        }

        public JsonResult NCSDel(NCS n)
        {
            Hashtable h = new Hashtable();
            string nmnos = "", nbnos = "", ndnos = "", nunos = "";
            if (n.ndepth < 4)
            {
                h.Add("ncs" + n.ndepthname, n.ncsno);
                if (Dao.Get<NCS>("cm.ncs.union.check", h).Count() > 1)
                    return JsonBack(new JsonRtn { code = 1 });
                var ncss = Dao.Get<NCS>("cm.ncs.ncss", h);

                h = new Hashtable();
                h.Add("ndepthname", n.ndepthname);
                h.Add("ncsno", n.ncsno);

                if (ncss.Count > 0)
                {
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

        public JsonResult NCSBatch(string datas)
        {
            NCS n = new NCS { inquery = "", uno = SUserInfo.UserNo, uip = GetUserIP() };
            var dd = datas.Split(';');
            foreach (string s in dd)
                n.inquery += ",(" + GetInt(s.Split(':')[0]) + ",'" + MySqlHelper.EscapeString(s.Split(':')[1].Replace("홍길동$김철수", ";").Replace("홍길동$이영희", ":")) + "','" + MySqlHelper.EscapeString(s.Split(':')[1].Replace("홍길동$김철수", ";").Replace("홍길동$이영희", ":")) + "','" + MySqlHelper.EscapeString(s.Split(':')[2].Replace("홍길동$김철수", ";").Replace("홍길동$이영희", ":")) + "',now()," + n.uno + ",now()," + n.uno + ",'" + MySqlHelper.EscapeString(n.uip ?? "") + "')";

            return JsonOK(Dao.Save("cm.ncs4.in.batch", n.inquery.Substring(1)));
        }

        public JsonResult SEM(int type, string usernos, string title, string msg)
        {
            usernos = ToNumberList(usernos);
            Memo n = new Memo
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
                    n.Users.Add(new MemoUser { userno = u.userno, smstype = "A", isok = string.IsNullOrEmpty(u.mobile)?-1:1, mobile = (u.mobile ?? "").Replace("-", "") });
                }

                String[] send = GetConfig("talk").Split(',');
                String apiURL = send[0];
                String iBotApiKey = send[4];
                String sendPhn = send[5];

                StringBuilder sbSms = new StringBuilder();
                n.mcontents = n.mcontents.Length > 1000 ? n.mcontents.Substring(0, 1000) : n.mcontents;
                var userss = n.Users.Where(w => w.isok == 1).ToList();
                if (userss.Count() > 0)
                {
                    for (int i = 0; i < userss.Count(); i++)
                    {
                        if ((i + 1) % 100 == 1)
                        {
                            sbSms = new StringBuilder();
                            sbSms.Append("[");
                        }
                        sbSms.Append("{\"message_type\": \"AT\", \"phn\": \"" + userss[i].mobile.Replace("-", "") + "\", \"profile\": \"" + sendPhn + "\", \"reserveDt\": \"00000000000000\", \"msg\": \"" + HttpUtility.JavaScriptStringEncode(n.mcontents) + "\", \"tmplId\": \"alimtalktest_001\",\"smsKind\": \"N\"},");
                        if ((i + 1) % 100 == 0 || i == userss.Count() - 1)
                        {
                            String result = "";
                            HttpWebRequest http;
                            http = (HttpWebRequest)WebRequest.Create(apiURL);
                            http.Method = "POST";
                            http.ContentType = "application/json";
                            http.Accept = "application/json";
                            http.Headers.Add("userid", iBotApiKey);

                            result = ApiCall(http, (sbSms.ToString().Substring(0, sbSms.Length - 1) + "]"));

                            if (result.StartsWith("nptecherr:"))
                            {
                                foreach (var u in userss.Skip(i / 100 * 100).Take(100))
                                    u.isok = -2;
                            }
                            else
                            {
                                JavaScriptSerializer s = new JavaScriptSerializer();
                                var rr = s.Deserialize<TalkRtn[]>(result.StartsWith("[") ? result : "[" + result + "]");
                                foreach (TalkRtn d in rr)
                                {
                                    if (d.data == null)
                                    {
                                        foreach (var u in userss.Skip(i / 100 * 100).Take(100))
                                            u.isok = 0;
                                    }
                                    else
                                    {
                                        var ee = userss.Where(w => w.mobile.Replace("-", "") == d.data.phn).FirstOrDefault();
                                        if (ee != null)
                                        {
                                            ee.msgid = d.data.msgid;
                                            ee.message = d.message;
                                            if ("fail".Equals(d.code.ToLower()))
                                                ee.isok = 0;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                n.uno = SUserInfo.UserNo;
                n.uip = GetUserIP();
                Dao.Insert<Memo>("common.sms.in", n);
                Dao.Save<Memo>("common.smsuser.in", n);
                return JsonBack(new JsonRtn
                {
                    code = 1000,
                    obj = userss.Where(w => w.isok == 1).Count(),
                    msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />휴대폰번호오류: {2}", users.Count(), userss.Where(w => w.isok == 1).Count(), users.Count() - userss.Where(w => w.isok == 1).Count())
                });
            }
            else if (type == 3)
            {
                var users = Dao.Get<Users>("users.byusernos", usernos);
                foreach (var u in users)
                {
                    n.Users.Add(new MemoUser { userno = u.userno, smstype = "S", isok = string.IsNullOrEmpty(u.mobile) ? -1 : 1, mobile = (u.mobile ?? "").Replace("-", "") });
                }

                StringBuilder sbSms = new StringBuilder();
                var sendnum = GetConfig("mtssendnum");
                bool lms = Encoding.Default.GetBytes(n.mcontents).Length > 90;

                n.mcontents = (n.mcontents.Length > 1000 ? n.mcontents.Substring(0, 1000) : n.mcontents).Replace("\"", "'");
                var userss = n.Users.Where(w => w.isok == 1).ToList();
                n.uno = SUserInfo.UserNo;
                n.uip = GetUserIP();
                Dao.Insert<Memo>("common.sms.in", n);

                if (userss.Count() > 0)
                {
                    var parameters = new List<MySqlParameter> { new MySqlParameter("@callback", sendnum), new MySqlParameter("@msg", n.mcontents) };
                    for (var no = 0; no < userss.Count(); no++)
                    {
                        var rcvno = userss[no].mobile.Replace("-", "");
                        sbSms.Append(string.Format(",(@phone{0},@callback,@msg, now(),{3},'{1}','{2}')", no, n.mno, userss[no].userno, lms ? 4 : 0));
                        parameters.Add(new MySqlParameter("@phone" + no, rcvno));
                    }
                    String mtsdb = GetConfig("mtsdb");
                    using (MySqlConnection conn = new MySqlConnection(mtsdb))
                    {
                        conn.Open();
                        MySqlCommand command2 = new MySqlCommand("insert into mts_" + (lms ? "m" : "s") + "ms_msg(tran_phone,tran_callback,tran_msg,tran_date,tran_type,tran_etc1,tran_etc2) values" + sbSms.ToString().Substring(1), conn);
                        command2.Parameters.AddRange(parameters.ToArray());
                        command2.ExecuteNonQuery();
                    }
                }

                Dao.Save<Memo>("common.smsuser.in", n);
                return JsonBack(new JsonRtn
                {
                    code = 1000,
                    obj = userss.Where(w => w.isok == 1).Count(),
                    msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />휴대폰번호오류: {2}", users.Count(), userss.Where(w => w.isok == 1).Count(), users.Count() - userss.Where(w => w.isok == 1).Count())
                });
            }
            else if (type == 1)
            {
                EmailSend e = new EmailSend { uno = SUserInfo.UserNo, uip = GetUserIP() };
                var lists = Dao.Get<Lect>("users.getlectbyusernos", usernos).ToList();
                int ccnt = 0;

                e.rcvcount = lists.Count();
                e.rcvs = string.Join(";", lists.Select(s => string.Format("{0}:{1}", s.username.Replace(":", "").Replace(";", ""), s.email)));
                e.uno = SUserInfo.UserNo;
                e.uip = GetUserIP();
                e.reademails = "";
                if (!string.IsNullOrEmpty(title))
                    e.etitle = "[" + title + "]";
                e.ehtml = msg.Replace("\n", "<br>");
                Dao.Insert<EmailSend>("common.emailsend.in", e);

                var nosend = Dao.Get<EmailSend>("common.emailbanpool", string.Join(",", lists.Select(s => "'" + MySqlHelper.EscapeString(s.email ?? "") + "'")));
                e.sendeds = "";
                int nochekc = 0;

                e.ehtml = e.ehtml.Replace("^fronturl^", GetConfig("fronturl")).Replace("../img/mail", GetConfig("fronturl") + "/img/mail");
                var me = Dao.Get<Users>("users.me", SUserInfo.UserNo).First();
                var master = GetConfig("masteremail");
                var sendEmail = !Request.IsLocal && !string.IsNullOrEmpty(me.email) && IsEmail(me.email) ? me.email : master.Split(';')[0];

                foreach (var l in lists)
                {
                    if (string.IsNullOrEmpty(l.email) || !IsEmail(l.email) || l.isacceptemail == 0 || nosend.Where(w => w.semail == l.email).FirstOrDefault() != null)
                    {
                        nochekc++;
                        continue;
                    }
                    else
                    {
                        if (SendEmail(master.Split(';')[1], GetInt(master.Split(';')[2]), master.Split(';')[3], master.Split(';')[4], 999, l.email, sendEmail, SUserInfo.UserName, e.etitle, e.ehtml, "", "0:" + e.sendno) > 0)
                        {
                            ccnt++;
                            e.sendeds += ";" + l.email;
                        }
                    }
                }

                if (ccnt > 0)
                {
                    e.readcount = ccnt;
                    e.sendeds = e.sendeds.Substring(1);
                    Dao.Save<EmailSend>("common.emailsendok", e);
                }

                return JsonBack(new JsonRtn { code = 1000, obj = ccnt, msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />수신거부/이메일주소오류: {2}", lists.Count(), ccnt, nochekc) });
            }
            else if (type == 2)
            {
                if (!string.IsNullOrEmpty(title))
                    n.mtitle = "[" + title + "]";
                n.mcontents = msg;
                n.usernos = usernos;
                n.uno = SUserInfo.UserNo;
                n.uip = GetUserIP();
                int ret1 = Dao.Save<Memo>("common.memo.insertmulti", n) - 1;
                return JsonBack(new JsonRtn
                {
                    code = 1000,
                    obj = ret1,
                    msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />수신거부/이메일주소오류: {2}", usernos.Split(',').Length, ret1, 0)
                });
            }
            return JsonOK(0);
        }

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
                randkey = 10000000 + (int)(BitConverter.ToUInt32(bytes, 0) % 89999999u);
            }
            var o = new Hashtable { { "authtype", authtype }, { "userno", SUserInfo.UserNo }, { "jobkey", jobkey }, { "randkey", randkey } };
            return JsonOK(Dao.Save("common.authkey.save", o) > 0 ? (int)o["randkey"] : 0);
        }

        [HttpPost]
        public JsonResult SetAuthKey(Data d)
        {
            d.intval30 = GetRand();
            return JsonOK(Dao.Save("common.authkey.set", d) > 0 ? d.intval30 : 0);
        }

        [HttpPost]
        public JsonResult DayTerm(DateTime s, DateTime e)
        {
            return JsonBack(new JsonRtn { code = 1000, obj = (e - s).TotalDays });
        }

        [HttpPost]
        public JsonResult NCSDelCheck(int ndepth, int ncsno)
        {
            var d = Dao.Get<Data>("sys.ncs.check." + (ndepth == 0 ? "t" : ndepth == 1 ? "m" : ndepth == 2 ? "b" : ndepth == 3 ? "d" : "x"), ncsno).First();
            if (d.intval > 0)
                return JsonOK(-1);
            return JsonBack(new JsonRtn { code = 1000, obj = d.intval2 });
        }

        [HttpPost]
        public JsonResult NCSDelNew(int ndepth, int ncsno)
        {
            return JsonOK(Dao.Save("sys.ncs.delall", new Hashtable { { "ndepth", ndepth }, { "ncsno", ncsno } }));
        }

        [HttpPost]
        public JsonResult delfileOk(int sdno, long lectno)
        {
            int ret = Dao.Save("lect.lectsd.del", new Hashtable()
            {
                { "sdno", sdno },
                { "lectno", lectno },
                { "uno",SUserInfo.UserNo },
                { "uip",GetUserIP()}
            });
            return JsonOK(ret);
        }
    }
}
