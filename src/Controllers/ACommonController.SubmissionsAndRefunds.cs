/*
 * Serves POST and GET actions for enrollment records, discussion rows, exam certificate renewals,
 * payments, refunds and tax invoices, each passing a Hashtable or bound model to a named Dao
 * statement and wrapping the result with JsonBack or JsonOK. Write actions first stamp the acting
 * user number from SUserInfo and the caller IP from GetUserIP onto the model. Several actions read
 * the "isstaging" config value to pick a parameter key or leave isproduct null. The refund action
 * parses the submitted item list and checks it against stored items. It may then ask the payment
 * gateway for a partial cancel before it saves, so the database changes only after the gateway
 * accepts.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using GARVEDOR.Model;
using GARVEDOR.Frame;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Web;
using Newtonsoft.Json;
using System.Web.Mvc;
using GARVEDOR.Base.Auth;
using GARVEDOR.Base.ENUM;
using GARVEDOR.Base.Popbill;
using GARVEDOR.Model;

namespace GARVEDOR.Base.Controllers
{
    /// <summary>
    /// 공통 서브 함수를 구현
    /// </summary>
    public partial class ACommonController : BaseController
    {
        #region 수강 접속

        /// <summary>
        /// 수강 목록
        /// </summary>
        [HttpPost]
        public JsonResult LectSDs(int cmno, int sdno, int? isrebate = null, int? sdstate = null)
        {
            // The last entry's key is "isproductx" when config "isstaging" is "1" and "isproduct"
            // otherwise, always with value 1, so the statement receives a differently named flag
            // on staging.
            return JsonBack(Dao.Get<LectSD>("lect.lectsds", new Hashtable { { "cmno", cmno }, { "sdno", sdno }, { "isrebate", isrebate }, { "estate", sdstate }, { "isproduct" + (GetConfig("isstaging") == "1" ? "x" : ""), 1 } }));
        }

        /// <summary>
        /// 기관별 수강 목록
        /// </summary>
        [HttpPost]

        public JsonResult LectAllSDs(int pagenum, int pagerowcount, string edate, string cname, string cnamestr, string searchtype, string searchtext, string sdateall, string edateall, string asname,

            int? studyplace = null, int? iscomplete = null, int? cshape = null, int? sdstate = null, int? sdtype = 0)
        {
            // Out-of-range paging is clamped before the query: pagenum 0 or -3 becomes 1, and a
            // pagerowcount below 1 falls back to the controller's PageRowCount.
            pagenum = pagenum < 1 ? 1 : pagenum;
            pagerowcount = pagerowcount < 1 ? this.PageRowCount : pagerowcount;

            return JsonBack(Dao.Get<LectSD>("lect.lectsds.all", new Hashtable
            {                             
                { "estate", sdstate} ,
                { "pagenum", pagenum },
                { "pagerowsize", pagerowcount },
                { "edate", edate },
                { "sdateall", sdateall },
                { "edateall", edateall },
                { "cshape", cshape },
                { "cname", cname },
                { "cnamestr", cnamestr },
                { "iscomplete", iscomplete },
                { "studyplace", studyplace },
                { "searchtype", searchtype },
                { "searchtext", searchtext },
                { "sdtype", sdtype },
                { "asname", asname },
                { "isproduct" + (GetConfig("isstaging") == "1" ? "x" : ""), 1 }
            }));
        }

        /// <summary>
        /// 수강 하나
        /// </summary>
        [HttpPost]
        public JsonResult LectSD(long lectno, int sdno)
        {
            // First() throws InvalidOperationException when no row matches lectno and sdno, so
            // this action expects the pair to exist.
            return JsonBack(Dao.Get<LectSD>("lect.lectsd", new Hashtable { { "lectno", lectno }, { "sdno", sdno }, { "isproduct" + (GetConfig("isstaging") == "1" ? "x" : ""), 1 } }).First());
        }

        /// <summary>
        /// Saves one enrollment record, or a batch of them, and attaches any uploaded "fgno" files
        /// first.
        /// </summary>
        [HttpPost]
        public JsonResult LectSDSave(LectSD d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();
            // On staging isproduct is left null; otherwise it is 1.
            d.isproduct = GetConfig("isstaging") == "1" ? (int?)null : 1;

            // Only file parts with a non-empty FileName count, so an empty file input posted with
            // the form does not trigger SetFile.
            if (Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0)
            {
                // The current fgno is passed, or 0 when it is null, and the value SetFile returns
                // replaces it on the model.
                d.fgno = SetFile(Request.Files.GetMultiple("fgno").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), d.fgno.GetValueOrDefault(), "lectsd", "fgno", 1, "XX", false, true, d.cmno, d.userno);
            }

            // The statement name is built from two switches. For example, ccount 1 with lectnos
            // "5,6" gives "lect.lectsd2.savebatch", while ccount 0 with empty lectnos gives
            // "lect.lectsd.save".
            return JsonOK(Dao.Save("lect.lectsd" + (d.ccount == 1 ? "2" : "") + ".save" + (string.IsNullOrEmpty(d.lectnos) ? "" : "batch"), d));
        }

        /// <summary>
        /// Same flow as LectSDSave, but it uses the ".save2" statements and tells them through
        /// zstring0 whether files came with this request.
        /// </summary>
        [HttpPost]
        public JsonResult LectSDSaveToAdmin(LectSD model)
        {
            model.uno = SUserInfo.UserNo;
            model.uip = GetUserIP();
            model.isproduct = GetConfig("isstaging") == "1" ? (int?)null : 1;

            // 파일첨부
            var files = Request.Files.GetMultiple("fgno").Where(file => !string.IsNullOrEmpty(file.FileName)).ToList();
            // files comes from ToList and so is never null; Any() decides whether there is
            // anything to store.
            if (files != null && files.Any())
            {
                model.fgno = SetFile(
                    files: files,
                    fgno: model.fgno.GetValueOrDefault(),
                    tbl: "lectsd",
                    fld: "fgno",
                    orgType: 1,
                    "XX",
                    false,
                    true,
                    model.cmno,
                    model.userno
                );

                // "T" marks that new attachments were stored in this request; the empty string at
                // the else branch marks that none were.
                model.zstring0 = "T";
            }
            else
            {
                model.zstring0 = "";
            }

            // Name selection matches LectSDSave. For example, ccount 1 with empty lectnos gives
            // "lect.lectsd2.save2".
            return JsonOK(Dao.Save("lect.lectsd" + (model.ccount == 1 ? "2" : "") + ".save2" + (string.IsNullOrEmpty(model.lectnos) ? "" : "batch"), model));
        }

        /// <summary>
        /// 수강 첨부파일 가져와서 묶기
        /// </summary>
        /// <param name="cmno"></param>
        /// <returns></returns>
        [HttpGet]
        public JsonResult LectSDZip(VMLect vm, int cmno, int classno, int sdno)
        {
            // Loads the submitted files for sdno. When there are none, the action answers JSON 0
            // and builds no archive.
            IList<LectSD> sdFiles = Dao.Get<LectSD>("lect.lectsdfiles", sdno);

            if (sdFiles.Count() < 1)
            {
                return JsonOK(0);
            }

            // The SubjectZip folder under vm.Files is created on first use so ZipFiles has a
            // target directory.
            if (!Directory.Exists(Server.MapPath(vm.Files + "/SubjectZip")))
            {
                Directory.CreateDirectory(Server.MapPath(vm.Files + "/SubjectZip"));
            }

            // The name is fixed per cmno, classno and sdno. For example, 3, 12 and 40 give
            // "SubjectFile_3_12_40.zip".
            string zipFileName = "SubjectFile_" + cmno.ToString() + "_" + classno.ToString() + "_" + sdno.ToString() + ".zip";
            string zipFilePath = vm.Files + "/SubjectZip/" + zipFileName;

            // A leftover archive with the same name is removed so the new one does not mix with
            // old content.
            if (System.IO.File.Exists(Server.MapPath(zipFilePath)))
            {
                System.IO.File.Delete(Server.MapPath(zipFilePath));
            }

            List<Model.File> files = new List<Model.File>();

            foreach (LectSD d in sdFiles)
            {
                // Each entry is named userid_username plus the text after the last '.' of fileurl.
                // For example, "a/b/report.pdf" gives "kim01_Kim.pdf" for userid "kim01" and
                // username "Kim". The source path is vm.Subjects joined to fileurl and mapped to
                // disk.
                files.Add(new Model.File() { orgname = string.Format("{0}_{1}.{2}", d.userid, d.username, d.fileurl.Split('.').Last()), fileurl = Server.MapPath(vm.Subjects + d.fileurl) });
            }

            // sdFiles was non-empty and each row added one entry, so this count is at least 1
            // here.
            if (!files.Count.Equals(0))
            {
                if (ZipFiles(files, zipFilePath))
                {
                    // The archive is written straight into the response and the request is
                    // completed, so the client receives the file and not a JSON body.
                    Response.ClearContent();
                    Response.Clear();
                    Response.ContentType = "text/plain";
                    Response.AddHeader("Content-Disposition", "attachment; filename=" + HttpUtility.UrlEncode(zipFileName, System.Text.Encoding.UTF8) + ";");
                    Response.TransmitFile(Server.MapPath(zipFilePath));
                    Response.Flush();
                    HttpContext.ApplicationInstance.CompleteRequest();

                    // The archive is deleted after TransmitFile and Flush, so only one copy exists
                    // on disk and only during this request.
                    System.IO.File.Delete(Server.MapPath(zipFilePath));
                }
            }

            // The response was already written above, or ZipFiles failed; in either case no JSON
            // result is returned.
            return null;
        }

        /// <summary>
        /// Lists discussion rows. dcount filters by a comparison string that the statement
        /// receives.
        /// </summary>
        [HttpPost]
        public JsonResult LectDiscusses(int cmno, int sdno, int? isrebate = null, int? dcount = null)
        {
            var model = new Hashtable { { "cmno", cmno }, { "sdno", sdno }, { "isrebate", isrebate } };

            if (dcount != null)
            {
                // dcount is sent as an operator plus a number. For example, 2 becomes "=2".
                model.Add("dcount", "=" + dcount);
                if (dcount == 3)
                {
                    // 3 is replaced by the HTML-escaped form of ">2", so it selects more than two
                    // and not exactly three.
                    model["dcount"] = "&gt;2";
                }
            }

            return JsonBack(Dao.Get<LectSD>("lect.lectdiscusses", model));
        }

        [HttpPost]
        public JsonResult LectDiscuss(long lectno, int sdno)
        {
            var model = new Hashtable();

            // "sd" holds the single discussion record, and First() throws when lectno and sdno
            // match nothing. "ds" holds its board entries, so the client gets both in one object.
            model.Add("sd", Dao.Get<LectSD>("lect.lectdiscuss", new Hashtable { { "lectno", lectno }, { "sdno", sdno } }).First());
            model["ds"] = Dao.Get<LectSDBoard>("lect.lectsdboards", new Hashtable { { "lectno", lectno }, { "sdno", sdno } });

            return JsonBack(model);
        }
        #endregion

        /// <summary>
        /// Records a certificate renewal for one exam user. Both dates are required.
        /// </summary>
        [HttpPost]
        public JsonResult ExamUserChange(int exno, int userno, DateTime? certdate, DateTime? certindate, string renewreason)
        {
            // A null DateTime? gives an empty string from ToString(), so this returns code 1 with
            // the Korean prompt when either date is missing.
            if (string.IsNullOrEmpty(certdate.ToString()) || string.IsNullOrEmpty(certindate.ToString()))
            {
                return JsonBack(new JsonRtn() { code = 1, msg = "갱신날짜를 입력해주세요", obj = "", });
            }

            var model = new Hashtable {
				{ "exno", exno},
				{ "userno", userno },
				{ "certdate", certdate},
				{ "certindate", certindate },
				{ "renewreason", renewreason },
                { "uno", SUserInfo.UserNo },
                { "uip", GetUserIP() },
			};

            return JsonOK(Dao.Save("exam.examuser.renew", model));
        }

        /// <summary>
        /// Returns the renewal history of one exam user. orderby 1 is passed for the statement's
        /// sort choice.
        /// </summary>
        [HttpPost]
        public JsonResult ExamUserRenews(int exno, int userno)
        {
            var model = new Hashtable {
				{ "exno", exno},
				{ "userno", userno },
                { "orderby", 1 },
			};

            return JsonBackList(Dao.Get<ExamUserRenew>("exam.examuserrenews", model));
        }

        #region Pay
        /// <summary>
        /// Saves delivery payment data after stamping the acting user and IP.
        /// </summary>
        [HttpPost]
        public JsonResult PayDVRSave2(PayDVR d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();

            return JsonOK(Dao.Save("pay.paydvr.save", d));
        }

        /// <summary>
        /// Marks an exam fee as paid through three dependent statements. Each step runs only when
        /// the previous one produced a key.
        /// </summary>
        [HttpPost]
        public JsonResult ExamUserPayOK(int exno, int userno, int ptype, DateTime payoktime)
        {
            var m = new Pay()
            {
                exno = exno,
                userno = userno,
                ptype = ptype,
                payoktime = payoktime,
                uno = SUserInfo.UserNo,
                uip = GetUserIP(),
            };

            // The insert is expected to fill m.payno. A value of 0 or less stops the chain, and
            // the action returns 0.
            Dao.Insert("cr.examuserpayok", m);
            if (m.payno > 0)
            {
                var pi = new PayItem()
                {
                    payno = m.payno,
                    itemno = exno,
                    userno = userno,
                    uno = SUserInfo.UserNo,
                    uip = GetUserIP(),
                };

                // Adds the pay item for this exam under the new payno. pi.pino must come back
                // positive for the last step to run.
                Dao.Insert("cr.examuserpayok2", pi);

                if (pi.pino > 0)
                {
                    if (Dao.Save("cr.examuserpayok3", pi) > 0)
                    {
                        // On full success the client receives the new payno; every failing branch
                        // falls through to 0.
                        return JsonOK(pi.payno);
                    }
                }
            }

            return JsonOK(0);
        }

        /// <summary>
        /// Cancels an exam user's payment through "cr.examuserpaycancel" and returns the affected
        /// count.
        /// </summary>
        [HttpPost]
        public JsonResult ExamUserPayCancel(int exno, int userno)
        {
            var model = new Hashtable
            {
                { "exno", exno},
                { "userno", userno },
                { "uno", SUserInfo.UserNo },
                { "uip", GetUserIP() },
            };

            return JsonOK(Dao.Save("cr.examuserpaycancel", model));
        }

        #region Refund
        /// <summary>
        /// Saves a refund request after stamping the acting user and IP.
        /// </summary>
        [HttpPost]
        public JsonResult PayRfdSave(PayRfd d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();

            return JsonOK(Dao.Save("cr.payrfd.save", d));
        }

        /// <summary>
        /// Cancels a refund request. rstatus is forced to 4 whatever the client sent.
        /// </summary>
        [HttpPost]
        public JsonResult PayRfdCancel(PayRfd d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();

            d.rstatus = 4;

            return JsonOK(Dao.Save("pay.payrfdcancel.up", d));
        }




        /// <summary>
        /// Refunds or cancels selected items of one payment. It returns 0 whenever a check or the
        /// gateway fails, and otherwise the result of "cr.paycancel".
        /// </summary>
        [HttpPost]
        public JsonResult PayRefund(long payno, string sd, int isrefunddvr, bool iscancel)
        {
            // First() throws when no payment row is returned for payno.
            Pay m = Dao.Get<Pay>("cr.pay.forrfd", payno).First();
            m.uno = SUserInfo.UserNo;
            m.uip = GetUserIP();

            // iscancel is stored as 1 or 0. When it is true, the gateway cancel below is skipped
            // and only the database is updated.
            if (iscancel)
            {
                m.iscanceled = 1;
            }
            else
            {
                m.iscanceled = 0;
            }

            // Work continues only for pstatus 1, rstatus below 2 and a non-empty item list; any
            // other state returns 0.
            if (m.pstatus == 1 && m.rstatus < 2 && !string.IsNullOrEmpty(sd))
            {
                var items = new List<PayItem>();

                // sd holds items separated by ';', each with six ':' separated fields: pino,
                // refundamt, refundtime, refundinfo, refundstatus and rstatus. For example, a part
                // starting "12:5000:" refunds 5000 on pay item 12. A part with fewer than six
                // fields throws IndexOutOfRangeException.
                foreach (string s in sd.Split(';'))
                {
                    string[] ss = s.Split(':');

                    items.Add(new PayItem()
                    {
                        payno = payno,
                        pino = GetLong(ss[0]),
                        refundamt = GetInt(ss[1]),
                        refundtime = Convert.ToDateTime(ss[2]),
                        refundinfo = ss[3].Replace("phdpkpkphd", ";").Replace("jhpkpkjh", ":"),
                        refundstatus = GetInt(ss[4]),
                        rstatus = GetInt(ss[5]),
                    });
                }

                // A request value of 1 flips the stored delivery-refund flag instead of setting
                // it, so sending 1 twice restores the original state.
                if (isrefunddvr == 1)
                {
                    if (m.isrefunddvr == 1)
                    {
                        m.isrefunddvr = 0;
                    }
                    else
                    {
                        m.isrefunddvr = 1;
                    }
                }

                // The delivery amount is added only when the flag, after the flip, is 1. For
                // example, items of 3000 and 2000 with deliamt 2500 give 7500; with the flag at 0
                // they give 5000.
                m.newrefundamt = items.Sum(s => s.refundamt) + (m.isrefunddvr == 1 ? m.deliamt : 0);

                IList<PayItem> pis0 = new List<PayItem>();
                IList<PayItem> pis1 = new List<PayItem>();

                // Items with rstatus 0 are new refunds and are looked up by "cr.payitems.forcheck"
                // as a comma-joined pino list. The others are looked up by
                // "cr.payitems.forcheck2".
                if (items.Where(w => w.rstatus == 0).Count() > 0)
                {
                    pis0 = Dao.Get<PayItem>("cr.payitems.forcheck", string.Join(",", items.Where(w => w.rstatus == 0).Select(s => s.pino))).ToList();
                }

                if (items.Where(w => w.rstatus > 0).Count() > 0)
                {
                    pis1 = Dao.Get<PayItem>("cr.payitems.forcheck2", string.Join(",", items.Where(w => w.rstatus != 0).Select(s => s.pino))).ToList();
                }

                // Every submitted pino must come back from its check query. If any is missing,
                // nothing is sent to the gateway or saved, and 0 is returned.
                if (pis0.Count() == items.Where(w => w.rstatus == 0).Count() && pis1.Count() == items.Where(w => w.rstatus > 0).Count())
                {
                    // PG 결제건 취소
                    if (m.ispg == 1 && m.ptype != 3 && m.ptype != 6 && !iscancel && items.Where(w => w.rstatus == 0 && w.refundamt > 0).Count() > 0)
                    {
                        // The gateway is called only for PG payments whose ptype is neither 3 nor
                        // 6, when not cancelling, and when at least one new item has a positive
                        // amount.
                        try
                        {
                            // 결제 정보
                            string CST_PLATFORM = GetConfig("CST_PLATFORM");
                            string CST_MID = GetConfig("CST_MID");
                            // A "test" platform prefixes the merchant id with "t". For example,
                            // CST_MID "shop" becomes "tshop".
                            string LGD_MID = ("test".Equals(CST_PLATFORM.Trim()) ? "t" : "") + CST_MID;

                            XPayClientNet.XPayClient xpay = new XPayClientNet.XPayClient();

                            // Init(configPath,환경변수)시 configPath는 lgdacom.conf 가 있는 디렉토리(절대경로) 입력, 환경변수는 lgdacom.conf의 CST_PLATFORM을 입력
                            xpay.Init(GetConfig("lgdacomConfigPath"), CST_PLATFORM); // lgdacom.conf, mall.pem 파일이 위치한 절대경로 

                            // Init_TX(LGD_MID) - LGD_MID 에 mall.pem 파일의 파일명 입력
                            xpay.Init_TX(LGD_MID);

                            // A partial cancel is requested for newrefundamt, which already
                            // includes the delivery amount when it is being refunded.
                            xpay.Set("LGD_TXNAME", "PartialCancel");
                            xpay.Set("LGD_TID", m.pgkey);

                            /* 요청금액은 승인금액을 넘을 수 없습니다.      */
                            /* 전체 취소 요청 시에는 LGD_CANCELAMOUNT를               */
                            /* 생략하시면 승인금액 모두 취소 됩니다.      */
                            xpay.Set("LGD_CANCELAMOUNT", m.newrefundamt.ToString());
                            // The buyer IP sent to the gateway is Request.UserHostAddress, not the
                            // GetUserIP value stamped on the model.
                            xpay.Set("LGD_ENCODING", "utf-8");
                            xpay.Set("LGD_BUYERIP", Request.UserHostAddress);

                            /*
                             * 1. 결제 취소 요청 결과처리
                             *
                             * 취소결과 리턴 파라미터는 연동메뉴얼을 참고하시기 바랍니다.
                             *
                             */
                            if (xpay.TX())
                            {
                                //1)결제취소결과 화면처리(성공,실패 결과 처리를 하시기 바랍니다.)
                                if ("0000".Equals(xpay.m_szResCode) || "AV11".Equals(xpay.m_szResCode))
                                {
                                    // DB작업 하시면 됩니다.
                                }
                                else
                                {
                                    // A result code other than "0000" or "AV11" is recorded
                                    // through SetError, and the action stops before any database
                                    // change. A false TX() or an exception also returns 0.
                                    SetError("취소요청이 실패하였습니다. " + xpay.m_szResCode);
                                    return JsonOK(0);
                                }
                            }
                            else
                            {
                                return JsonOK(0);
                            }
                        }
                        catch (Exception e)
                        {
                            SetError(e.Message);
                            return JsonOK(0);
                        }
                    }

                    // From here the gateway step has passed or was not needed, and the parsed
                    // items are attached to the payment for the save.
                    m.PIs = items;

                    // New items whose refundstatus is 1 are split by the ptype of their checked
                    // row. Type 3 goes to pinosexamuser and the others to pinoslect. The count
                    // check above means First() finds each pino.
                    foreach (var item in items.Where(w => w.rstatus == 0 && w.refundstatus == 1))
                    {
                        if (pis0.First(w => w.pino == item.pino).ptype == 3)
                        {
                            // Lists are built with a leading comma. For example, pinos 7 then 9
                            // give ",7" and then ",7,9", and the Substring(1) calls below turn
                            // this into "7,9".
                            m.pinosexamuser = m.pinosexamuser == null ? "," + item.pino : m.pinosexamuser + "," + item.pino;
                        }
                        else
                        {
                            m.pinoslect = m.pinoslect == null ? "," + item.pino : m.pinoslect + "," + item.pino;
                        }
                    }

                    // Items already in refund status are routed the same way into the second pair
                    // of lists, using the forcheck2 rows, whatever their refundstatus.
                    foreach (var item in items.Where(w => w.rstatus != 0))
                    {
                        if (pis1.First(w => w.pino == item.pino).ptype == 3)
                        {
                            m.pinosexamuser2 = m.pinosexamuser2 == null ? "," + item.pino : m.pinosexamuser2 + "," + item.pino;
                        }
                        else
                        {
                            m.pinoslect2 = m.pinoslect2 == null ? "," + item.pino : m.pinoslect2 + "," + item.pino;
                        }
                    }

                    // Lists that received no item stay null, so only filled lists lose their
                    // leading comma.
                    if (m.pinosexamuser != null)
                    {
                        m.pinosexamuser = m.pinosexamuser.Substring(1);
                    }

                    if (m.pinoslect != null)
                    {
                        m.pinoslect = m.pinoslect.Substring(1);
                    }

                    if (m.pinosexamuser2 != null)
                    {
                        m.pinosexamuser2 = m.pinosexamuser2.Substring(1);
                    }

                    if (m.pinoslect2 != null)
                    {
                        m.pinoslect2 = m.pinoslect2.Substring(1);
                    }

                    return JsonOK(Dao.Save("cr.paycancel", m));
                }
            }

            return JsonOK(0);
        }

        /// <summary>
        /// Saves refund details for one pay item after stamping the acting user and IP.
        /// </summary>
        [HttpPost]
        public JsonResult PayRefundInfoSave(PayItem d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();

            return JsonOK(Dao.Save("cr.payrefundinfo.up", d));
        }
        #endregion

        #region Tax
        [HttpPost]
        public JsonResult PayTaxSave(PayTax d)
        {
            d.uno = SUserInfo.UserNo;
            d.uip = GetUserIP();

            // Unless this record is a cancellation, another non-cancelled tax record for the same
            // payno and cno, other than this taxno, blocks the save and returns code -1.
            if (d.iscancel != 1 && Dao.Get<PayTax>("cr.paytaxes", new Hashtable() { { "payno", d.payno }, { "cno", d.cno }, { "iscancel", 0 }, { "nottaxno", d.taxno } }).Count() > 0)
            {
                return JsonBack(new JsonRtn() { code = -1 });
            }

            return JsonOK(Dao.Save("cr.paytax.save", d));
        }

        /// <summary>
        /// Saves a tax record and then registers it as a temporary invoice with Popbill, keeping
        /// the management key and state code in step with the service.
        /// </summary>
        [HttpPost]
        public JsonResult PayTaxTempSave(PayTax payTax)
        {
            payTax.uno = SUserInfo.UserNo;
            payTax.uip = GetUserIP();

            // Same duplicate rule as PayTaxSave, applied only when taxdate is set.
            if (payTax.iscancel != 1 && payTax.taxdate.HasValue && Dao.Get<PayTax>("cr.paytaxes", new Hashtable() { { "payno", payTax.payno }, { "cno", payTax.cno }, { "iscancel", 0 }, { "nottaxno", payTax.taxno } }).Count() > 0)
            {
                return JsonBack(new JsonRtn() { code = -1 });
            }

            // 문서번호 중복여부 확인 
            if (string.IsNullOrEmpty(payTax.mgtkey))
            {
                // An empty management key is generated from taxno and taxdate, or from today's
                // date when taxdate is null. The record is saved with this key before the Popbill
                // call.
                payTax.mgtkey = PopbillService.MakeMgtKey(Dao, payTax.taxno, payTax.taxdate ?? DateTime.Today);
            }

            // If the local save affects no row, Popbill is not called and the action returns 0.
            if (Dao.Save("cr.paytax.save", payTax) > 0)
            {
                // The invoice lines sent to Popbill are the pay items linked to this taxno.
                IList<PayItem> pis = Dao.Get<PayItem>("cr.paytaxitem2", new Hashtable() { { "taxno", payTax.taxno } });

                Result<global::Popbill.Response> tempSave = PopbillService.TempSave(Dao, payTax, pis);
                if (tempSave.IsSuccess)
                {
                    // After a successful temp save, the state code is read back from Popbill and
                    // the record is saved a second time to store it.
                    payTax.statecode = PopbillService.GetTaxinvoiceInfo(payTax).Data.stateCode;
                    Dao.Save("cr.paytax.save", payTax);

                    return JsonOK(tempSave.Code);
                }
                else
                {
                    // On failure, the key is cleared and saved only when Popbill confirms it is
                    // not in use. The next call then generates a fresh key at the empty-key
                    // branch, while a key already in use is kept.
                    Result<bool> checkMgtKeyInUse = PopbillService.CheckMgtKeyInUse(payTax.mgtkey);
                    if (checkMgtKeyInUse.IsSuccess)
                    {
                        if (!checkMgtKeyInUse.IsUse)
                        {
                            payTax.mgtkey = string.Empty;
                            Dao.Save("cr.paytax.save", payTax);
                        }
                    }
                    // The Popbill message and the full result are returned as an error, whether or
                    // not the key was cleared.
                    return JsonError(JSONCode.Error, tempSave.Message, tempSave);
                }
            }

            return JsonOK(0);
        }
        #endregion
        #endregion
    }
}
