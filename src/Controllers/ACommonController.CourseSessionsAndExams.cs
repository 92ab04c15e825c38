/*
 * Handles admin JSON endpoints for package courses, course sessions and their schedules,
 * evaluations, exams, questions, materials, surveys and course menus. Many actions read a savedata
 * string of records separated by ';', with fields separated by ':' and parsed by GetInt. The
 * parsed records go into lists on the model, which a single Dao statement saves. ExamSaveValid,
 * SDSaveValid, RSSaveValid and RSCSaveValid act as gates: an empty string allows a full update or
 * delete, and anything else leads to a restricted "lock" update or to no change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using GARVEDOR.Frame;
using GARVEDOR.Model;
using GARVEDOR.Base.Auth;

namespace GARVEDOR.Base.Controllers
{
    public partial class ACommonController : BaseController
    {
        [HttpPost]
        public JsonResult CMPCSave(VMCM vm) {
            // Session start and end are both set to the save time.
            vm.CM.sstime = vm.CM.setime = DateTime.Now;
            vm.CM.uno = SUserInfo.UserNo;
            vm.CM.uip = GetUserIP();
            if (vm.CM.cmno < 1) {
                Dao.Insert("cm.cmpcin", vm.CM);
                if (vm.CM.cmno < 1) return JsonOK(0);
            }
            else {
                if (Dao.Save("cm.cmpcup", vm.CM) < 1) return JsonOK(0);
                // When cm.check.cmpcpay is positive, only records whose flag is not "1" are kept,
                // for update. inquery stays empty and becomes null, so no new rows are inserted.
                if (Dao.Get<int>("cm.check.cmpcpay", vm.CM.cmno).First() > 0) {
                    vm.CM.cmnos = ""; vm.CM.inquery = ""; vm.CM.upquery = "";
                    vm.CM.Ds = new List<CM>();
                    // Each record reads flag:cmno:dseq:orginfee:orgoutfee:drate:infee:outfee.
                    // cmnos collects every cmno, so records for 5 and 6 give "5,6" once the
                    // leading comma is removed.
                    foreach (var item in vm.savedata.Split(';')) {
                        var arr = item.Split(':');
                        vm.CM.cmnos += "," + GetInt(arr[1]);
                        if (arr[0] != "1")
                            vm.CM.Ds.Add(new CM { cmno = GetInt(arr[1]), dseq = GetInt(arr[2]), orginfee = GetInt(arr[3]), orgoutfee = GetInt(arr[4]), drate = GetInt(arr[5]), infee = GetInt(arr[6]), outfee = GetInt(arr[7]) });
                    }
                    vm.CM.cmnos = vm.CM.cmnos.Substring(1);
                    vm.CM.inquery = vm.CM.inquery == "" ? null : vm.CM.inquery.Substring(1);
                    vm.CM.upquery = vm.CM.Ds.Count() > 0 ? "1" : null;
                
                    Dao.Save("cm.cmpccm.save", vm.CM);
                    return JsonOK(vm.CM.cmno);
                }
            }
            vm.CM.cmnos = ""; vm.CM.inquery = ""; vm.CM.upquery = "";
            vm.CM.Ds = new List<CM>();
            // The IP goes into a quoted literal, so backslashes are doubled and single quotes are
            // written as two quotes.
            var safeUip = (vm.CM.uip ?? "").Replace("\\", "\\\\").Replace("'", "''");
            foreach (var item in vm.savedata.Split(';')) {
                var arr = item.Split(':');
                vm.CM.cmnos += "," + GetInt(arr[1]);
                // A flag of "1" marks a new row. It is appended as a value tuple holding the
                // package cmno, the seven numeric fields, the save time and uno twice, and the
                // quoted IP.
                if (arr[0] == "1") vm.CM.inquery += string.Format(",({0},{1},{2},{3},{4},{5},{6},{7},now(),{8},now(),{8},'{9}')", vm.CM.cmno, GetInt(arr[1]), GetInt(arr[2]), GetInt(arr[3]), GetInt(arr[4]), GetInt(arr[5]), GetInt(arr[6]), GetInt(arr[7]), vm.CM.uno, safeUip);
                else vm.CM.Ds.Add(new CM { cmno = GetInt(arr[1]), dseq = GetInt(arr[2]), orginfee = GetInt(arr[3]), orgoutfee = GetInt(arr[4]), drate = GetInt(arr[5]), infee = GetInt(arr[6]), outfee = GetInt(arr[7]) });
            }
            vm.CM.cmnos = vm.CM.cmnos.Substring(1);
            vm.CM.inquery = vm.CM.inquery == "" ? null : vm.CM.inquery.Substring(1);
            // upquery "1" tells cm.cmpccm.save that Ds holds rows to update.
            vm.CM.upquery = vm.CM.Ds.Count() > 0 ? "1" : null;
            Dao.Save("cm.cmpccm.save", vm.CM);
            return JsonOK(vm.CM.cmno);
        }
        
        [HttpPost]
        public JsonResult CMDel(int cmno) {
            // cm.check.cmpcpay blocks the delete with code 1 whenever it returns a positive count.
            if (Dao.Get<int>("cm.check.cmpcpay", cmno).First() > 0)
                return JsonBack(new JsonRtn { code = 1 });
            return JsonOK(Dao.Save("cm.del", new Hashtable { { "cmno", cmno }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }
        
        [HttpPost]
        public JsonResult CMInningDel(int im, long cmino)
        {
            // im == 1 selects the "2" variant of the statement, for example cm.cminning.del2. The
            // same pattern is used in the two actions below.
            return JsonOK(Dao.Save("cm.cminning.del" + (im == 1 ? "2" : ""), cmino));
        }
        
        [HttpPost]
        public JsonResult CMInningByScdDel(int im, long cmino) {
            return JsonOK(Dao.Save("cm.cminning.del3" + (im == 1 ? "2" : ""), cmino));
        }
        
        [HttpPost]
        public JsonResult CMInningScdDel(int im, long cmisno) {
            return JsonOK(Dao.Save("cm.cminningscd.del" + (im == 1 ? "2" : ""), cmisno));
        }

        [HttpPost]
        public JsonResult CMSeqSave(int cmno, int isseq) {
            return JsonOK(Dao.Save("cm.cmseqsave", new Hashtable { { "cmno", cmno }, { "isseq", isseq }, { "uno", SUserInfo.UserNo }, { "uip", GetUserIP() } }));
        }

        [HttpPost]
        public JsonResult CMInningGet(long cmino) {
            return JsonBack(Dao.Get<CMInning>("cm.cminnings", new Hashtable { { "cmino", cmino } }).First());
        }
        
        [HttpPost]
        public JsonResult CMInningScdGet(long cmino, long cmisno) {
            var ret = Dao.Get<CMinningscd>("cm.cminningscds", new Hashtable { { "cmino", cmino }, { "cmisno", cmisno } }).First();
            // The start and end are also sent as "yyyy-MM-dd HH:mm" strings, and CMInningScdSave
            // parses these strings back.
            ret.estart2 = ret.estart.ToString("yyyy-MM-dd HH:mm");
            ret.eend2 = ret.eend.ToString("yyyy-MM-dd HH:mm");
            return JsonBack(ret);
        } 

        [HttpPost]
        public JsonResult CMInningSave(CMInning cmi) {
            cmi.uno = SUserInfo.UserNo;
            cmi.uip = GetUserIP();
            // week is always saved as 1.
            cmi.week = 1;
            int ret = 0;
            if (Request.Files.GetMultiple("filetf").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0) {
                cmi.fgnotf = SetFile(Request.Files.GetMultiple("filetf").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), cmi.fgnotf.GetValueOrDefault(), "cminning", "fgnotf", 1);
            }
            // A new session reports 1 when Insert filled cmino. An existing one reports the update
            // row count.
            if (cmi.cmino < 1) {
                Dao.Insert("cm.cminnings.in", cmi);
                ret = cmi.cmino > 0 ? 1 : 0;
            } else {
                ret = Dao.Save("cm.cminnings." + (cmi.cmino > 0 ? "up" : "in"), cmi);
            }
            // A session marked isscd == 1 with scdtype 1 has its schedule rows and evaluation rows
            // cleared after saving.
            if (cmi.cmino > 0 && cmi.isscd == 1 
                && cmi.scdtype == 1) {
                Dao.Save("cm.cminningscd.clear", cmi);
                Dao.Save("cm.cmev.clear", cmi);
            }
            if (cmi.istaste == 1)
                Dao.Save("cm.cminnings.istasteclear", cmi);
            return JsonOK(ret, true);
        }

        [HttpPost]
        public JsonResult CMInningScdSave(CMinningscd cmis) {
            // The string forms win over the bound DateTime values whenever they are present.
            if (!string.IsNullOrEmpty(cmis.estart2)) cmis.estart = Convert.ToDateTime(cmis.estart2);
            if (!string.IsNullOrEmpty(cmis.eend2)) cmis.eend = Convert.ToDateTime(cmis.eend2);
            cmis.uno = SUserInfo.UserNo;
            cmis.uip = GetUserIP();
            int ret = 0;
            if (cmis.cmisno < 1) {
                Dao.Insert("cm.cminningscd.in", cmis);
                ret = cmis.cmisno > 0 ? 1 : 0;
            } else {
                // Updates also run cm.cminningscd.up.lect after the main update.
                ret = Dao.Save("cm.cminningscd." + (cmis.cmisno > 0 ? "up" : "in"), cmis);
                Dao.Save("cm.cminningscd.up.lect", cmis);
            }
            return JsonOK(ret, true);
        }

        [HttpPost]
        public JsonResult ContentFind(int? cmno, string ctname, int pno) {
            // Only active contents are listed, 10 rows per page.
            return JsonBackList(Dao.Get<CT>("cm.contents", new Hashtable { { "cmno", cmno }, { "ctname", ctname }, { "pagenum", pno }, { "pagerowsize", 10 }, { "isuse", 1 } }));
        }
        
        [HttpPost]
        public JsonResult CMEVSave(CMEV cmev) {
            cmev.uno = SUserInfo.UserNo;
            cmev.uip = GetUserIP();
            return JsonOK(Dao.Save("cm.cmevsave", cmev));
        }
        
        [HttpPost]
        public JsonResult CMEXSave(VMCM vm)
        {
            vm.CMEX.uip = GetUserIP();
            vm.CMEX.uno = SUserInfo.UserNo;
            // extype 1 allows one exam per course. When another exists, the reply is code 1 with
            // obj -1.
            if (vm.CMEX.extype == 1
                && Dao.Get<int>("cm.cmex.extype1count", new Hashtable { { "cmno", vm.CMEX.cmno }, { "exno", vm.CMEX.exno } }).First() > 0)
            {
                return JsonBack(new JsonRtn { code = 1, obj = -1 });
            }
            else if (vm.CMEX.exno > 0 && ExamSaveValid(vm.CMEX.exno) != "") {
                return JsonOK(Dao.Save("cm.cmex.savetop", vm.CMEX));
            }
            else {
                vm.CMEX.cmexqs = new List<CMEXQ>();
                vm.CMEX.cmexlayers = new List<CMEXLayer>();
                // For eqtype 1, each record is qdiff:cc1:cc2:cc3:cc4:cc5:qcount:rpoint. The
                // records add qcount*rpoint to tpoint and qcount to qcount, on top of the bound
                // values. For example, 5 questions at 4 points add 20.
                if (vm.CMEX.eqtype == 1 && !string.IsNullOrEmpty(vm.savedata))
                {
                    foreach (var item in vm.savedata.Split(';'))
                    {
                        var arr = item.Split(':');
                        vm.CMEX.cmexlayers.Add(new CMEXLayer{
                        	exno=vm.CMEX.exno, qdiff =GetInt(arr[0]), cc1=GetInt(arr[1]), cc2=GetInt(arr[2]),
                        	cc3=GetInt(arr[3]), cc4=GetInt(arr[4]), cc5=GetInt(arr[5]), qcount=GetInt(arr[6]),
                        	rpoint=GetInt(arr[7]) 
                        });
                        vm.CMEX.tpoint += (GetInt(arr[6])*GetInt(arr[7]));
                        vm.CMEX.qcount += GetInt(arr[6]);
                    }
                }
            if (!string.IsNullOrEmpty(vm.savedata2))
            {
                // Each record is eqno:qseq:qno:rpoint. For eqtype 0, tpoint sums every rpoint and
                // qcount becomes the number of records.
                foreach (var item in vm.savedata2.Split(';'))
                {
                        var arr = item.Split(':');
                        vm.CMEX.cmexqs.Add(new CMEXQ{ eqno=GetInt(arr[0]), qseq=GetInt(arr[1]), qno=GetInt(arr[2]), rpoint = GetInt(arr[3]) });
                        if (vm.CMEX.eqtype == 0) {
                            vm.CMEX.tpoint += GetInt(arr[3]);
                        }
                    }
                    if (vm.CMEX.eqtype == 0) {
                        vm.CMEX.qcount = vm.CMEX.cmexqs.Count();
                    }
                }
                // Start and end are rebuilt from separate date, hour and minute fields as "date
                // HH:mm".
                vm.CMEX.testsdate = vm.stringval18 + " " + vm.stringval19 + ":" + vm.stringval20;
                vm.CMEX.testedate = vm.stringval21 + " " + vm.stringval22 + ":" + vm.stringval23;
                return JsonOK(this.Dao.SaveExam(vm.CMEX));
                
            }
        }

        public JsonResult ESTDel(int extype, int no)
        {
            // Deletion happens only when the matching check returns an empty string. Exams are
            // types 1 and 2, materials 11 and 21, and surveys 31 and 32. Every other case returns
            // 0.
            if (extype == 1 || extype == 2)
            {
                if (ExamSaveValid(no) == "")
                    return JsonOK(Dao.Save("cm.cmex.del", no));
            }
            else if (extype == 11 || extype == 21)
            {
                if (SDSaveValid(no) == "")
                    return JsonOK(Dao.Save("cm.cmsd.del", no));
            }
            else if (extype == 31 || extype == 32)
            {
                if (RSSaveValid(no) == "")
                    return JsonOK(Dao.Save("cm.cmrs.del", no));
            }
            return JsonOK(0);
        }

        [HttpPost]
        public JsonResult QuestionDel(string qnos)
        {
            return JsonOK(Dao.Save("cm.question.del", new Hashtable { { "qnos", ToNoList(qnos) } }), true);
        }

        private string ToNoList(string nos)
        {
            // Each comma-separated part is passed through GetInt and joined again, so only GetInt
            // results reach the statement. Null or empty input is returned as it is.
            if (string.IsNullOrEmpty(nos)) return nos;
            return string.Join(",", nos.Split(',').Select(s => GetInt(s.Trim())));
        }

        [HttpPost]
        public JsonResult QuestionChangeUYN(string qnos, int flag)
        {
            // flag 8 activates the questions, and any other flag deactivates them.
            return JsonOK(Dao.Save("cm.question.isusechange", new Hashtable { { "qnos", ToNoList(qnos) }, { "isuse", flag == 8 ? 1 : 0 } }), true);
        }

        [HttpPost, ValidateInput(false)]
        public JsonResult QuestionSave(VMCM vm)
        {
            vm.Question.uip  = GetUserIP();
            vm.Question.uno = SUserInfo.UserNo;
            vm.Question.QIs = new List<QuestionItem>();
            // atype 2 saves no items. Otherwise savedata lists item keys, and each item's form
            // fields are named with that key as a suffix.
            if (vm.Question.atype != 2)
            {
                foreach (var item in vm.savedata.Split(','))
                {
                    // atype 0 keeps every item, uses qitext and the chkqi checkbox, and accepts
                    // file uploads. Other types keep only items with qitext2 and mark every kept
                    // item as right.
                    if (vm.Question.atype == 0 || !string.IsNullOrEmpty(Request["qitext2" + item]))
                    {
                        var questionItem = new QuestionItem {
                            qino = GetInt(Request["qino" + item]), fgno = GetLong(Request["qifile" + item]) >= 1 ? GetLong(Request["qifile" + item]) : default(long?), 
                            isright = vm.Question.atype == 1 ? 1 : GetInt(Request["chkqi" + item]),
                            qitext = vm.Question.atype == 0 ? Request["qitext" + item] : Request["qitext2" + item]
                        };
                        if (vm.Question.atype == 0) {
                            if (Request.Files.GetMultiple("file" + item).Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0) {
                                questionItem.fgno = SetFile(Request.Files.GetMultiple("file" + item).Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), questionItem.fgno.GetValueOrDefault(), "questionitem", "fgno", 1);
                            }
                        }
                        // rightcount adds up isright over the kept items.
                        vm.Question.rightcount += questionItem.isright;
                        vm.Question.QIs.Add(questionItem);
                    }
                }
            }
            return JsonOK(this.Dao.SaveQuestion(vm.Question, 1));
        }

        [HttpPost]
        public JsonResult CMSDSave(VMCM vm)
        {
            vm.CMSD.uno = SUserInfo.UserNo;
            vm.CMSD.uip = GetUserIP();
            if (Request.Files.GetMultiple("file").Where(w => !string.IsNullOrEmpty(w.FileName)).Count() > 0) {
                vm.CMSD.fgno = SetFile(Request.Files.GetMultiple("file").Where(w => !string.IsNullOrEmpty(w.FileName)).ToList(), vm.CMSD.fgno.GetValueOrDefault(), "cmsd", "fgno", 1);
            }
            // A new material returns the sdno filled in by Insert. An existing one gets a full
            // update when SDSaveValid is empty, and the uplock statement otherwise.
            if (vm.CMSD.sdno < 1)
            {
                Dao.Insert("cm.cmsd.in", vm.CMSD);
                return JsonOK(vm.CMSD.sdno);
            }
            if (SDSaveValid(vm.CMSD.sdno) == "")
                return JsonOK(Dao.Save("cm.cmsd.up", vm.CMSD));
            return JsonOK(Dao.Save("cm.cmsd.uplock", vm.CMSD));
        }

        [HttpPost]
        public JsonResult CMRSSave(VMCM vm)
        {
            vm.CMRS.uno = SUserInfo.UserNo;
            vm.CMRS.uip = GetUserIP();
            // Type 1 surveys keep cmino and zero rscondition. All other types zero cmino.
            if (vm.CMRS.rstype == 1) vm.CMRS.rscondition = 0;
            else vm.CMRS.cmino = 0;
            if (vm.CMRS.rsno < 1)
            {
                // For types other than 1, a positive cm.cmrs.check stops a new survey with 0, so a
                // course gets at most one survey of each such type.
                if (Dao.Get<int>("cm.cmrs.check", new Hashtable { { "cmno", vm.CMRS.cmno }, { "rsno", vm.CMRS.rsno }, { "rstype", vm.CMRS.rstype } }).First() > 0 && vm.CMRS.rstype != 1) return JsonOK(0);
                Dao.Insert("cm.cmrs.in", vm.CMRS);
                return JsonOK(vm.CMRS.rsno);
            }
            if (RSSaveValid(vm.CMRS.rsno) == "")
                return JsonOK(Dao.Save("cm.cmrs.up", vm.CMRS));
            return JsonOK(Dao.Save("cm.cmrs.uplock", vm.CMRS));
        }

        [HttpPost]
        public JsonResult CMMenuSave(VMCM vm)
        {
            vm.CMMenu.uno = SUserInfo.UserNo;
            vm.CMMenu.uip = GetUserIP();
            // An empty menu list is stored as null.
            vm.CMMenu.bmnos = vm.CMMenu.bmnos == "" ? null : vm.CMMenu.bmnos;
            return JsonOK(Dao.Save("cm.cmmenu.up", vm.CMMenu));
        }

        [HttpPost]
        public JsonResult RSCSave(VMCM vm)
        {
            vm.RSC.uno = SUserInfo.UserNo;
            vm.RSC.uip = GetUserIP();
            vm.RSC.Ds = new List<RSCQ>();
            if (!string.IsNullOrEmpty(vm.savedata2))
            {
                // Each record is rscqno:dseq:qno.
                foreach (var item in vm.savedata2.Split(';'))
                {
                    var arr = item.Split(':');
                    vm.RSC.Ds.Add(new RSCQ { rscqno = GetInt(arr[0]), dseq = GetInt(arr[1]), qno = GetInt(arr[2]) });
                }
            }
            // A new set inserts its questions only after Insert has filled rscno. A failed insert
            // falls through to Json(0).
            if (vm.RSC.rscno < 1)
            {
                Dao.Insert("cm.rsc.in", vm.RSC);
                if (vm.RSC.rscno > 0)
                {
                    Dao.Save("cm.rscq.in", vm.RSC);
                    return JsonOK(vm.RSC.rscno);
                }
            }
            else
            {
                // On edit, questions are split into new (rscqno < 1) and existing rows, each with
                // its own comma list of qno values.
                vm.RSC.Dsin = vm.RSC.Ds.Where(w => w.rscqno < 1).ToList();
                vm.RSC.Dsup = vm.RSC.Ds.Where(w => w.rscqno > 0).ToList();
                vm.RSC.QNosin = string.Join<int>(",", vm.RSC.Dsin.Select(s => s.qno));
                vm.RSC.QNosup = string.Join<int>(",", vm.RSC.Dsup.Select(s => s.qno));
                if ("".Equals(RSCSaveValid(vm.RSC.rscno)))
                    return JsonOK(Dao.Save("cm.rsc.up", vm.RSC));
                return JsonOK(Dao.Save("cm.rsc.uplock", vm.RSC));
            }
            return Json(0);
        }
    }
}
