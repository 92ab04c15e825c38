// Stand-in for the Popbill tax-invoice service (linkhub Popbill .NET SDK): keeps tax invoices by management key as one XML file each on this machine.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Serialization;

namespace Popbill
{
    /// <summary>Answer of a service call that changes an invoice; code 1 means done.</summary>
    public class Response
    {
        public long code;
        public string message;
    }

    /// <summary>Refusal of the service; code is negative.</summary>
    public class PopbillException : Exception
    {
        public PopbillException(long code, string message) : base(message)
        {
            this.code = code;
        }

        public long code { get; }
    }
}

namespace Popbill.Taxinvoice
{
    /// <summary>State of a stored invoice, as GetInfo reports it.</summary>
    public class TaxinvoiceInfo
    {
        public string invoicerMgtKey;
        /// <summary>100 temp saved, 300 issued, 600 issue cancelled.</summary>
        public int stateCode;
        public string ntsconfirmNum;
        public string writeDate;
        public string supplyCostTotal;
        public string taxTotal;
        public string totalAmount;
        public string regDT;
        public string issueDT;
        public string stateDT;
    }

    /// <summary>One line of an invoice.</summary>
    public class TaxinvoiceDetail
    {
        public int serialNum;
        public string purchaseDT;
        public string itemName;
        public string qty;
        public string supplyCost;
        public string tax;
    }

    /// <summary>A tax invoice. Amounts are strings of whole won; dates are yyyyMMdd.</summary>
    public class Taxinvoice
    {
        public string writeDate;
        public string issueType;
        public string taxType;
        public string chargeDirection;
        public string purposeType;
        public string supplyCostTotal;
        public string taxTotal;
        public string totalAmount;
        public string invoicerCorpNum;
        public string invoicerMgtKey;
        public string invoicerCorpName;
        public string invoicerContactName;
        public string invoicerEmail;
        public string invoiceeType;
        public string invoiceeCorpNum;
        public string invoiceeCorpName;
        public string invoiceeContactName1;
        public string remark1;
        public List<TaxinvoiceDetail> detailList = new List<TaxinvoiceDetail>();

        // Set by the service, not by the caller.
        public int stateCode;
        public string ntsconfirmNum;
        public string regDT;
        public string issueDT;
        public string stateDT;
    }

    /// <summary>
    /// Keeps invoices under a folder: appSetting "Popbill.Store" if set, else
    /// %TEMP%/popbill-stand-in; one sub-folder per corpNum, one file "mgtKey.xml" per invoice.
    /// </summary>
    public class TaxinvoiceService
    {
        public const int StateTemp = 100;
        public const int StateIssued = 300;
        public const int StateCancelled = 600;

        const long ErrBadArgument = -99000001;
        const long ErrKeyInUse = -99000002;
        const long ErrNoInvoice = -99000003;
        const long ErrState = -99000004;
        const long ErrBadInvoice = -99000005;

        static readonly object sync = new object();
        static readonly Regex keyPattern = new Regex("^[A-Za-z0-9_-]{1,24}$");
        static readonly XmlSerializer serializer = new XmlSerializer(typeof(Taxinvoice));

        /// <summary>
        /// The secret key is dropped and no call is authenticated, whereas the SDK uses it to
        /// obtain access tokens from Linkhub.
        /// </summary>
        public TaxinvoiceService(string linkID, string secretKey)
        {
            LinkID = linkID;
        }

        public string LinkID { get; }
        /// <summary>
        /// These four flags are stored and never read in this stub; in the SDK, IsTest chooses
        /// between the test server and the live one.
        /// </summary>
        public bool IsTest { get; set; }
        public bool IPRestrictOnOff { get; set; }
        public bool UseStaticIP { get; set; }
        public bool UseLocalTimeYN { get; set; }

        public static string StoreFolder
        {
            get
            {
                var folder = ConfigurationManager.AppSettings["Popbill.Store"];
                return string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "popbill-stand-in") : folder;
            }
        }

        /// <summary>Temp-saves a new invoice (state 100) under taxinvoice.invoicerMgtKey.</summary>
        public Response Register(string corpNum, Taxinvoice taxinvoice, string userID)
        {
            Add(corpNum, taxinvoice, false);
            return Done();
        }

        /// <summary>Issues a temp-saved invoice: state 300 and an NTS confirmation number.</summary>
        public Response Issue(string corpNum, string mgtKey, string memo, string userID)
        {
            lock (sync) {
                var t = Load(corpNum, mgtKey);
                if (t.stateCode != StateTemp) {
                    throw new PopbillException(ErrState, "Only a temp-saved invoice can be issued (state " + t.stateCode + ").");
                }
                MarkIssued(t);
                Save(corpNum, t, false);
            }
            return Done();
        }

        /// <summary>Registers and issues a new invoice in one step.</summary>
        public Response RegistIssue(string corpNum, Taxinvoice taxinvoice, string memo, string userID)
        {
            Add(corpNum, taxinvoice, true);
            return Done();
        }

        /// <summary>Cancels an issued invoice: state 600.</summary>
        public Response CancelIssue(string corpNum, string mgtKey, string memo, string userID)
        {
            lock (sync) {
                var t = Load(corpNum, mgtKey);
                if (t.stateCode != StateIssued) {
                    throw new PopbillException(ErrState, "Only an issued invoice can be cancelled (state " + t.stateCode + ").");
                }
                t.stateCode = StateCancelled;
                t.stateDT = Now();
                Save(corpNum, t, false);
            }
            return Done();
        }

