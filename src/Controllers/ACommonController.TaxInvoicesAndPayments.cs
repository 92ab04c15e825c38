/*
 * Serves POST actions for payment tax invoices, payment state changes, a remote invoice status
 * lookup, a notification send test and course schedule lists. The invoice actions save the PayTax
 * row through "cr.paytax.save", call PopbillService, then read the invoice's remote state code and
 * save again so the stored statecode follows the remote one. Every action that writes stamps the
 * logged-in user number and client IP into what it saves. The payment and lecture actions are
 * single Dao.Save calls keyed by the posted number, returning the save result to the client.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using GARVEDOR.Base.ENUM;
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.Popbill;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using System.Data;
using System.Web.Script.Serialization;
using System.Net.Http;

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
        [HttpPost]
        public JsonResult PayTaxIssue(PayTax payTax)
        {
            // The user number and IP are set before any save so that each "cr.paytax.save" below
            // writes them.
            payTax.uno = SUserInfo.UserNo;
            payTax.uip = GetUserIP();

            // Duplicate guard, checked only when the request is not a cancel and has a tax date:
            // it counts uncancelled invoices for the same payno and cno, leaving out this taxno.
            // For example, if taxno 5 is live for payno 10, issuing taxno 6 finds one row and
            // stops, while re-saving taxno 5 finds none.
            if (payTax.iscancel != 1 && payTax.taxdate != null && Dao.Get<PayTax>("cr.paytaxes", new Hashtable { { "payno", payTax.payno }, { "cno", payTax.cno }, { "iscancel", 0 }, { "nottaxno", payTax.taxno } }).Count() > 0)
            {
                // Code -1 marks the duplicate case for the client; nothing is saved or sent.
                return JsonBack(new JsonRtn { code = -1 });
            }
            else if (Dao.Save("cr.paytax.save", payTax) > 0)
            {
                //Popbill
                var rtn = PopbillService.Issue(payTax.mgtkey);

                // The remote issue uses the mgtkey already on payTax; the row has been saved once
                // by now, so it stays saved even if the issue fails.
                if (rtn.IsSuccess)
                {
                    // The remote state code is read after a successful issue, and the second save
                    // stores it.
                    payTax.statecode = PopbillService.GetTaxinvoiceInfo(payTax).Data.stateCode;

                    Dao.Save("cr.paytax.save", payTax);

                    return JsonOK(rtn.Code);
                }
                else
                {
                    // On failure the remote message and the whole result go back to the client,
                    // and the stored statecode is left unchanged.
                    return JsonError(JSONCode.Error, rtn.Message, rtn);
                }
            }
            else return JsonOK(0);
        }

        [HttpPost]
        public JsonResult PayTaxRegistIssue(PayTax payTax)
        {
            payTax.uno = SUserInfo.UserNo;
            payTax.uip = GetUserIP();

            // Same duplicate guard as in PayTaxIssue, returning -1 without saving.
            if (payTax.iscancel != 1 && payTax.taxdate != null && Dao.Get<PayTax>("cr.paytaxes", new Hashtable { { "payno", payTax.payno }, { "cno", payTax.cno }, { "iscancel", 0 }, { "nottaxno", payTax.taxno } }).Count() > 0)
            {
                return JsonBack(new JsonRtn { code = -1 });
            }
            else
            {
                // A management key is made only when none is posted, so a retry reuses a stored
                // key unless the failure path below has cleared it.
                if (string.IsNullOrEmpty(payTax.mgtkey))
                {
                    // With no tax date, today's date is passed to the key maker.
                    payTax.mgtkey = PopbillService.MakeMgtKey(Dao, payTax.taxno, payTax.taxdate ?? DateTime.Today);
                }
                
                // The row, with its key, is saved before the remote registration so that the key
                // is on record whatever the remote result.
                if (Dao.Save("cr.paytax.save", payTax) > 0)
                {
                    //Popbill
                    IList<PayItem> pItemList = Dao.Get<PayItem>("cr.paytaxitem2", new Hashtable { { "taxno", payTax.taxno } });

                    // The "popbillManager" setting is split on ';' and its first two parts become
                    // RegistIssue's last two arguments; a value with fewer than two parts throws
                    // here.
                    var popbillInfo = GetConfig("popbillManager").Split(';');
                    // RegistIssue receives the item lines loaded by taxno from "cr.paytaxitem2".
                    var rtn = PopbillService.RegistIssue(Dao, payTax, pItemList, popbillInfo[0], popbillInfo[1]);

                    if (rtn.IsSuccess)
                    {
                        // As in PayTaxIssue, the state code is read and saved only after success.
                        payTax.statecode = PopbillService.GetTaxinvoiceInfo(payTax).Data.stateCode;

                        Dao.Save("cr.paytax.save", payTax);

                        return JsonOK(rtn.Code);
                    }
                    else
                    {
                        // After a failed registration, the key is checked to see whether the
                        // remote side already holds it.
                        var chk = PopbillService.CheckMgtKeyInUse(payTax.mgtkey);

                        // 문서번호 사용여부 체크
                        if (chk.IsSuccess)
                        {
                            // 미사용 중.
                            if (chk.IsUse == false)
                            {
                                // A key the remote side does not use is cleared and saved, so the
                                // next call generates a fresh one at the top; if the check fails
                                // or the key is in use, it is kept.
                                payTax.mgtkey = string.Empty;
                                Dao.Save("cr.paytax.save", payTax);
                            }
                        }

                        // The registration error goes back whether or not the key was cleared.
                        return JsonError(JSONCode.Error, rtn.Message, rtn);
                    }
                }
                else return JsonOK(0);
            }
        }

        [HttpPost]
        public JsonResult PayTaxCancelIssue(PayTax payTax)
        {
            payTax.uno = SUserInfo.UserNo;
            payTax.uip = GetUserIP();

            // Every path below saves, so the row is always stored as cancelled even when no remote
            // call is made.
            payTax.iscancel = 1;

            // The stored row's key takes precedence over the posted one when the stored key is not
            // empty.
            var payTaxDb = Dao.Get<PayTax>("cr.paytaxes", new Hashtable { { "taxno", payTax.taxno } }).FirstOrDefault();

            if (payTaxDb != null && !string.IsNullOrEmpty(payTaxDb.mgtkey))
            {
                payTax.mgtkey = payTaxDb.mgtkey;
            }

            // Without any key the invoice has no remote counterpart, so only the local cancel is
            // saved.
            if (!string.IsNullOrEmpty(payTax.mgtkey))
            {
                // The remote invoice is fetched to see whether it carries a confirmation number.
                var payTaxDBConf = PopbillService.GetTaxinvoice(payTax).Data;

                // The remote cancel is attempted only when ntsconfirmNum is set; otherwise the
                // local save alone is made.
                if (!string.IsNullOrEmpty(payTaxDBConf.ntsconfirmNum))
                {
                    // CancelIssue works from the management key alone.
                    var rtn = PopbillService.CancelIssue(payTax.mgtkey);

                    if (rtn.IsSuccess)
                    {
                        // The new state code is stored with the cancel flag, and the save count is
                        // returned.
                        payTax.statecode = PopbillService.GetTaxinvoiceInfo(payTax).Data.stateCode;
                        return JsonOK(Dao.Save("cr.paytax.save", payTax));
                    }
                    else
                    {
                        // A failed remote cancel still counts as done locally when the invoice's
                        // state code reads 600; any other state returns the error and saves
                        // nothing.
                        if (PopbillService.GetTaxinvoiceInfo(payTax).Data.stateCode == 600)
                        {
                            return JsonOK(Dao.Save("cr.paytax.save", payTax));
                        }
                        else
                            return JsonError(JSONCode.Error, rtn.Message, rtn);
                    }
                }
                else
                {
                    // No confirmation number, so the local cancel flag is saved without a remote
                    // call.
                    return JsonOK(Dao.Save("cr.paytax.save", payTax));
                }
            }
            else
            {
                return JsonOK(Dao.Save("cr.paytax.save", payTax));
            }
        }

        [HttpPost]
        public JsonResult PayTaxView(PayTax payTax)
        {
            // Only the posted mgtkey is used; nothing is read from or written to the database.
            var printURL = PopbillService.GetPrintURL(payTax.mgtkey);

            if (printURL.IsSuccess)
            {
                // The URL itself is returned on success.
                return JsonObj(printURL.Data);
            }
            else
            {
                return JsonError(JSONCode.Error, printURL.Message, printURL);
            }
        }

        [HttpPost]
        public JsonResult SmartTaxView(string csid)
        {
            // The list stays empty on every path but the data path, and every branch returns code
            // OK, differing only in obj and msg.
            List<Data> datalist = new List<Data>();
            SmartRequest req = new SmartRequest();

            // The message id ends in a yyyyMMddHHmmss stamp, so two requests in the same second
            // get the same id.
            req.MessageId = "YOUR_MESSAGE_ID_PREFIX" + DateTime.Now.ToString("yyyyMMddHHmmss");
            req.Signal = "DTI_STATUS";
            req.RequestTime = DateTime.Now.ToString("yyyyMMddHHmmss");
            req.SendComRegno = "YOUR_COMPANY_REGNO";
            req.AuthToken = "YOUR_AUTH_TOKEN";
            req.ServiceCode = "DTI";
            // One request carries exactly one conversation id, the posted csid.
            req.ConversationId = new string[] {csid};

            using HttpClient client = new HttpClient();

            // The request goes to a fixed base address, not to a value from settings.
            client.BaseAddress = new Uri("http://demoapi.smartbill.co.kr/");
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));

            // .Result blocks the request thread until the remote reply arrives.
            var response = client.PostAsJsonAsync("sb-api/request/", req).Result;

            if (response.IsSuccessStatusCode)
            {
                var result = response.Content.ReadAsAsync<SmartResult>().Result;

                // Only result code "30000" is read as data; any other code falls to the message
                // branch below.
                if ("30000".Equals(result.ResultCode))
                {
                    // Only the first table of the result set is read.
                    int rowCount = result.ResultDataSet.Tables[0].Rows.Count;

                    if (0 < rowCount)
                    {
                        for (int i = 0; i < rowCount; i++)
                        {
                            // Columns 2 to 5 map to strval to strval4 and columns 9 and 10 to
                            // strval5 and strval6, while columns 7, 8 and 6 are parsed by GetInt
                            // into intval, intval2 and intval3; columns 0 and 1 are skipped.
                            datalist.Add(new Data
                            {
                                strval = result.ResultDataSet.Tables[0].Rows[i].ItemArray[2].ToString(),
                                strval2 = result.ResultDataSet.Tables[0].Rows[i].ItemArray[3].ToString(),
                                strval3 = result.ResultDataSet.Tables[0].Rows[i].ItemArray[4].ToString(),
                                strval4 = result.ResultDataSet.Tables[0].Rows[i].ItemArray[5].ToString(),
                                strval5 = result.ResultDataSet.Tables[0].Rows[i].ItemArray[9].ToString(),
                                strval6 = result.ResultDataSet.Tables[0].Rows[i].ItemArray[10].ToString(),
                                intval = GetInt(result.ResultDataSet.Tables[0].Rows[i].ItemArray[7].ToString()),
                                intval2 = GetInt(result.ResultDataSet.Tables[0].Rows[i].ItemArray[8].ToString()),
                                intval3 = GetInt(result.ResultDataSet.Tables[0].Rows[i].ItemArray[6].ToString())
                            });
                        }

                        return JsonBack(new JsonRtn
                        {
                            code = (long)JSONCode.OK,
                            obj = datalist,
                            msg = ""
                        });
                    }
                    else
                    {
                        // A "30000" result with no rows returns an empty list with a no-data
                        // message.
                        return JsonBack(new JsonRtn
                        {
                            code = (long)JSONCode.OK,
                            obj = datalist,
                            msg = "데이터가 존재하지 않습니다."
                        });
                    }
                }
                else
                {
                    // For other result codes, the remote ResultMessage becomes the message shown
                    // to the client.
                    return JsonBack(new JsonRtn
                    {
                        code = (long)JSONCode.OK,
                        obj = datalist,
                        msg = result.ResultMessage
                    });
                }
            }
            else
            {
                // An HTTP failure status returns a fixed contact-the-administrator message.
                return JsonBack(new JsonRtn
                {
                    code = (long)JSONCode.OK,
                    obj = datalist,
                    msg = "관리자에게 문의해주세요."
                });
            }
        }

        [HttpPost]
        public JsonResult TalkTest(int scdno, string mobile, string email)
        {
            // The "masteremail" setting is ';'-separated: part 0 is the reply address, parts 1 to
            // 4 are the mail account, port, sender address and password used below.
            string masteremail = GetConfig("masteremail");
            string wirterEmail = masteremail.Split(';')[0];

            Memo memo = new Memo
            {
                Users = new List<MemoUser>()
            };

            // scdno below 8 sends an end-date reminder, 8 a course start notice and 9 an exam
            // notice; any other value sends nothing but still returns 1.
            if (scdno < 8)
            {
                // The action phrase depends on scdno: values below 3 share one phrase and 3 to 7
                // each get their own, so the "-" fallback cannot occur inside this branch.
                memo.Users.Add(new MemoUser
                {
                    smstype = "A",
                    isok = 1,
                    title = "[푸른솔아카데미] 진행평가 참여 알림",
                    mobile = mobile,
                    mcontents = string.Format("푸른솔아카데미입니다.\n\n[{0}]님이 수강중인 [{1}] 강좌의 교육 종료일이 {2}일 남았습니다. 종료되기전에 서둘러 {3}해주세요.\n\n☞사이트 : https://academy.example/", "test", "테스트", 1, scdno < 3 ? "학습을 진행" : scdno == 3 ? "진행평가에" : scdno == 4 ? "최종평가에" : scdno == 5 ? "과제을 제출" : scdno == 6 ? "토론에 참여" : scdno == 7 ? "강의평가에 참여" : "-")
                });

                // Each entry is added with isok 1, so this filter passes; clearing afterward keeps
                // the talk entry from going out again with the SMS send.
                if (memo.Users.Where(w => w.isok == 1).Count() > 0)
                {
                    // Talk messages go out before SMS, under template key "encourage1".
                    SaveTalk(memo.Users.Where(w => w.isok == 1).ToList(), "encourage1");

                    memo.Users.Clear();
                }

                // The SMS copy repeats the talk text with smstype "S".
                memo.Users.Add(new MemoUser
                {
                    smstype = "S",
                    isok = 1,
                    title = "[푸른솔아카데미] 진행평가 참여 알림",
                    mobile = mobile,
                    mcontents = string.Format("푸른솔아카데미입니다.\n\n[{0}]님이 수강중인 [{1}] 강좌의 교육 종료일이 {2}일 남았습니다. 종료되기전에 서둘러 {3}해주세요.\n\n☞사이트 : https://academy.example/", "test", "테스트", 1, scdno < 3 ? "학습을 진행" : scdno == 3 ? "진행평가에" : scdno == 4 ? "최종평가에" : scdno == 5 ? "과제을 제출" : scdno == 6 ? "토론에 참여" : scdno == 7 ? "강의평가에 참여" : "-")
                });

                if (memo.Users.Where(w => w.isok == 1).Count() > 0)
                {
                    SaveSmsMulti(memo.Users.Where(w => w.isok == 1).ToList());

                    memo.Users.Clear();
                }

                // Email is sent only when the posted address passes IsEmail; otherwise only talk
                // and SMS go out.
                if (IsEmail(email))
                {
                    var account = masteremail.Split(';')[1];
                    var port = GetInt(masteremail.Split(';')[2]);
                    var sendmail = masteremail.Split(';')[3];
                    var sendmailpw = masteremail.Split(';')[4];
                    // The row id is fixed at 999 for every test mail.
                    var rowid = 999;
                    var receiveEmail = email;
                    var replymail = wirterEmail;
                    var sendname = "[푸른솔아카데미]";
                    var title = "[푸른솔아카데미] 진행평가 참여 알림";
                    // The mail body uses <br> line breaks in place of the \n used in the talk and
                    // SMS texts.
                    var contents = string.Format("푸른솔아카데미입니다.<br><br>[{0}]님이 수강중인 [{1}] 강좌의 교육 종료일이 {2}일 남았습니다. 종료되기전에 서둘러 {3} 진행해주세요.<br><br>☞사이트 : https://academy.example/", "test", "테스트", 1, scdno < 3 ? "학습을 진행" : scdno == 3 ? "진행평가에" : scdno == 4 ? "최종평가에" : scdno == 5 ? "과제을 제출" : scdno == 6 ? "토론에 참여" : scdno == 7 ? "강의평가에 참여" : "-");

                    SendEmail(account, port, sendmail, sendmailpw, rowid, receiveEmail, replymail, sendname, title, contents, null);
                }
            }
            else if (scdno == 8)
            {
                // The course start notice fills the date with today's date and a fixed place name.
                memo.Users.Add(new MemoUser
                {
                    smstype = "A",
                    isok = 1,
                    title = "[푸른솔아카데미] 진행평가 참여 알림",
                    mobile = mobile,
                    mcontents = string.Format("푸른솔아카데미입니다.\n\n{0}님이 신청중인 [{1}] 강좌의 교육이 [{2}]에 {3}에서 시작됩니다.\n\n☞사이트 : https://academy.example/", "test", "테스트", DateTime.Now.ToString("yyyy-MM-dd"), "푸른솔아카데미 대회의실")
                });

                if (memo.Users.Where(w => w.isok == 1).Count() > 0)
                {
                    // Same talk-then-SMS order, under template key "encourage7".
                    SaveTalk(memo.Users.Where(w => w.isok == 1).ToList(), "encourage7");

                    memo.Users.Clear();
                }

                memo.Users.Add(new MemoUser
                {
                    smstype = "S",
                    isok = 1,
                    title = "[푸른솔아카데미] 진행평가 참여 알림",
                    mobile = mobile,
                    mcontents = string.Format("푸른솔아카데미입니다.\n\n{0}님이 신청중인 [{1}] 강좌의 교육이 [{2}]에 {3}에서 시작됩니다.\n\n☞사이트 : https://academy.example/", "test", "테스트", DateTime.Now.ToString("yyyy-MM-dd"), "푸른솔아카데미 대회의실")
                });

                if (memo.Users.Where(w => w.isok == 1).Count() > 0)
                {
                    SaveSmsMulti(memo.Users.Where(w => w.isok == 1).ToList());

                    memo.Users.Clear();
                }

                if (IsEmail(email))
                {
                    // Same mail settings as the first branch, built inline from the split setting.
                    SendEmail(masteremail.Split(';')[1], GetInt(masteremail.Split(';')[2]), masteremail.Split(';')[3], masteremail.Split(';')[4], 999, email, wirterEmail, "[푸른솔아카데미]", "[푸른솔아카데미] 진행평가 참여 알림", string.Format("푸른솔아카데미입니다.<br><br>{0}님이 신청중인 [{1}] 강좌의 교육이 [{2}]에 {3}에서 시작됩니다.<br><br>☞사이트 : https://academy.example/", "test", "테스트", DateTime.Now.ToString("yyyy-MM-dd"), "푸른솔아카데미 대회의실"), null);
                }
            }
            else if (scdno == 9)
            {
                // The exam notice includes today's date and time to the minute.
                memo.Users.Add(new MemoUser
                {
                    smstype = "A",
                    isok = 1,
                    title = "[푸른솔아카데미] 진행평가 참여 알림",
                    mobile = mobile,
                    mcontents = string.Format("푸른솔아카데미입니다.\n\n{0}님이 수강중인 [{1}] 자격검정이 [{2}]에 푸른솔아카데미 대회의실에서 이뤄질 예정입니다.\n\n☞사이트: https://academy.example/", "test", "테스트", DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
                });

                if (memo.Users.Where(w => w.isok == 1).Count() > 0)
                {
                    // Talk template key "encourage8" is used for the exam notice.
                    SaveTalk(memo.Users.Where(w => w.isok == 1).ToList(), "encourage8");

                    memo.Users.Clear();
                }

                memo.Users.Add(new MemoUser
                {
                    smstype = "S",
                    isok = 1,
                    title = "[푸른솔아카데미] 진행평가 참여 알림",
                    mobile = mobile,
                    mcontents = string.Format("푸른솔아카데미입니다.\n\n{0}님이 수강중인 [{1}] 자격검정이 [{2}]에 푸른솔아카데미 대회의실에서 이뤄질 예정입니다.\n\n☞사이트: https://academy.example/", "test", "테스트", DateTime.Now.ToString("yyyy-MM-dd HH:mm"))
                });

                if (memo.Users.Where(w => w.isok == 1).Count() > 0)
                {
                    SaveSmsMulti(memo.Users.Where(w => w.isok == 1).ToList());

                    memo.Users.Clear();
                }

                if (IsEmail(email))
                {
                    // Inline mail send mirroring the scdno 8 branch, with the exam text.
                    SendEmail(masteremail.Split(';')[1], GetInt(masteremail.Split(';')[2]), masteremail.Split(';')[3], masteremail.Split(';')[4], 999, email, wirterEmail, "[푸른솔아카데미]", "[푸른솔아카데미] 진행평가 참여 알림", string.Format("푸른솔아카데미입니다.<br><br>{0}님이 수강중인 [{1}] 자격검정이 [{2}]에 푸른솔아카데미 대회의실에서 이뤄질 예정입니다.<br><br>☞사이트: https://academy.example/", "test", "테스트", DateTime.Now.ToString("yyyy-MM-dd HH:mm")), null);
                }
            }

            // Returns 1 once the branch has finished, whichever messages were sent.
            return JsonOK(1);
        }

        [HttpPost]
        public JsonResult PayUnPay(long payno)
        {
            // The payno and the acting user's number and IP go to "pay.unpay"; the save result is
            // returned as is.
            return JsonOK(Dao.Save("pay.unpay", new Hashtable { { "payno", payno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        [HttpPost]
        public JsonResult PayABSPay(long payno, int ptype)
        {
            // ptype is passed through unchanged to "pay.abspay".
            return JsonOK(Dao.Save("pay.abspay", new Hashtable { { "payno", payno }, { "ptype", ptype }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        [HttpPost]
        public JsonResult PayCancelPay(long payno, int userno)
        {
            // userno is the posted user number and is separate from uno, the logged-in user
            // stamped as actor.
            return JsonOK(Dao.Save("pay.paycancel", new Hashtable { { "payno", payno }, { "userno", userno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        [HttpPost]
        public JsonResult PayUnPayMoney(long payno, DateTime payoktime)
        {
            // The posted payoktime is passed to "pay.unpaymoney" along with the actor fields.
            return JsonOK(Dao.Save("pay.unpaymoney", new Hashtable { { "payno", payno }, { "payoktime", payoktime }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        [HttpPost]
        public JsonResult LectTimeChange(long lectno, DateTime? completetime, long cshape)
        {
            // completetime may be null and is passed unchanged to "lect.completetime.change".
            return JsonOK(Dao.Save("lect.completetime.change", new Hashtable { { "lectno", lectno }, { "completetime", completetime }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        [HttpPost]
        public JsonResult GetScdForMixEdu(int cmno, int iscmlects = 0, int scdallCheck = 0)
        {
            // A positive scdallCheck appends "2" to the query name, so a different schedule list
            // is loaded.
            IList<CMinningscd> scdList = Dao.Get<CMinningscd>("cm.cminningscds.applyedu.admin" + (scdallCheck > 0 ? "2" : ""), new Hashtable { { "cmno", cmno } });
            IList<CMinningscd> attrList = new List<CMinningscd>();

            if (scdList.Count() > 0)
            {
                // Applicant rows are loaded for the first schedule's cmino only, so schedules with
                // another cmino will count zero applicants.
                var cmino = scdList.First().cmino;
                attrList = Dao.Get<CMinningscd>("cm.cminningscds.attr2Check", new Hashtable { { "cmno", cmno }, { "cmino", cmino } });
            }

            foreach (var item in scdList)
            {
                // The summary joins the place name and the start date and time.
                item.scdInfoSummary = string.Format("[{0}] {1}", item.studyplacename, item.estart.ToString("yyyy년 MM월 dd일 ddd요일 HH:mm"));

                // isEnd is only set true when the start has passed; it is never reset here.
                if (item.estart < DateTime.Now)
                    item.isEnd = true;

                if (attrList.Count() > 0)
                {
                    // Counts applicant rows matching this schedule's cmino and cmisno whose intv1
                    // equals StudentState.강의신청, and adds that count to remainPeople; for example,
                    // remainPeople 3 with two matching rows becomes 5.
                    item.intv1 = attrList.Where(c => c.cmino == item.cmino && c.cmisno == item.cmisno && c.intv1 == (int)StudentState.강의신청).Count();
                    item.remainPeople += item.intv1;
                }
            }

            // Schedules come back latest start first.
            return iscmlects == 1 ? JsonBack(scdList.OrderByDescending(o => o.estart)) : JsonBack(scdList.OrderByDescending(o => o.estart));
        }
    }
}
