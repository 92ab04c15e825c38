// Models and view-models that the controllers bind, fill from statements and send back as JSON.
using System;
using System.Collections.Generic;
using System.Data;
using GARVEDOR.Model.ENUM;

namespace GARVEDOR.Model
{
    /// <summary>
    /// Every member is a plain auto-property with no validation, so the record stores whatever a
    /// controller binds or a statement returns. An int that is never set stays 0, and a string that
    /// is never set stays null.
    /// </summary>
    public class ActLog
    {
        /// <summary>
        /// logdata is the only free-text member here. Because the three ints beside it default to 0
        /// when absent from the input, a 0 cannot be told apart from a value that was never sent.
        /// </summary>
        public string logdata { get; set; }
        public int logtarget { get; set; }
        public int logtype { get; set; }
        /// <summary>
        /// uip and uno recur on most models in this file, as a string and an int here. A few
        /// classes (CMInning, CT, PageLog, PayTax) declare uno as long, so code that copies it
        /// between models must convert it explicitly.
        /// </summary>
        public string uip { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// Holds a flat company record of strings, ints and nullable longs. Nothing here checks the
    /// length or character set of brno, eino, post or mphone; they keep exactly what the caller
    /// supplied.
    /// </summary>
    public class Assign
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public int ascode { get; set; }
        public string asname { get; set; }
        public int asno { get; set; }
        public string bkind { get; set; }
        public string brno { get; set; }
        public string btype { get; set; }
        public string ceoname { get; set; }
        public string eino { get; set; }
        /// <summary>
        /// fgnobank, fgnobno and sitelogo are long?, so an absent value stays null instead of
        /// becoming 0 when the record is bound or serialized.
        /// </summary>
        public long? fgnobank { get; set; }
        public long? fgnobno { get; set; }
        public string grno { get; set; }
        /// <summary>
        /// issite is an int, not a bool, so the model accepts any integer; only the code that
        /// compares it gives meaning to particular values.
        /// </summary>
        public int issite { get; set; }
        public string mname { get; set; }
        public string mphone { get; set; }
        public string post { get; set; }
        /// <summary>
        /// saveflag is a string carried for whatever saves the record; this class neither sets nor
        /// checks it, and CG carries a member of the same name.
        /// </summary>
        public string saveflag { get; set; }
        public long? sitelogo { get; set; }
        public string subdomain { get; set; }
        public string taxemail { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// fee is an int, so it cannot exceed 2,147,483,647; asno and cmno use the same names and types
    /// as Assign.asno and CM.cmno.
    /// </summary>
    public class AssignFee
    {
        public int asno { get; set; }
        public int cmno { get; set; }
        public int fee { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// jtype and mtype are plain ints with no enum behind them, so the set of allowed values is
    /// decided only by the code that reads them.
    /// </summary>
    public class AssignMan
    {
        public int asmno { get; set; }
        public int asno { get; set; }
        public int jtype { get; set; }
        public string mname { get; set; }
        public int mtype { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// usertypeorg and usertypenew hold two user-type values side by side; nothing here requires
    /// them to differ or to fall in any range.
    /// </summary>
    public class AuthLog
    {
        public int logtype { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
        public int usertypenew { get; set; }
        public int usertypeorg { get; set; }
    }
    /// <summary>
    /// fgno and fgno2 are non-nullable longs here, unlike the long? members on Board and Book, so
    /// an unset one reads 0 and never null.
    /// </summary>
    public class Banner
    {
        public int bno { get; set; }
        public string btitle { get; set; }
        public string burl { get; set; }
        public long fgno { get; set; }
        public long fgno2 { get; set; }
        public int isopen { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// A text/value pair of strings; Select.ComCodes is a list of these, so this is the item shape
    /// that a Select list is built from.
    /// </summary>
    public class BaseModel
    {
        public string text { get; set; }
        public string value { get; set; }
    }
    /// <summary>
    /// opno and pbno are int?, so a post can be bound with neither set. bmno has the same name and
    /// type as BoardMaster.bmno.
    /// </summary>
    public class Board
    {
        public string bcontents { get; set; }
        public int bmno { get; set; }
        public int bno { get; set; }
        public string btitle { get; set; }
        public long? fgno { get; set; }
        public long? fgnothumb { get; set; }
        public int? opno { get; set; }
        public int? pbno { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// isdel is an int, so the model itself accepts values other than 0 and 1.
    /// </summary>
    public class BoardCMT
    {
        public string bccontents { get; set; }
        public int bcno { get; set; }
        public int bno { get; set; }
        public int isdel { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// BMOs has no initializer, so it is null until assigned and any loop over it must check for
    /// null first. Each item carries its own bmno, and nothing here keeps that equal to the
    /// parent's bmno.
    /// </summary>
    public class BoardMaster
    {
        /// <summary>
        /// asno is int? here while Assign.asno is int, so a board master can be bound with no asno
        /// at all.
        /// </summary>
        public int? asno { get; set; }
        public string bmcode { get; set; }
        public string bmname { get; set; }
        public int bmno { get; set; }
        public List<BoardMasterOpening> BMOs { get; set; }
        public int bmposition { get; set; }
        /// <summary>
        /// inquery and upquery are plain strings stored with the record; how they are built or used
        /// is left entirely to the code that sets them.
        /// </summary>
        public string inquery { get; set; }
        public int isdefault { get; set; }
        public int isuse { get; set; }
        public int isuseopening { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string upquery { get; set; }
    }
    /// <summary>
    /// dsort is a plain int. A List&lt;BoardMasterOpening&gt; keeps items in the order they were
    /// added, and nothing in this class sorts by dsort.
    /// </summary>
    public class BoardMasterOpening
    {
        public int bmno { get; set; }
        public int dsort { get; set; }
        public int isuse { get; set; }
        public string opname { get; set; }
        public int opno { get; set; }
    }
    /// <summary>
    /// bkno is a long, while most other numbers in this file are int.
    /// </summary>
    public class Book
    {
        public string bkname { get; set; }
        public long bkno { get; set; }
        public long? fgno { get; set; }
        public long? fgnothumb { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// pcgno is a non-nullable int, so when it is absent from the input it reads 0, never null.
    /// </summary>
    public class CG
    {
        public string cgcode { get; set; }
        public string cgname { get; set; }
        public int cgno { get; set; }
        public int isdel { get; set; }
        public int isuse { get; set; }
        public int pcgno { get; set; }
        public string saveflag { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// The widest model in the file. It mixes single values with strings whose names end in s
    /// (bknos, cmnos, ncsnos, usernos, typeedus and the like). Each of those strings sits beside
    /// its singular counterpart, and no code here converts one into the other.
    /// </summary>
    public class CM
    {
        public string applicableCM { get; set; }
        public string bknos { get; set; }
        public int cgno { get; set; }
        public int cmno { get; set; }
        public string cmnos { get; set; }
        public string cmnosnext { get; set; }
        public string cmnospre { get; set; }
        public string cname { get; set; }
        public int cshape { get; set; }
        public int drate { get; set; }
        /// <summary>
        /// Ds holds CM items of the same type, so one CM can carry child rows, and the nesting has
        /// no depth limit. It starts null. If an instance were ever placed inside its own Ds, a
        /// serializer without reference handling would fail on the cycle.
        /// </summary>
        public List<CM> Ds { get; set; }
        public int dseq { get; set; }
        public int fee { get; set; }
        public long? fgnocm { get; set; }
        /// <summary>
        /// getime, gstime, rstime, setime and sstime are DateTime?, so null means unset. retime,
        /// however, is a non-nullable DateTime and reads DateTime.MinValue when never set.
        /// </summary>
        public DateTime? getime { get; set; }
        /// <summary>
        /// getimeymd, retimeymd and setimeymd are separate strings, not computed from the DateTime
        /// members, so changing a time does not update its text form.
        /// </summary>
        public string getimeymd { get; set; }
        public DateTime? gstime { get; set; }
        /// <summary>
        /// infee, outfee, orginfee and orgoutfee are four independent ints; nothing here derives
        /// one pair from the other or checks how they relate to fee.
        /// </summary>
        public int infee { get; set; }
        public string inquery { get; set; }
        public int isjoin { get; set; }
        public int ismaster { get; set; }
        public int ispre { get; set; }
        public int isrefund { get; set; }
        public int isuse { get; set; }
        public int lectcnt { get; set; }
        public string ncsnos { get; set; }
        public int orginfee { get; set; }
        public int orgoutfee { get; set; }
        public int outfee { get; set; }
        public string pcgcode { get; set; }
        public string pcname { get; set; }
        public int pcno { get; set; }
        public int quota { get; set; }
        public DateTime retime { get; set; }
        public string retimeymd { get; set; }
        public DateTime? rstime { get; set; }
        public DateTime? setime { get; set; }
        public string setimeymd { get; set; }
        public DateTime? sstime { get; set; }
        /// <summary>
        /// tmno is int?, sharing its name with the non-nullable Term.tmno, so a CM can exist with
        /// no term number.
        /// </summary>
        public int? tmno { get; set; }
        public string typeedu { get; set; }
        public string typeedus { get; set; }
        public string typegrade { get; set; }
        public string typegrades { get; set; }
        public string typejob { get; set; }
        public string typejobs { get; set; }
        public string typeman { get; set; }
        public string typemans { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string upquery { get; set; }
        public string usernos { get; set; }
    }
    /// <summary>
    /// Five plain ints with no check that they sum to any total or stay within a bound; any such
    /// rule lives in the code that fills or reads them.
    /// </summary>
    public class CMEV
    {
        public int cmno { get; set; }
        public int passpoint { get; set; }
        public int rattend { get; set; }
        public int rexam { get; set; }
        public int rprogress { get; set; }
        public int rsd { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// cmexlayers and cmexqs have no initializers and are null until assigned. The qcount here and
    /// the qcount on each CMEXLayer are separate ints, and nothing keeps them consistent with each
    /// other or with the list lengths.
    /// </summary>
    public class CMEX
    {
        public List<CMEXLayer> cmexlayers { get; set; }
        public List<CMEXQ> cmexqs { get; set; }
        public int cmno { get; set; }
        public int eqtype { get; set; }
        public int exno { get; set; }
        public int extype { get; set; }
        public int qcount { get; set; }
        /// <summary>
        /// testsdate and testedate are strings rather than DateTime, so their format is whatever
        /// the caller sends and no parsing happens here.
        /// </summary>
        public string testedate { get; set; }
        public string testsdate { get; set; }
        public int tpoint { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// cc1 to cc5 are non-nullable ints here, while CT declares the same names as int?, so copying
    /// from a CT needs a default for any null.
    /// </summary>
    public class CMEXLayer
    {
        public int cc1 { get; set; }
        public int cc2 { get; set; }
        public int cc3 { get; set; }
        public int cc4 { get; set; }
        public int cc5 { get; set; }
        public int exno { get; set; }
        public int qcount { get; set; }
        public int qdiff { get; set; }
        public int rpoint { get; set; }
    }
    /// <summary>
    /// qseq is a plain int; an item's position in CMEX.cmexqs and its qseq are not tied together.
    /// </summary>
    public class CMEXQ
    {
        public int eqno { get; set; }
        public int qno { get; set; }
        public int qseq { get; set; }
        public int rpoint { get; set; }
    }
    /// <summary>
    /// uno is a long here, unlike the int uno on most models, and userno stays an int.
    /// </summary>
    public class CMInning
    {
        public int atime { get; set; }
        public long cmino { get; set; }
        public int cmno { get; set; }
        public int ctno { get; set; }
        /// <summary>
        /// Ds holds nested items of the same type and is null until set.
        /// </summary>
        public List<CMInning> Ds { get; set; }
        public long? fgno { get; set; }
        public long? fgnooff { get; set; }
        public long? fgnotf { get; set; }
        public string icontent { get; set; }
        /// <summary>
        /// idate is a non-nullable DateTime, so an unset one reads DateTime.MinValue. The strings
        /// ist and iet and the ints mstime, metime and sttime are stored separately and are not
        /// derived from idate.
        /// </summary>
        public DateTime idate { get; set; }
        public int iday { get; set; }
        public string iet { get; set; }
        public int iseq { get; set; }
        public int isonline { get; set; }
        public int isscd { get; set; }
        public string ist { get; set; }
        public int istaste { get; set; }
        /// <summary>
        /// istatus is int?, so null is distinct from 0, whereas LectInning.istatus is a plain int.
        /// </summary>
        public int? istatus { get; set; }
        public string ititle { get; set; }
        public long lectno { get; set; }
        public string lectnos { get; set; }
        public int metime { get; set; }
        public int mstime { get; set; }
        public int scdtype { get; set; }
        public int sttime { get; set; }
        public string uip { get; set; }
        public long uno { get; set; }
        public int userno { get; set; }
        public int week { get; set; }
        public string zstring0 { get; set; }
    }
    /// <summary>
    /// estart/estart2 and eend/eend2 are independent DateTime and string pairs. isEnd and
    /// remainPeople are plain stored values, not computed from the dates.
    /// </summary>
    public class CMinningscd
    {
        public long cmino { get; set; }
        public long cmisno { get; set; }
        public DateTime eend { get; set; }
        public string eend2 { get; set; }
        public DateTime estart { get; set; }
        public string estart2 { get; set; }
        public int intv1 { get; set; }
        public bool isEnd { get; set; }
        public int remainPeople { get; set; }
        public string scdInfoSummary { get; set; }
        public string studyplacename { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// bmnos is one string rather than a list, so any splitting into separate numbers happens
    /// outside this class. The menu members are ints, not bools.
    /// </summary>
    public class CMMenu
    {
        public string bmnos { get; set; }
        public int cmno { get; set; }
        public int menuexam { get; set; }
        public int menugrade { get; set; }
        public int menuplan { get; set; }
        public int menuresearch { get; set; }
        public int menustudy { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// CMPRs holds items of the same type and is null until set; each entry carries its own cmno,
    /// userno and pfee.
    /// </summary>
    public class CMPR
    {
        public int cmno { get; set; }
        public List<CMPR> CMPRs { get; set; }
        public int pfee { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// cmino is a long while cmno is an int, the same pairing used on CMInning and LectInning.
    /// </summary>
    public class CMRS
    {
        public long cmino { get; set; }
        public int cmno { get; set; }
        public int rscno { get; set; }
        public int rscondition { get; set; }
        public int rsno { get; set; }
        public int rstype { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// fgno is long?, so a null is kept apart from 0; tpoint and sdtype are plain ints.
    /// </summary>
    public class CMSD
    {
        public int cmno { get; set; }
        public long? fgno { get; set; }
        public string sdcontent { get; set; }
        public int sdno { get; set; }
        public string sdtitle { get; set; }
        public int sdtype { get; set; }
        public int tpoint { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// A list of these is not ordered by corder unless the caller sorts it. InputRadio.ComCodes
    /// takes items of this type.
    /// </summary>
    public class ComCode
    {
        public int ccode { get; set; }
        public string cgroup { get; set; }
        public string cname { get; set; }
        public int corder { get; set; }
        public int isuse { get; set; }
        public string refcode { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// Each int selector (studyplace, typeedu, typegrade, typejob, typeman) has its own ...Name
    /// string. They are filled independently, so setting a number does not change its name.
    /// </summary>
    public class Completion
    {
        public string birthday { get; set; }
        /// <summary>
        /// sdate and edate are both DateTime?, so either may be null independently of the other.
        /// </summary>
        public DateTime? edate { get; set; }
        public string mobile { get; set; }
        public DateTime? sdate { get; set; }
        public int studyplace { get; set; }
        public string studyplaceName { get; set; }
        public int typeedu { get; set; }
        public string typeeduName { get; set; }
        public int typegrade { get; set; }
        public string typegradeName { get; set; }
        public int typejob { get; set; }
        public string typejobName { get; set; }
        public int typeman { get; set; }
        public string typemanName { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
        public string userpno { get; set; }
        // The enrolment the record belongs to (Completion, CompletionUpdate).
        public long lectno { get; set; }
    }
    /// <summary>
    /// bno and userno are plain ints, and contents is the only free-text member.
    /// </summary>
    public class Councel
    {
        public int bno { get; set; }
        public string contents { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// cc1 to cc5 are int? and sit beside the strings ccname1 to ccname5. ismenu/ismenu2 and
    /// isuse/isuse2 each pair an int with a string, and no code here links the two halves of any
    /// pair.
    /// </summary>
    public class CT
    {
        public int? cc1 { get; set; }
        public int? cc2 { get; set; }
        public int? cc3 { get; set; }
        public int? cc4 { get; set; }
        public int? cc5 { get; set; }
        public string ccname1 { get; set; }
        public string ccname2 { get; set; }
        public string ccname3 { get; set; }
        public string ccname4 { get; set; }
        public string ccname5 { get; set; }
        public string ccode { get; set; }
        public int cmno { get; set; }
        /// <summary>
        /// cmno2 is a string next to the int cmno; they are not converted into each other here.
        /// </summary>
        public string cmno2 { get; set; }
        public string cpname { get; set; }
        public string ctindex { get; set; }
        public string ctname { get; set; }
        public int ctno { get; set; }
        public int ctype { get; set; }
        /// <summary>
        /// Ds holds CTPage items, not CT items, and each page repeats the cpname, pseq, srcm and
        /// srcp members that CT also declares.
        /// </summary>
        public List<CTPage> Ds { get; set; }
        public int ismenu { get; set; }
        public string ismenu2 { get; set; }
        public int isuse { get; set; }
        public string isuse2 { get; set; }
        public int pseq { get; set; }
        public int? qdiff { get; set; }
        public string qdiffname { get; set; }
        public string srcm { get; set; }
        public string srcp { get; set; }
        public string tfurl { get; set; }
        public string uip { get; set; }
        public long uno { get; set; }
    }
    /// <summary>
    /// Has the same four members as CT, with the same names and types, so a page can be copied from
    /// or to a CT member by member.
    /// </summary>
    public class CTPage
    {
        public string cpname { get; set; }
        public int pseq { get; set; }
        public string srcm { get; set; }
        public string srcp { get; set; }
    }
    /// <summary>
    /// A general row of numbered slots (intval to intval12, intval30 and strval to strval6) plus
    /// fileurl and time. The slot names carry no meaning of their own, so each statement that fills
    /// a Data decides what every slot holds.
    /// </summary>
    public class Data
    {
        public int dtype { get; set; }
        public string fileurl { get; set; }
        public int intval { get; set; }
        public int intval10 { get; set; }
        public int intval11 { get; set; }
        public int intval12 { get; set; }
        public int intval2 { get; set; }
        public int intval3 { get; set; }
        /// <summary>
        /// intval30 stands apart from the run intval to intval12; there are no members numbered 13
        /// to 29.
        /// </summary>
        public int intval30 { get; set; }
        public int intval4 { get; set; }
        public int intval5 { get; set; }
        public int intval6 { get; set; }
        public int intval7 { get; set; }
        public int intval8 { get; set; }
        public int intval9 { get; set; }
        public string strval { get; set; }
        public string strval2 { get; set; }
        public string strval3 { get; set; }
        public string strval4 { get; set; }
        public string strval5 { get; set; }
        public string strval6 { get; set; }
        /// <summary>
        /// time is a non-nullable DateTime and reads DateTime.MinValue when never set.
        /// </summary>
        public DateTime time { get; set; }
    }
    /// <summary>
    /// Name and Value are both strings, so no date parsing or range check happens in this class;
    /// DateTimeBox below adds only an Id.
    /// </summary>
    public class DateBox
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
    public class DateTimeBox
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// ssdate and sedate are DateTime, and each has a separate ...string member that is not
    /// computed from it.
    /// </summary>
    public class Document
    {
        public string cg { get; set; }
        public string cgname { get; set; }
        public string kind { get; set; }
        public DateTime sedate { get; set; }
        public string sedatestring { get; set; }
        public DateTime ssdate { get; set; }
        public string ssdatestring { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string userpno { get; set; }
        // The document row (DocumnetsPast, DocumnetsPastUpdate).
        public long no { get; set; }
    }
    /// <summary>
    /// Ds holds items of the same type and is null until set. rcvcount and readcount are ints
    /// stored beside the strings rcvs and reademails, and nothing here keeps the counts equal to
    /// the number of entries in those strings.
    /// </summary>
    public class EmailSend
    {
        public string bans { get; set; }
        public int? cmno { get; set; }
        public List<EmailSend> Ds { get; set; }
        public string ehtml { get; set; }
        public string etitle { get; set; }
        public long? fgno { get; set; }
        public int rcvcount { get; set; }
        public string rcvs { get; set; }
        public int readcount { get; set; }
        public string reademails { get; set; }
        public string semail { get; set; }
        public string sendeds { get; set; }
        public long sendno { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// Every time member is a non-nullable DateTime, so unset ones read DateTime.MinValue; only
    /// fgno is nullable.
    /// </summary>
    public class Exam
    {
        public DateTime certdate { get; set; }
        public DateTime certindate { get; set; }
        public DateTime eetime { get; set; }
        public DateTime estime { get; set; }
        public string exname { get; set; }
        public int exno { get; set; }
        public long? fgno { get; set; }
        public DateTime retime { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// avrg is a float while epoint1 to epoint3 are float?, so a missing score stays null but an
    /// unset average reads 0. epoint21 to epoint23 are separate strings.
    /// </summary>
    public class ExamUser
    {
        public float avrg { get; set; }
        public DateTime certdate { get; set; }
        public DateTime certindate { get; set; }
        /// <summary>
        /// Ds holds items of the same type and is null until set.
        /// </summary>
        public List<ExamUser> Ds { get; set; }
        public float? epoint1 { get; set; }
        public float? epoint2 { get; set; }
        public string epoint21 { get; set; }
        public string epoint22 { get; set; }
        public string epoint23 { get; set; }
        public float? epoint3 { get; set; }
        public int exno { get; set; }
        /// <summary>
        /// ispass has a string companion ispass2, in the same way that userid/userid2 and
        /// username/username2 come in pairs; each half is set independently.
        /// </summary>
        public int ispass { get; set; }
        public string ispass2 { get; set; }
        public int pstatus { get; set; }
        public int rno { get; set; }
        public int status { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string userid { get; set; }
        public string userid2 { get; set; }
        public string username { get; set; }
        public string username2 { get; set; }
        public int userno { get; set; }
        public string value { get; set; }
    }
    /// <summary>
    /// renewno is a long, and cdt, certdate and certindate are non-nullable DateTime values that
    /// read DateTime.MinValue when never set.
    /// </summary>
    public class ExamUserRenew
    {
        public DateTime cdt { get; set; }
        public DateTime certdate { get; set; }
        public DateTime certindate { get; set; }
        public int exno { get; set; }
        public long renewno { get; set; }
        public string renewreason { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// Sixteen string cells, col1 to col16. Every value arrives as text, and any conversion to a
    /// number or date happens in the caller.
    /// </summary>
    public class ExcelUpload
    {
        public string col1 { get; set; }
        public string col10 { get; set; }
        public string col11 { get; set; }
        public string col12 { get; set; }
        public string col13 { get; set; }
        public string col14 { get; set; }
        public string col15 { get; set; }
        public string col16 { get; set; }
        public string col2 { get; set; }
        public string col3 { get; set; }
        public string col4 { get; set; }
        public string col5 { get; set; }
        public string col6 { get; set; }
        public string col7 { get; set; }
        public string col8 { get; set; }
        public string col9 { get; set; }
    }
    /// <summary>
    /// Files holds items of the same type and is null until set. filesize is an int, capped at
    /// 2,147,483,647. Inside GARVEDOR.Model the name File resolves to this class ahead of a File
    /// brought in by a using directive, so code elsewhere that imports both namespaces must qualify
    /// one of them.
    /// </summary>
    public class File
    {
        public long cno { get; set; }
        public string columnname { get; set; }
        public string extension { get; set; }
        public long fgno { get; set; }
        public long fileno { get; set; }
        public List<File> Files { get; set; }
        public int filesize { get; set; }
        public string fileurl { get; set; }
        public string fullurl { get; set; }
        public string fullurl2 { get; set; }
        public string orgname { get; set; }
        public string tablename { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// Special is a nullable value type from the imported ENUM namespace, so null means none was
    /// chosen. ComCodes is an IList&lt;ComCode&gt;, so any list or array of ComCode can be assigned
    /// to it.
    /// </summary>
    public class InputRadio
    {
        public string ChangeId { get; set; }
        public IList<ComCode> ComCodes { get; set; }
        public string ListData { get; set; }
        public string Name { get; set; }
        public string OnChange { get; set; }
        public string Selected { get; set; }
        public Special? Special { get; set; }
    }
    /// <summary>
    /// code is a long and obj is typed object, so a serializer writes whatever runtime type is
    /// stored in obj, and a null obj is written as null.
    /// </summary>
    public class JsonRtn
    {
        public long code { get; set; }
        public string msg { get; set; }
        public object obj { get; set; }
    }
    /// <summary>
    /// payamt, payamtcard and payamtcash are ints, each with a ...2 string companion. Nothing here
    /// checks that card plus cash equals payamt or derives the strings from the numbers.
    /// </summary>
    public class Lect
    {
        public long cmino { get; set; }
        public int cmno { get; set; }
        public string cmno2 { get; set; }
        public string cname { get; set; }
        public DateTime edate { get; set; }
        public string email { get; set; }
        public string exname { get; set; }
        public int exno { get; set; }
        public int isacceptemail { get; set; }
        public int iscomplete { get; set; }
        public int ispass { get; set; }
        public long lectno { get; set; }
        public string lectnos { get; set; }
        /// <summary>
        /// pagetotalcount is a plain int on each row, as on LectEX, LectSD and NCS; nothing here
        /// ties it to the number of rows actually returned.
        /// </summary>
        public int pagetotalcount { get; set; }
        public int payamt { get; set; }
        public string payamt2 { get; set; }
        public int payamtcard { get; set; }
        public string payamtcard2 { get; set; }
        public int payamtcash { get; set; }
        public string payamtcash2 { get; set; }
        public string pcname { get; set; }
        /// <summary>
        /// pcno is int?, matching PayItem.pcno, while pcno2 is a separate string.
        /// </summary>
        public int? pcno { get; set; }
        public string pcno2 { get; set; }
        public int ptype { get; set; }
        public string ptypename { get; set; }
        public int rno { get; set; }
        public DateTime? stime { get; set; }
        public int tpoint { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
        public int userno { get; set; }
        public string userpno { get; set; }
        public string value { get; set; }
    }
    /// <summary>
    /// CGCODE and the TYPE... members are declared in upper case beside the lower-case cmno.
    /// Wherever name matching is case-sensitive, they will not match the lower-case typeedu-style
    /// members on CM.
    /// </summary>
    public class LectEnroll
    {
        public string CGCODE { get; set; }
        public int cmno { get; set; }
        public int TYPEEDU { get; set; }
        public int TYPEGRADE { get; set; }
        public int TYPEJOB { get; set; }
        public int TYPEMAN { get; set; }
    }
    /// <summary>
    /// cdt is DateTime? here but non-nullable on ExamUserRenew and LectSDBoard, so copying between
    /// them needs a rule for null.
    /// </summary>
    public class LectEX
    {
        public DateTime? cdt { get; set; }
        public long cmino { get; set; }
        public int cmno { get; set; }
        public string cname { get; set; }
        public int estate { get; set; }
        public string exname { get; set; }
        public int exno { get; set; }
        public int iscomplete { get; set; }
        public long lectno { get; set; }
        public int pagetotalcount { get; set; }
        public int rno { get; set; }
        public int tpoint { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// iscorrect is int?, so null stays distinct from 0; cpoint and rpoint are independent ints.
    /// </summary>
    public class LectEXQ
    {
        public string atext { get; set; }
        public int cpoint { get; set; }
        public int eqno { get; set; }
        public int? iscorrect { get; set; }
        public int qno { get; set; }
        public int qseq { get; set; }
        public int rpoint { get; set; }
    }
    /// <summary>
    /// precmino and preistatus repeat the types of cmino and istatus as a second pair, and nothing
    /// here keeps the two pairs related.
    /// </summary>
    public class LectInning
    {
        public long cmino { get; set; }
        public int iseq { get; set; }
        public int isseq { get; set; }
        public int istatus { get; set; }
        public long precmino { get; set; }
        public int preistatus { get; set; }
        // The learner row of a session list (CMInningGetForOff).
        public long lectno { get; set; }
        public string username { get; set; }
        /// <summary>
        /// attin and attout are strings, so no time parsing or ordering check happens here.
        /// </summary>
        public string attin { get; set; }
        public string attout { get; set; }
    }
    /// <summary>
    /// logno and lectno are longs; webkitinfo is free text stored as given.
    /// </summary>
    public class LectInningPage
    {
        public long cmino { get; set; }
        public int cpno { get; set; }
        public int ispc { get; set; }
        public long lectno { get; set; }
        public long logno { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
        public string webkitinfo { get; set; }
    }
    /// <summary>
    /// spoint is an int while spoint2 is int?. ccount and dcount are plain ints, and fgno and
    /// fgnoadmin are long?.
    /// </summary>
    public class LectSD
    {
        public int ccount { get; set; }
        public int cmno { get; set; }
        public string cname { get; set; }
        public int dcount { get; set; }
        public long? fgno { get; set; }
        public long? fgnoadmin { get; set; }
        public string fileurl { get; set; }
        public int? isproduct { get; set; }
        public long lectno { get; set; }
        public string lectnos { get; set; }
        public int pagetotalcount { get; set; }
        public int rno { get; set; }
        public string scomment { get; set; }
        public string scomment2 { get; set; }
        public int sdno { get; set; }
        public int sdstate { get; set; }
        public int spoint { get; set; }
        public int? spoint2 { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
        public int userno { get; set; }
        public string zstring0 { get; set; }
    }
    /// <summary>
    /// sbno and lectno are longs, sdno is an int, and cdt is non-nullable.
    /// </summary>
    public class LectSDBoard
    {
        public string bcontent { get; set; }
        public DateTime cdt { get; set; }
        public long lectno { get; set; }
        public long sbno { get; set; }
        public int sdno { get; set; }
        public string username { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// usernos is a single string while Users is a List&lt;MemoUser&gt; that is null until
    /// assigned; the two are set independently.
    /// </summary>
    public class Memo
    {
        public string mcontents { get; set; }
        public long mno { get; set; }
        public string mtitle { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string usernos { get; set; }
        public List<MemoUser> Users { get; set; }
    }
    /// <summary>
    /// isok is an int, and msgid is a string stored alongside it.
    /// </summary>
    public class MemoUser
    {
        public int isok { get; set; }
        public string mcontents { get; set; }
        public string message { get; set; }
        public string mobile { get; set; }
        public string msgid { get; set; }
        public string smstype { get; set; }
        public string title { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// pmenuno is a non-nullable int, so an unset one reads 0. menulevel is stored separately and
    /// is not derived from the pmenuno chain.
    /// </summary>
    public class Menu
    {
        public int ishid { get; set; }
        public int menulevel { get; set; }
        public string menuname { get; set; }
        public int menuno { get; set; }
        public string menurout { get; set; }
        public string menuurl { get; set; }
        public int pmenuno { get; set; }
        public int usertype { get; set; }
    }
    /// <summary>
    /// pno, ptitle and pcontents are plain values with no checks.
    /// </summary>
    public class MenuPage
    {
        public string pcontents { get; set; }
        public int pno { get; set; }
        public string ptitle { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// ntno, nmno, nbno, ndno and nuno share their second letter with the letters that ndepthname
    /// returns for depths 0 to 4.
    /// </summary>
    public class NCS
    {
        public string acode { get; set; }
        public string dacode { get; set; }
        public string dname { get; set; }
        public string inquery { get; set; }
        public int nbno { get; set; }
        public string ncscode { get; set; }
        public string ncsname { get; set; }
        public int ncsno { get; set; }
        /// <summary>
        /// ndepth feeds ndepthname, which takes Substring(ndepth, 1) of "tmbdu" only for values 0
        /// to 4; ndepth 2 gives "b", while -1 or 5 gives an empty string instead of an
        /// ArgumentOutOfRangeException. ndepthname has no setter, so it is never bound from input,
        /// though serializers that write read-only properties include it.
        /// </summary>
        public int ndepth { get; set; }
        /// <summary>The depth's letter in the statement ids and keys: t, m, b, d, u for ndepth 0..4.</summary>
        public string ndepthname { get { return ndepth >= 0 && ndepth < 5 ? "tmbdu".Substring(ndepth, 1) : ""; } }
        public int ndno { get; set; }
        public int nmno { get; set; }
        public int? notno { get; set; }
        public int ntno { get; set; }
        public int ntype { get; set; }
        public int nuno { get; set; }
        public int pagetotalcount { get; set; }
        public int pno { get; set; }
        public int rno { get; set; }
        public string ucode { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string value { get; set; }
    }
    /// <summary>
    /// Every member is a string except no (long) and reasonNo (int), so rsltCd is compared as text.
    /// </summary>
    public class OkCert3Result
    {
        public string birthday { get; set; }
        public string ci { get; set; }
        public string di { get; set; }
        public string gubn { get; set; }
        public string mobile { get; set; }
        public long no { get; set; }
        public int reasonNo { get; set; }
        public string rsltCd { get; set; }
        public string sn { get; set; }
        public string username { get; set; }
        public string vssn { get; set; }
    }
    /// <summary>
    /// cdt is a string here rather than a DateTime; menuno is int? and uno is a long.
    /// </summary>
    public class PageLog
    {
        public string cdt { get; set; }
        public string loginfo { get; set; }
        public int logsite { get; set; }
        public int? menuno { get; set; }
        public string uip { get; set; }
        public long uno { get; set; }
    }
    /// <summary>
    /// PIs is null until set. payoktime is a non-nullable DateTime that reads DateTime.MinValue
    /// when unset. pinoslect, pinoslect2, pinosexamuser and pinosexamuser2 are independent strings.
    /// </summary>
    public class Pay
    {
        public long cmisno { get; set; }
        public int cmno { get; set; }
        public string cmnos { get; set; }
        public int deliamt { get; set; }
        public int exno { get; set; }
        public int iscanceled { get; set; }
        public int iscashrct { get; set; }
        public int isinmoney { get; set; }
        public int ispg { get; set; }
        public int isrefunddvr { get; set; }
        /// <summary>
        /// orgamt, payamt, newrefundamt and deliamt are ints, and nothing here checks how they
        /// relate to each other.
        /// </summary>
        public int newrefundamt { get; set; }
        public int orgamt { get; set; }
        public int payamt { get; set; }
        public long payno { get; set; }
        public DateTime payoktime { get; set; }
        public string pgkey { get; set; }
        public string pinosexamuser { get; set; }
        public string pinosexamuser2 { get; set; }
        public string pinoslect { get; set; }
        public string pinoslect2 { get; set; }
        public List<PayItem> PIs { get; set; }
        public long pplno { get; set; }
        public int pstatus { get; set; }
        public int ptype { get; set; }
        public int refunding { get; set; }
        public int rstatus { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string username { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// dvrcount is an int and payno a long, matching Pay.payno by name and type.
    /// </summary>
    public class PayDVR
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string bkname { get; set; }
        public string dvrcode { get; set; }
        public int dvrcount { get; set; }
        public string mobile { get; set; }
        public long payno { get; set; }
        public string post { get; set; }
        public string rname { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string username { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// refundtime is non-nullable and reads DateTime.MinValue until set. status, pstatus, rstatus
    /// and refundstatus are four separate ints that nothing here keeps in step.
    /// </summary>
    public class PayItem
    {
        public long cmisno { get; set; }
        public int isjoin { get; set; }
        public int ispc { get; set; }
        public int isrebate { get; set; }
        public int itemno { get; set; }
        public int orgamt { get; set; }
        public int payamt { get; set; }
        public int payamtcard { get; set; }
        public int payamtcash { get; set; }
        public long payno { get; set; }
        public int? pcno { get; set; }
        public int pcnt { get; set; }
        public long pino { get; set; }
        public int pstatus { get; set; }
        public int ptype { get; set; }
        public string rbank { get; set; }
        public string rbankaccnum { get; set; }
        public int refundamt { get; set; }
        public string refundinfo { get; set; }
        public int refundstatus { get; set; }
        public DateTime refundtime { get; set; }
        public int rstatus { get; set; }
        public int status { get; set; }
        public string tbankuser { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public int userno { get; set; }
    }
    /// <summary>
    /// rfdamt is an int, and payno is a long, matching Pay.payno.
    /// </summary>
    public class PayRfd
    {
        public long payno { get; set; }
        public string rbank { get; set; }
        public string rbankaccnum { get; set; }
        public int rfdamt { get; set; }
        public string rfdreason { get; set; }
        public int rstatus { get; set; }
        public string tbankuser { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// taxdate is DateTime?. taxno is an int while cno, payno and uno are longs.
    /// </summary>
    public class PayTax
    {
        public long cno { get; set; }
        public int iscancel { get; set; }
        public string mgtkey { get; set; }
        public long payno { get; set; }
        public int statecode { get; set; }
        public DateTime? taxdate { get; set; }
        public int taxno { get; set; }
        public string uip { get; set; }
        public long uno { get; set; }
    }
    /// <summary>
    /// leftpx, toppx, pwidth, pheight and zindex are unbounded ints, so negative or zero values are
    /// accepted here.
    /// </summary>
    public class Popup
    {
        public int isopen { get; set; }
        public int leftpx { get; set; }
        public string pcontents { get; set; }
        public int pheight { get; set; }
        public int pno { get; set; }
        public string ptitle { get; set; }
        public string purl { get; set; }
        public int pwidth { get; set; }
        public int toppx { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public int zindex { get; set; }
    }
    /// <summary>
    /// isrebate is int? here but a plain int on PayItem, and asno is int? as on BoardMaster.
    /// </summary>
    public class PPLog
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public string asname { get; set; }
        public int? asno { get; set; }
        public string bkind { get; set; }
        public string brno { get; set; }
        public string btype { get; set; }
        public string ceoname { get; set; }
        public string cgcode { get; set; }
        public int cgno { get; set; }
        public long cmisno { get; set; }
        public int cmno { get; set; }
        public int cshape { get; set; }
        public string eino { get; set; }
        public string email { get; set; }
        public long? fgnobno { get; set; }
        public int isassignuser { get; set; }
        public int isready { get; set; }
        public int? isrebate { get; set; }
        public string mname { get; set; }
        public string mobile { get; set; }
        public string mphone { get; set; }
        public string post { get; set; }
        public long pplno { get; set; }
        public string rbankacc { get; set; }
        public string rbankname { get; set; }
        public string rbankowner { get; set; }
        public int slevel { get; set; }
        public string taxemail { get; set; }
        public string uaddress1 { get; set; }
        public string uaddress2 { get; set; }
        public string uduty { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public string upost { get; set; }
        public int userno { get; set; }
        public string userpno { get; set; }
    }
    /// <summary>
    /// The fixed members qitext1 to qitext10 sit beside the QIs list, and nothing here copies
    /// values between them. rightcount is not computed from QIs, and isrights is a string.
    /// </summary>
    public class Question
    {
        public int atype { get; set; }
        public int cc1 { get; set; }
        public int cc2 { get; set; }
        public int cc3 { get; set; }
        public int cc4 { get; set; }
        public int cc5 { get; set; }
        public string ccname1 { get; set; }
        public string ccname2 { get; set; }
        public string ccname3 { get; set; }
        public string ccname4 { get; set; }
        public string ccname5 { get; set; }
        public int? cmno { get; set; }
        public string cmno2 { get; set; }
        public int isignorecase { get; set; }
        public int ispassspace { get; set; }
        public string isrights { get; set; }
        public int qdiff { get; set; }
        public string qdiffname { get; set; }
        public List<QuestionItem> QIs { get; set; }
        public string qitext1 { get; set; }
        public string qitext10 { get; set; }
        public string qitext2 { get; set; }
        public string qitext3 { get; set; }
        public string qitext4 { get; set; }
        public string qitext5 { get; set; }
        public string qitext6 { get; set; }
        public string qitext7 { get; set; }
        public string qitext8 { get; set; }
        public string qitext9 { get; set; }
        public int qno { get; set; }
        public string qtext { get; set; }
        public string qtextstring { get; set; }
        public int rightcount { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// isright is an int on each item, and fgno is long?.
    /// </summary>
    public class QuestionItem
    {
        public string atext { get; set; }
        public int atype { get; set; }
        public int eqno { get; set; }
        public long? fgno { get; set; }
        public int isignorecase { get; set; }
        public int ispassspace { get; set; }
        public int isright { get; set; }
        public int qino { get; set; }
        public string qitext { get; set; }
        public int qno { get; set; }
    }
    /// <summary>
    /// Ds, Dsin and Dsup are three RSCQ lists, each null until set. QNosin and QNosup are strings
    /// stored beside them, not derived from the lists.
    /// </summary>
    public class RSC
    {
        public List<RSCQ> Ds { get; set; }
        public List<RSCQ> Dsin { get; set; }
        public List<RSCQ> Dsup { get; set; }
        public string QNosin { get; set; }
        public string QNosup { get; set; }
        public string rscname { get; set; }
        public int rscno { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// dseq, qno and rscqno are plain ints; the list order and dseq are not tied together.
    /// </summary>
    public class RSCQ
    {
        public int dseq { get; set; }
        public int qno { get; set; }
        public int rscqno { get; set; }
    }
    /// <summary>
    /// Ds holds items of the same type and is null until set. isemail, issms, istalk and isuse are
    /// ints, not bools.
    /// </summary>
    public class SCDLect
    {
        public int dday { get; set; }
        public List<SCDLect> Ds { get; set; }
        public int dtime { get; set; }
        public int isemail { get; set; }
        public int issms { get; set; }
        public int istalk { get; set; }
        public int isuse { get; set; }
        public int scdno { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// ComCodes is an IList&lt;BaseModel&gt; here but an IList&lt;ComCode&gt; on InputRadio, so one
    /// list object cannot serve both without conversion.
    /// </summary>
    public class Select
    {
        public IList<BaseModel> ComCodes { get; set; }
        public string CssClass { get; set; }
        public string DefaultText { get; set; }
        public string DefaultValue { get; set; }
        public string ListData { get; set; }
        public string Name { get; set; }
        public string OnChange { get; set; }
        public string Selected { get; set; }
        public Special? Special { get; set; }
        public string Style { get; set; }
    }
    /// <summary>
    /// DF and Selected are strings, and Special is nullable as on the other input models.
    /// </summary>
    public class SelectDic
    {
        public string CssClass { get; set; }
        public string DF { get; set; }
        public string Name { get; set; }
        public string OnChange { get; set; }
        public string Selected { get; set; }
        public Special? Special { get; set; }
    }
    /// <summary>
    /// IsAdmin and IsSiteAdmin have no setters and are recomputed on every read from UserType and
    /// ASNo, so changing either of those fields changes both flags at once.
    /// </summary>
    public class SessionUser
    {
        /// <summary>
        /// ASNo is read by IsSiteAdmin. UserType 5 with ASNo 2 gives true, the same UserType with
        /// ASNo 0 or 1 gives false, and UserType 91 gives false whatever ASNo holds, because
        /// IsAdmin is true.
        /// </summary>
        public int ASNo { get; set; }
        /// <summary>A system administrator (above the professor type).</summary>
        public bool IsAdmin { get { return UserType > 90; } }
        /// <summary>A company site's administrator.</summary>
        public bool IsSiteAdmin { get { return UserType > 1 && !IsAdmin && ASNo > 1; } }
        public int LoginKey { get; set; }
        public string UserInfo { get; set; }
        public string UserName { get; set; }
        public int UserNo { get; set; }
        /// <summary>
        /// UserType drives both flags: 91 and above makes IsAdmin true; 2 through 90 makes
        /// IsSiteAdmin true when ASNo is above 1; 0 and 1 leave both false.
        /// </summary>
        public int UserType { get; set; }
    }
    /// <summary>
    /// ConversationId is a string[] rather than a string, so it can carry several values and is
    /// null until set.
    /// </summary>
    public class SmartRequest
    {
        public string AuthToken { get; set; }
        public string[] ConversationId { get; set; }
        public string MessageId { get; set; }
        public string RequestTime { get; set; }
        public string SendComRegno { get; set; }
        public string ServiceCode { get; set; }
        public string Signal { get; set; }
    }
    /// <summary>
    /// ResultDataSet is a System.Data.DataSet, the only member in this file that needs the
    /// System.Data import.
    /// </summary>
    public class SmartResult
    {
        public string ResultCode { get; set; }
        public DataSet ResultDataSet { get; set; }
        public string ResultMessage { get; set; }
    }
    /// <summary>
    /// userno and lectno are longs here, though userno is an int on most models.
    /// </summary>
    public class SmsAuth
    {
        public int authno { get; set; }
        public string lakey { get; set; }
        public long lectno { get; set; }
        public long userno { get; set; }
    }
    /// <summary>
    /// data is a nested TalkRtnData that is null when not set. code is a string here, unlike
    /// JsonRtn where code is a long.
    /// </summary>
    public class TalkRtn
    {
        public string code { get; set; }
        public TalkRtnData data { get; set; }
        public string message { get; set; }
    }
    public class TalkRtnData
    {
        public string msgid { get; set; }
        public string phn { get; set; }
    }
    /// <summary>
    /// tyear and tseq are plain ints with no range check.
    /// </summary>
    public class Term
    {
        public int tmno { get; set; }
        public int tseq { get; set; }
        public int tyear { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
    }
    /// <summary>
    /// IsReadOnly is a bool and defaults to false; PH, DF and Value are free strings.
    /// </summary>
    public class TextDic
    {
        public string CssClass { get; set; }
        public string DF { get; set; }
        public bool IsReadOnly { get; set; }
        public string Name { get; set; }
        public string OnChange { get; set; }
        public string PH { get; set; }
        public Special? Special { get; set; }
        public string Style { get; set; }
        public string Value { get; set; }
    }
    /// <summary>
    /// Us holds items of the same type and is null until set.
    /// </summary>
    public class Users
    {
        public string address1 { get; set; }
        public string address2 { get; set; }
        public int? asno { get; set; }
        public string asno2 { get; set; }
        public string birthday { get; set; }
        public string ci { get; set; }
        public string depart { get; set; }
        public string di { get; set; }
        public string eastereggkey { get; set; }
        public string email { get; set; }
        public long? fgnoprofile { get; set; }
        public int intv1 { get; set; }
        public int isassignuser { get; set; }
        public int loginfail { get; set; }
        public string mobile { get; set; }
        /// <summary>
        /// Only an 11-character mobile is split 3-4-4 with hyphens, so "12345678901" becomes
        /// "123-4567-8901". Null, a 10-character value, or one that already holds hyphens is
        /// returned unchanged. The characters are not checked to be digits.
        /// </summary>
        public string MobileFormat { get { return mobile != null && mobile.Length == 11 ? mobile.Substring(0, 3) + "-" + mobile.Substring(3, 4) + "-" + mobile.Substring(7) : mobile; } }
        public string post { get; set; }
        public int slevel { get; set; }
        public int status { get; set; }
        public string subdomain { get; set; }
        public string telno { get; set; }
        /// <summary>
        /// udt is a non-nullable DateTime and reads DateTime.MinValue when never set.
        /// </summary>
        public DateTime udt { get; set; }
        public string uduty { get; set; }
        public string uip { get; set; }
        public int uno { get; set; }
        public List<Users> Us { get; set; }
        public string userid { get; set; }
        public string username { get; set; }
        public int userno { get; set; }
        public string userpass { get; set; }
        public string userpno { get; set; }
        public int usertype { get; set; }
        public string vssn { get; set; }
        public string zstring0 { get; set; }
    }
    /// <summary>
    /// pagenum is int?, so null stays apart from 0. pagerowcount reads 0 when unset, and
    /// isexceldown is an int, not a bool.
    /// </summary>
    public class VMBase
    {
        public int isexceldown { get; set; }
        public int? pagenum { get; set; }
        public int pagerowcount { get; set; }
        public string searchtext { get; set; }
        public string searchtype { get; set; }
    }
    /// <summary>
    /// The wrapped models are null until bound or assigned, so code must check BM, Board or
    /// EmailSend before reading their members.
    /// </summary>
    public class VMCC
    {
        public BoardMaster BM { get; set; }
        public Board Board { get; set; }
        public EmailSend EmailSend { get; set; }
        /// <summary>
        /// Starts with the value of Base.Files, read each time an instance is constructed; a binder
        /// or object initializer can still replace it afterwards.
        /// </summary>
        public string Files { get; set; } = Base.Files;
        public string savedata { get; set; }
        public string savedata2 { get; set; }
    }
    /// <summary>
    /// Each wrapped model is null until bound, so reading VMCM.CM.cmno needs a check on CM first.
    /// estime and eetime are ints here, while Exam declares them as DateTime.
    /// </summary>
    public class VMCM
    {
        public Book Book { get; set; }
        public CM CM { get; set; }
        public CMEX CMEX { get; set; }
        public CMMenu CMMenu { get; set; }
        public CMRS CMRS { get; set; }
        public CMSD CMSD { get; set; }
        public int eetime { get; set; }
        public int estime { get; set; }
        public Exam Exam { get; set; }
        public int intval { get; set; }
        public Question Question { get; set; }
        public RSC RSC { get; set; }
        public string savedata { get; set; }
        public string savedata2 { get; set; }
        public string stringval18 { get; set; }
        public string stringval19 { get; set; }
        public string stringval20 { get; set; }
        public string stringval21 { get; set; }
        public string stringval22 { get; set; }
        public string stringval23 { get; set; }
        public Term Term { get; set; }
    }
    /// <summary>
    /// Files takes the same Base.Files initial value as on VMCC.
    /// </summary>
    public class VMLect
    {
        public EmailSend EmailSend { get; set; }
        public string Files { get; set; } = Base.Files;
        public string stringval15 { get; set; }
        public string Subjects { get; set; } = Base.Files;
    }
    /// <summary>
    /// userno is stored separately from User.userno, and nothing here keeps the two equal.
    /// </summary>
    public class VMUser
    {
        public Assign Assign { get; set; }
        public Councel Councel { get; set; }
        public int intval2 { get; set; }
        public int pwcallno { get; set; }
        public Users User { get; set; }
        public int userno { get; set; }
    }
}