        public TaxinvoiceInfo GetInfo(string corpNum, string mgtKey)
        {
            Taxinvoice t;
            lock (sync) {
                t = Load(corpNum, mgtKey);
            }
            return new TaxinvoiceInfo {
                invoicerMgtKey = t.invoicerMgtKey,
                stateCode = t.stateCode,
                ntsconfirmNum = t.ntsconfirmNum,
                writeDate = t.writeDate,
                supplyCostTotal = t.supplyCostTotal,
                taxTotal = t.taxTotal,
                totalAmount = t.totalAmount,
                regDT = t.regDT,
                issueDT = t.issueDT,
                stateDT = t.stateDT
            };
        }

        public Taxinvoice GetDetailInfo(string corpNum, string mgtKey)
        {
            lock (sync) {
                return Load(corpNum, mgtKey);
            }
        }

        public bool CheckMgtKeyInUse(string corpNum, string mgtKey)
        {
            return System.IO.File.Exists(FilePath(corpNum, mgtKey));
        }

        /// <summary>A file:// URL of the stored invoice.</summary>
        public string GetPrintURL(string corpNum, string mgtKey, string userID)
        {
            var path = FilePath(corpNum, mgtKey);
            if (!System.IO.File.Exists(path)) {
                throw NoInvoice(mgtKey);
            }
            return new Uri(path).AbsoluteUri;
        }

        /// <summary>
        /// Checks only that an invoice is given, that writeDate is yyyyMMdd, that there is at least
        /// one line, and the shape of corpNum and the key; amounts, tax and the parties'
        /// registration numbers are not checked, unlike the service, which refuses invoices with
        /// such errors.
        /// </summary>
        void Add(string corpNum, Taxinvoice t, bool issue)
        {
            if (t == null) {
                throw new PopbillException(ErrBadInvoice, "No invoice given.");
            }
            if (!IsDate(t.writeDate)) {
                throw new PopbillException(ErrBadInvoice, "writeDate must be yyyyMMdd.");
            }
            if (t.detailList == null || t.detailList.Count == 0) {
                throw new PopbillException(ErrBadInvoice, "An invoice needs at least one line.");
            }
            FilePath(corpNum, t.invoicerMgtKey);
            t.invoicerCorpNum = corpNum;
            t.regDT = Now();
            t.stateDT = t.regDT;
            t.issueDT = null;
            t.ntsconfirmNum = null;
            t.stateCode = StateTemp;
            if (issue) {
                MarkIssued(t);
            }
            lock (sync) {
                Save(corpNum, t, true);
            }
        }

        static void MarkIssued(Taxinvoice t)
        {
            t.stateCode = StateIssued;
            t.issueDT = Now();
            t.stateDT = t.issueDT;
            // The confirmation number is built locally from today's date and part of a new GUID,
            // not assigned by the service.
            t.ntsconfirmNum = DateTime.Now.ToString("yyyyMMdd") + "-41000000-" + Guid.NewGuid().ToString("N").Substring(0, 8);
        }

        static Taxinvoice Load(string corpNum, string mgtKey)
        {
            var path = FilePath(corpNum, mgtKey);
            if (!System.IO.File.Exists(path)) {
                throw NoInvoice(mgtKey);
            }
            using (var s = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                return (Taxinvoice)serializer.Deserialize(s);
            }
        }

        // isNew: the file must not exist yet (CreateNew also guards against another process).
        static void Save(string corpNum, Taxinvoice t, bool isNew)
        {
            var path = FilePath(corpNum, t.invoicerMgtKey);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            FileStream s;
            try {
                s = new FileStream(path, isNew ? FileMode.CreateNew : FileMode.Create, FileAccess.Write, FileShare.None);
            }
            catch (IOException) when (isNew && System.IO.File.Exists(path)) {
                throw new PopbillException(ErrKeyInUse, "Management key already in use: " + t.invoicerMgtKey);
            }
            using (s) {
                serializer.Serialize(s, t);
            }
        }

        static string FilePath(string corpNum, string mgtKey)
        {
            if (string.IsNullOrEmpty(corpNum) || !keyPattern.IsMatch(corpNum)) {
                throw new PopbillException(ErrBadArgument, "corpNum is missing or not valid.");
            }
            if (string.IsNullOrEmpty(mgtKey) || !keyPattern.IsMatch(mgtKey)) {
                throw new PopbillException(ErrBadArgument, "Management key must be 1-24 letters, digits, '-' or '_'.");
            }
            return Path.Combine(StoreFolder, corpNum, mgtKey + ".xml");
        }

        static PopbillException NoInvoice(string mgtKey)
        {
            return new PopbillException(ErrNoInvoice, "No invoice with management key " + mgtKey + ".");
        }

        static bool IsDate(string s)
        {
            DateTime d;
            return DateTime.TryParseExact(s, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
        }

        static string Now()
        {
            return DateTime.Now.ToString("yyyyMMddHHmmss");
        }

        static Response Done()
        {
            return new Response { code = 1, message = "OK" };
        }
    }
}
