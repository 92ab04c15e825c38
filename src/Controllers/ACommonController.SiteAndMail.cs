/*
 * Maintains site content shown on the front end and sends bulk email. Saving a common code
 * regenerates a static HTML search menu, written to Content\homeDepth2.htm from grouped code
 * lists. Saving a popup, banner or menu page refreshes the matching front data through FrontMenu,
 * and only after exactly one row was saved. Both email actions follow the same order: log the
 * send, look up the ban pool, skip banned or invalid addresses, send by template, then record the
 * successes and the individual bans against the same sendno. The file also toggles the left-menu
 * cookie and issues a temporary admin password by SMS.
 */
using GARVEDOR.Base.Lib;
using GARVEDOR.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using System.Collections;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Net.Mail;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.ENUM;

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
        [HttpPost]
        public JsonResult SaveCCode(int cc, string cn, int? co = null, int? iu = null)
        {
            // When the order or use flag is omitted, -1 is passed in its place.
            var rCount =
                Dao.Save("mm.comcode.update",
                    new ComCode()
                    {
                        ccode = cc,
                        cname = cn,
                        corder = co.HasValue ? co.Value : -1,
                        isuse = iu.HasValue ? iu.Value : -1,
                        uno = SUserInfo.UserNo,
                        uip = GetUserIP()
                    });

            // The static menu file is rebuilt on every save, whether or not a row changed.
            SetFrontDepthHtml();

            return JsonOK(rCount);
        }

        [HttpPost]
        public void SetFrontDepthHtml()
        {
            var outLeft = "";

            // The index is the group number from mainMenuCode. Entry 0 is never used because
            // groups start at 1, and each entry holds the heading and the label separated by '|'.
            var mainMenu = new string[]
            {
                "",
                "JOB|기술인분류", 
                "OBJECT|교육목적", 
                "GRADE|현재등급", 
                "TYPE|직무분야", 
                "TYPE2|전문분야"
            };
            // Maps each cgroup to its menu group; every "typejobNN" group falls under group 5.
            var mainMenuCode = new Dictionary<string, int>()
            {
                {"typeman", 1 },
{"typeedu", 2 },
{"typegrade", 3 },
{"typejob", 4 },
{"typejob40", 5 },
{"typejob41", 5 },
{"typejob42", 5 },
{"typejob43", 5 },
{"typejob44", 5 },
{"typejob45", 5 },
{"typejob46", 5 },
{"typejob47", 5 },
{"typejob48", 5 },
{"typejob49", 5 },
{"typejob57", 5 },
            };
            var infoYn = true;

            var codesearch = string.Join(",", mainMenuCode.Select(c => c.Key).ToList());

            // Distinct keeps the order of first appearance, so the blocks are written for groups 1
            // to 5 in turn.
            var mainMenuGroup = mainMenuCode.Select(w => w.Value).Distinct().ToList();

            List<string> tempList = new List<string>();
            var comCodes = GetComCodes(codesearch);
            IList<ComCode> subCodes = new List<ComCode>();

            var typejobName = "";

            foreach (var menuGroup in mainMenuGroup)
            {
                tempList = mainMenuCode.Where(c => c.Value == menuGroup).Select(c => c.Key).ToList();
                // tempList holds the cgroups of the current group, and only codes in those cgroups
                // go into this block.
                subCodes = comCodes.Where(c => tempList.Contains(c.cgroup)).ToList();

                var menuParts = mainMenu[menuGroup].Split(new char[] { '|' });
                outLeft = outLeft + "<li class=\"msCont\">\n";
                outLeft = outLeft + "\t<em>" + menuParts[0] + "</em>\n";
                // The element id is msSel plus group+1, so group 1 produces "msSel2".
                outLeft = outLeft + "\t\t<div class=\"msSel disable\" id=\"msSel" + (menuGroup + 1).ToString() + "\">\n";
                outLeft = outLeft + "\t\t\t<span>" + menuParts[1] + "</span>\n";
                outLeft = outLeft + "\t\t\t<div>\n";
                outLeft = outLeft + "\t\t\t\t<div>\n";
                outLeft = outLeft + "\t\t\t\t\t<ul>\n";

                foreach (var c in subCodes)
                {
                    typejobName = "";
                    // Group 4 items get refcode set to their own ccode and are written with a
                    // name="typejob" and a data attribute. infoYn is true on both branches, so
                    // every code is written.
                    if (menuGroup == 4)
                    {
                        typejobName = "typejob" + c.ccode.ToString();
                        c.refcode = c.ccode.ToString();
                        infoYn = true;
                    }
                    else
                    {
                        infoYn = true;
                    }
                    if (infoYn)
                    {
                        if (typejobName != "")
                        {
                            // The li id is cgroup with "type" replaced by "li", followed by
                            // refcode; for example, cgroup "typejob" with refcode "41" gives
                            // "lijob41". The name is JavaScript-encoded and then HTML-encoded
                            // because it sits inside a quoted attribute.
                            outLeft = outLeft + "\t\t\t\t\t\t<li id=\"" + c.cgroup.Replace("type", "li") + c.refcode + "\" name=\"typejob\" data=\""+ HttpUtility.HtmlEncode(c.cname) +"\"><a href=\"javascript: schIpt('" + (menuGroup + 1).ToString() + "', '" + c.ccode.ToString() + "', '" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(c.cname)) + "'); \" >" + HttpUtility.HtmlEncode(c.cname) + "</a></li>\n";
                        }
                        else
                        {
                            outLeft = outLeft + "\t\t\t\t\t\t<li id=\"" + c.cgroup.Replace("type", "li") + c.refcode + "\"><a href=\"javascript: schIpt('" + (menuGroup + 1).ToString() + "', '" + c.ccode.ToString() + "', '" + HttpUtility.HtmlEncode(HttpUtility.JavaScriptStringEncode(c.cname)) + "'); \">" + HttpUtility.HtmlEncode(c.cname) + "</a></li>\n";
                        }
                    }
                }
                outLeft = outLeft + "\t\t\t\t\t</ul>\n";
                outLeft = outLeft + "\t\t\t\t</div>\n";
                outLeft = outLeft + "\t\t\t</div>\n";
                outLeft = outLeft + "\t\t</div>\n";
                outLeft = outLeft + "\t</li>\n";
            }
            outLeft = outLeft + "\t<li><a href=\"#\" class=\"msBtn\"><span>일정확인</span><span> 및 </span>교육신청</a></li>\n";

            // The file is overwritten as UTF-8 on every call.
            string sFilePath = Server.MapPath("~/") + "\\Content\\homeDepth2.htm";

            StreamWriter writer;
            writer = new StreamWriter(sFilePath, false, Encoding.UTF8);
            writer.Write(outLeft);
            writer.Flush();
            writer.Close();
        }

        /// <summary>
        /// ValidateInput(false) lets HTML in pcontents through request validation.
        /// </summary>
        [HttpPost]
        [ValidateInput(false)]
        public JsonResult SavePopup(int pno, string ptitle, int leftpx, int toppx, int zindex, int pwidth, int pheight, int isopen, string purl, string pcontents)
        {
            if (Dao.Save("mm.popup.save", new Popup()
            {
                pno = pno,
                ptitle = ptitle,
                leftpx = leftpx,
                toppx = toppx,
                zindex = zindex,
                pwidth = pwidth,
                pheight = pheight,
                isopen = isopen,
                purl = purl,
                pcontents = pcontents,
                uno = SUserInfo.UserNo,
                uip = GetUserIP()
            }) == 1)
            {
                // The front data is refreshed only when exactly one row was saved.
                FrontMenu("Popups");
                return JsonOK(1);
            }
            else
            {
                return JsonOK(0);
            }
        }

        [HttpPost]
        public JsonResult SaveBanner(Banner b)
        {
            // Only inputs with a file name count, so empty file fields leave fgno and fgno2
            // unchanged.
            if (Request.Files.GetMultiple("fgnoimg").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                b.fgno = SetFile(Request.Files.GetMultiple("fgnoimg").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), 0, "banner", "fgno").Value;
            }
            if (Request.Files.GetMultiple("fgnoimg2").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                b.fgno2 = SetFile(Request.Files.GetMultiple("fgnoimg2").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), 0, "banner", "fgno2").Value;
            }
            b.uno = SUserInfo.UserNo;
            b.uip = GetUserIP();
            if (Dao.Save("mm.banner.save", b) == 1)
            {
                FrontMenu("Banners");
                return JsonOK(1);
            }
            else
            {
                return JsonOK(0);
            }
        }

        [HttpPost]
        public JsonResult Popup(int pno)
        {
            // First() throws when no popup has this number; Banner and MenuPage behave the same
            // way.
            return JsonBack(Dao.Get<Popup>("mm.popups", new System.Collections.Hashtable() { { "pno", pno } }).First());
        }

        [HttpPost]
        public JsonResult Banner(int bno)
        {
            return JsonBack(Dao.Get<Banner>("mm.banners", new System.Collections.Hashtable() { { "bno", bno } }).First());
        }

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult SaveMenuPage(MenuPage m)
        {
            m.uno = SUserInfo.UserNo;
            m.uip = GetUserIP();
            if (Dao.Save("mm.menupage.save", m) == 1)
            {
                FrontMenu("Menus");
                return JsonOK(1);
            }
            else
            {
                return JsonOK(0);
            }
        }

        [HttpPost]
        public JsonResult MenuPage(int pno)
        {
            return JsonBack(Dao.Get<MenuPage>("mm.pages", new System.Collections.Hashtable() { { "pno", pno } }).First());
        }

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult EmailSend(VMCC vm)
        {
            vm.EmailSend.uno = SUserInfo.UserNo;
            vm.EmailSend.uip = GetUserIP();

            List<Lect> list = new List<Lect>();

            // With a course number, recipients are the course's users with status 1, and an empty
            // course returns -1; otherwise they come from the user numbers in savedata.
            if (vm.EmailSend.cmno != null)
            {
                list = Dao.Get<Lect>("lect.users", new Hashtable() { { "cmno", vm.EmailSend.cmno }, { "status", 1 } }).ToList();
                if (list.Count() < 1)
                {
                    return JsonOK(-1);
                }
            }
            else
            {
                list = Dao.Get<Lect>("users.getlectbyusernos", vm.savedata).ToList();
            }

            if (Request.Files.GetMultiple("file2").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                // The new files are stored in the existing file group, or in a new one when fgno
                // has no value.
                vm.EmailSend.fgno = SetFile(Request.Files.GetMultiple("file2").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.EmailSend.fgno.GetValueOrDefault(), "EmailSend", "EmailSend.FGNo", 1);
            }

            var sendSuccess = 0;

            vm.EmailSend.rcvcount = list.Count();
            vm.EmailSend.rcvs = string.Join(";", list.Select(s => string.Format("{0}:{1}", s.username.Replace(":", "").Replace(";", ""), s.email)));
            vm.EmailSend.uno = SUserInfo.UserNo;
            vm.EmailSend.uip = GetUserIP();
            vm.EmailSend.reademails = "";
            Dao.Insert("common.emailsend.in", vm.EmailSend);

            // Addresses are quoted for the ban lookup, with backslashes doubled and single quotes
            // doubled.
            var emailBans = Dao.Get<EmailSend>("common.emailbanpool", string.Join(",", list.Select(s => string.Format("'{0}'", (s.email ?? "").Replace("\\", "\\\\").Replace("'", "''")))));

            string path = "";
            if (vm.EmailSend.fgno.GetValueOrDefault() > 0)
            {
                // The attachment is the first file of the group, with vm.Files prefixed to its URL
                // and then mapped to a server path below.
                path = vm.Files + GetFiles(vm.EmailSend.fgno.Value).First().fileurl;
            }

            vm.EmailSend.sendeds = "";
            vm.EmailSend.bans = "";
            var banCount = 0;
            vm.EmailSend.ehtml = (vm.EmailSend.ehtml ?? "").Replace("^fronturl^", GetConfig("fronturl")).Replace("../img/mail", GetConfig("fronturl") + "/img/mail");
            var myInfo = Dao.Get<Users>("users.me", SUserInfo.UserNo).First();
            // The HTML body is passed to the template as a single-element array.
            var fileinline = new String[] { vm.EmailSend.ehtml ?? "" };
            var masteremail = GetConfig("masteremail");
            var replyemail = !Request.IsLocal && !string.IsNullOrEmpty(myInfo.email) && IsEmail(myInfo.email) ? myInfo.email : masteremail.Split(new char[] { ';' })[0];
            foreach (var l in list)
            {
                // Skipped addresses, including empty ones, are appended to bans so each can be
                // recorded individually afterwards.
                if (string.IsNullOrEmpty(l.email) || !IsEmail(l.email) || l.isacceptemail == 0 || emailBans.Where(w=>w.semail == l.email).FirstOrDefault() != null)
                {
                    banCount++;
                    vm.EmailSend.bans = vm.EmailSend.bans + ";" + l.email;
                    continue;
                }
                // The body goes out through template "3" with the sender's reply address; a result
                // above 0 counts as sent.
                if (SendMailTemplate("3", replyemail, "샘플아카데미", l.email, vm.EmailSend.etitle, fileinline, path == "" ? "" : Server.MapPath(path)) > 0)
                {
                    sendSuccess++;
                    vm.EmailSend.sendeds = vm.EmailSend.sendeds + ";" + l.email;
                }
            }

            if (sendSuccess > 0)
            {
                vm.EmailSend.readcount = sendSuccess;
                vm.EmailSend.sendeds = vm.EmailSend.sendeds.Substring(1);
                Dao.Save("common.emailsendok", vm.EmailSend);
            }

            // One ban row is built per skipped address, all tied to this send's sendno, and the
            // rows are saved together.
            vm.EmailSend.Ds = new List<EmailSend>();
            if (banCount > 0)
            {
                var bans = vm.EmailSend.bans.Substring(1).Split(new char[] { ';' });
                foreach (var b in bans)
                {
                    vm.EmailSend.Ds.Add(new EmailSend() { sendno = vm.EmailSend.sendno, bans = b, uno = SUserInfo.UserNo, uip = GetUserIP() });
                }
                Dao.Save("common.emailban", vm.EmailSend);
            }

            return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = sendSuccess, msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />수신거부/이메일주소오류: {2}", list.Count(), sendSuccess, banCount) });

        }

        [HttpPost]
        [ValidateInput(false)]
        public JsonResult EmailSendForEncourage(VMLect vm)
        {
            vm.EmailSend.uno = SUserInfo.UserNo;
            vm.EmailSend.uip = GetUserIP();

            // Follows the same sequence as EmailSend, but recipients always come from the user
            // numbers in stringval15, and no empty-list check is made.
            List<Lect> list = Dao.Get<Lect>("users.getlectbyusernos", vm.stringval15).ToList();

            if (Request.Files.GetMultiple("file2").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                vm.EmailSend.fgno = SetFile(Request.Files.GetMultiple("file2").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.EmailSend.fgno.GetValueOrDefault(), "EmailSend", "EmailSend.FGNo", 1);
            }

            var sendSuccess = 0;

            vm.EmailSend.rcvcount = list.Count();
            vm.EmailSend.rcvs = string.Join(";", list.Select(s => string.Format("{0}:{1}", s.username.Replace(":", "").Replace(";", ""), s.email)));
            vm.EmailSend.uno = SUserInfo.UserNo;
            vm.EmailSend.uip = GetUserIP();
            vm.EmailSend.reademails = "";
            Dao.Insert("common.emailsend.in", vm.EmailSend);

            // Quoting here matches EmailSend so the ban lookup sees the same address forms.
            var emailBans = Dao.Get<EmailSend>("common.emailbanpool", string.Join(",", list.Select(s => string.Format("'{0}'", (s.email ?? "").Replace("\\", "\\\\").Replace("'", "''")))));

            string path = "";
            if (vm.EmailSend.fgno.GetValueOrDefault() > 0)
            {
                path = vm.Files + GetFiles(vm.EmailSend.fgno.Value).First().fileurl;
            }

            vm.EmailSend.sendeds = "";
            vm.EmailSend.bans = "";
            var banCount = 0;
            vm.EmailSend.ehtml = (vm.EmailSend.ehtml ?? "").Replace("^fronturl^", GetConfig("fronturl")).Replace("../img/mail", GetConfig("fronturl") + "/img/mail");
            var myInfo = Dao.Get<Users>("users.me", SUserInfo.UserNo).First();
            var fileinline = new String[] { vm.EmailSend.ehtml ?? "" };
            var masteremail = GetConfig("masteremail");
            var replyemail = !Request.IsLocal && !string.IsNullOrEmpty(myInfo.email) && IsEmail(myInfo.email) ? myInfo.email : masteremail.Split(new char[] { ';' })[0];
            foreach (var l in list)
            {
                if (string.IsNullOrEmpty(l.email) || !IsEmail(l.email) || l.isacceptemail == 0 || emailBans.Where(w=>w.semail == l.email).FirstOrDefault() != null)
                {
                    banCount++;
                    vm.EmailSend.bans = vm.EmailSend.bans + ";" + l.email;
                    continue;
                }
                if (SendMailTemplate("3", replyemail, "샘플아카데미", l.email, vm.EmailSend.etitle, fileinline, path == "" ? "" : Server.MapPath(path)) > 0)
                {
                    sendSuccess++;
                    vm.EmailSend.sendeds = vm.EmailSend.sendeds + ";" + l.email;
                }
            }

            if (sendSuccess > 0)
            {
                vm.EmailSend.readcount = sendSuccess;
                vm.EmailSend.sendeds = vm.EmailSend.sendeds.Substring(1);
                Dao.Save("common.emailsendok", vm.EmailSend);
            }

            vm.EmailSend.Ds = new List<EmailSend>();
            if (banCount > 0)
            {
                // Substring(1) removes the leading ';' before the list is split into one ban row
                // per address.
                var bans = vm.EmailSend.bans.Substring(1).Split(new char[] { ';' });
                foreach (var b in bans)
                {
                    vm.EmailSend.Ds.Add(new EmailSend() { sendno = vm.EmailSend.sendno, bans = b, uno = SUserInfo.UserNo, uip = GetUserIP() });
                }
                Dao.Save("common.emailban", vm.EmailSend);
            }

            return JsonBack(new JsonRtn() { code = (long)JSONCode.OK, obj = sendSuccess, msg = string.Format("<br />전체대상: {0}<br />발송성공: {1}<br />수신거부/이메일주소오류: {2}", list.Count(), sendSuccess, banCount) });
        }

        [HttpPost]
        public JsonResult GetEmail(long no, string type = "")
        {
            // The statement name is suffixed with type, so one action serves several lookups;
            // First() throws when nothing is found.
            return JsonBack(Dao.Get<EmailSend>("common.emailsend.get" + type, no).First());
        }

        [HttpPost]
        public JsonResult LeftMenuToggle(bool b)
        {
            if (b)
            {
                // Sets the cookie to "active" when b is true and clears it when b is false.
                CookieSet("leftmenutoggle", "active", 1);
            }
            else
            {
                CookieClear("leftmenutoggle");
            }

            return JsonOK(1);
        }


        [HttpPost]
        public JsonResult SendPW(long uno, string mno)
        {
            byte[] randomBytes = new byte[4];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(randomBytes);
            }
            // The remainder is below 888888, so the number is between 111111 and 999998 and the
            // password looks like "ad" + six digits + "~".
            int randomNumber = 111111 + (int)(BitConverter.ToUInt32(randomBytes, 0) % (uint)(999999 - 111111));
            string tempPassword = "ad" + randomNumber + "~";
            // Only the SHA-256 hash is stored, while the plain password goes out by SMS.
            string hashedPassword = KISA_SHA256.SHA256Hash(tempPassword);

            // The SMS is sent only when exactly one admin row was updated; otherwise 0 is returned
            // and nothing is sent.
            if (Dao.Save("users.adminpass", new System.Collections.Hashtable() { { "AdminNo", uno }, { "UserPass", hashedPassword } }) == 1)
            {
                SendSms(null, mno, null, "[EXAMPLECO] 임시비밀번호를 알려드립니다(확인 후 삭제 요망) [ " + tempPassword + " ]");
                return JsonOK(1);
            }
            else
            {
                return JsonOK(0);
            }
        }
    }
}
