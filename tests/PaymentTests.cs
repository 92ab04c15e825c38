/*
 * Exercises the admin site's payment, delivery, refund and invoice actions end to end. Each call
 * posts a form to /ACommon/<action> as the logged-in administrator and checks the JSON answer
 * code, then reads the rows the action wrote straight from the database. Payment makes a fresh
 * learner and payment through LectBatch, so tests that change state never share rows. Tax makes a
 * fresh invoice on a new company number, and both draw unique numbers from the static seq. Row
 * joins the selected columns with '|', so one string assertion checks several columns of the first
 * matching row.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    // Seeded: payment 1101 (two books, transfer), 1102 (course 1101 by card, PG); the others come from LectBatch.
    public class PaymentTests
    {
        /// <summary>
        /// Milliseconds of the clock modulo 10^9, so each run starts its numbers somewhere else.
        /// Being static, it keeps counting across the per-test instances, and every ++seq gives a
        /// new user id, company number or tracking code.
        /// </summary>
        static long seq = DateTime.Now.Ticks / 10000 % 1000000000;
        readonly Site admin = new Site(Site.Admin);

        /// <summary>
        /// xUnit builds a new instance for every test, so each test starts with a fresh
        /// administrator login held in admin's cookies.
        /// </summary>
        public PaymentTests() => admin.Login("admin", "Admin!2345");
        /// <summary>
        /// Pairs up the arguments as name, value: for kv = {a, 1, b, 2}, i = 0 gives a=1 and i = 1
        /// gives b=2. An odd last element is dropped, and a repeated name makes ToDictionary throw.
        /// </summary>
        JObject Call(string action, params string[] kv) =>
            admin.Json("/ACommon/" + action, Enumerable.Range(0, kv.Length / 2).ToDictionary(i => kv[2 * i], i => kv[2 * i + 1]));
        static void Ok(JObject r, string obj = null)
        {
            // 1000 is the code every successful call is expected to answer. obj, when given, is
            // compared as a string, so an obj of 1 matches "1".
            Assert.Equal(1000, (int)r["code"]);
            if (obj != null) Assert.Equal(obj, (string)r["obj"]);
        }

        const string RPI = " payrfd r JOIN pay p ON p.payno = r.payno JOIN payitem pi ON pi.payno = p.payno WHERE r.payno = @0";
        const string PAY = "pay WHERE payno = @0";
        const string TAX = "paytax WHERE taxno = @0";
        const string PIL = " pay p JOIN payitem pi ON pi.payno = p.payno JOIN lect l ON l.pino = pi.pino WHERE p.payno = @0";
        /// <summary>
        /// Asserts code 9995, which these tests expect whenever a call is refused and changes
        /// nothing, such as a repeat or an unknown number.
        /// </summary>
        static void NoApply(JObject r) => Code(9995, r);
        static void Code(int code, JObject r) => Assert.Equal(code, (int)r["code"]);
        static void Obj(int obj, JObject r) => Assert.Equal(obj, (int)r["obj"]);
        /// <summary>
        /// Convert.ToString turns a null or DBNull result into an empty string, so a missing row or
        /// a NULL value compares as "".
        /// </summary>
        static string Q(string sql, params object[] args) => Convert.ToString(Site.Scalar(sql, args));

        // A new learner enrolled in course 1101 by LectBatch: payment (paid, transfer), item.
        (string payno, string pino, string userno) Payment()
        {
            // The stored password is SHA-256 of the user id itself. Scalar is used here only for
            // the insert's side effect.
            var userid = "pay" + ++seq;
            Site.Scalar("INSERT INTO users (userid, userpass, username, usertype, asno) VALUES (@0, SHA2(@0, 256), @0, 1, 1)", userid);
            var userno = Q("SELECT userno FROM users WHERE userid = @0", userid);
            // LectBatch gets one colon-separated record that starts with the new user number and
            // course 1101, and it must answer obj "1".
            Ok(Call("LectBatch", "datas", userno + ":1101:국민:123-45:" + userid + ":본인:2"), "1");
            // The learner is brand new, so the first payment of that user and its first item are
            // the ones LectBatch just made.
            var payno = Row("payno", "pay WHERE userno = @0", userno);
            return (payno, Row("pino", "payitem WHERE payno = @0", payno), userno);
        }

        // A new invoice (PayTaxSave) of the payment to a new company number.
        (string taxno, string cno) Tax(string payno = "1102")
        {
            // A new company number makes this the first invoice of its payment and company pair,
            // which a save without taxno requires.
            var cno = (++seq).ToString();
            Ok(Call("PayTaxSave", "payno", payno, "cno", cno, "taxdate", "2024-03-08"), "1");
            // MAX picks the newest invoice of the pair, which is the one just saved.
            return (Q("SELECT MAX(taxno) FROM paytax WHERE payno = @0 AND cno = @1", payno, cno), cno);
        }

        /// <summary>
        /// The fields an update or issue call sends for an existing invoice. key fills mgtkey and
        /// stays null unless a test passes one.
        /// </summary>
        static string[] TaxForm((string taxno, string cno) t, string payno = "1102", string key = null) =>
            new[] { "taxno", t.taxno, "payno", payno, "cno", t.cno, "taxdate", "2024-03-08", "mgtkey", key };
        /// <summary>
        /// MySQL's CONCAT_WS skips NULLs, so a NULL column shortens the string instead of leaving
        /// an empty field. ExecuteScalar keeps only the first row's value.
        /// </summary>
        static string Row(string cols, string from, object id) => Q("SELECT CONCAT_WS('|', " + cols + ") FROM " + from, id);
        static string Key(string taxno) => Row("mgtkey", TAX, taxno);
        JObject Refund(string payno, string sd, string iscancel = "false") => Call("PayRefund", "payno", payno, "sd", sd, "isrefunddvr", "0", "iscancel", iscancel);
        /// <summary>
        /// IFNULL keeps a NULL key visible as '-', while an empty-string key still shows as an
        /// empty field.
        /// </summary>
        string TaxRow(string taxno) => Row("IFNULL(mgtkey, '-'), statecode, iscancel, state", TAX, taxno);

        [Fact]
        public void DeliveryIsSavedThenGivenItsTrackingCode()
        {
            // An address save answers no obj; the row is then read back, and an unknown payment
            // number is refused.
            Ok(Call("PayDVRSave2", "payno", "1101", "rname", "홍길동", "mobile", "010-1234-5678", "post", "04524", "address1", "서울 중구", "address2", "1층"));
            Assert.Equal("홍길동|04524|서울 중구", Row("rname, post, address1", "paydvr WHERE payno = @0", 1101));
            NoApply(Call("PayDVRSave2", "payno", "999999", "rname", "x"));

            // A tracking code unique to this run, so the read-back can't match an older one. The
            // read-back also requires PayDVRSave to stamp dvrtime.
            var code = "LG" + ++seq;
            Ok(Call("PayDVRSave", "payno", "1101", "dvrcode", code), "1");
            Assert.Equal(code, Row("dvrcode", "paydvr WHERE dvrtime IS NOT NULL AND payno = @0", 1101));
            NoApply(Call("PayDVRSave", "payno", "999999", "dvrcode", code));
        }

        [Fact]
        public void DeliveryTalkReadsTheSentDeliveries()
        {
            Ok(Call("PayDVRSave2", "payno", "1101", "rname", "홍길동", "mobile", "010-1234-5678", "dvrcode", "LG1101"));
            // The error table's row count before the call. An unchanged count afterwards shows the
            // sending logged no error.
            var errors = Q("SELECT COUNT(*) FROM syserror");
            // The count answered is that of the recipients sent to (those with a mobile number).
            var r = Call("PayDVRTalk", "paynos", "1101,1102");
            Assert.Equal(1, (int)r["obj"]);
            Assert.Equal(errors, Q("SELECT COUNT(*) FROM syserror"));
        }

        [Fact]
        public void UnPayPutsAPaidPaymentBackToWaiting()
        {
            var p = Payment();
            Ok(Call("PayUnPay", "payno", p.payno), "1");
            // Waiting means pstatus 0, isinmoney 0 and no payoktime, and IFNULL makes the cleared
            // time an empty last field. A second unpay is refused because the payment is no longer
            // paid.
            Assert.Equal("0|0|", Row("pstatus, isinmoney, IFNULL(payoktime, '')", PAY, p.payno));
            NoApply(Call("PayUnPay", "payno", p.payno));
        }

        [Fact]
        public void UnPayMoneyRecordsWhenTheMoneyCameIn()
        {
            var p = Payment();
            // A payment that is still paid is refused. Only after PayUnPay is the money time
            // stored, with seconds added, and pstatus and isinmoney go back to 1.
            NoApply(Call("PayUnPayMoney", "payno", p.payno, "payoktime", "2024-03-06 09:30"));
            Ok(Call("PayUnPay", "payno", p.payno));
            Ok(Call("PayUnPayMoney", "payno", p.payno, "payoktime", "2024-03-06 09:30"), "1");
            Assert.Equal("1|1|2024-03-06 09:30:00", Row("pstatus, isinmoney, payoktime", PAY, p.payno));
        }

        [Fact]
        public void ABSPayPaysAWaitingPaymentByTheGivenMethod()
        {
            var p = Payment();
            // Refused while paid. After the unpay, ptype takes the given 3, and "payoktime IS NOT
            // NULL" gives 1 once the time is set.
            NoApply(Call("PayABSPay", "payno", p.payno, "ptype", "3"));
            Ok(Call("PayUnPay", "payno", p.payno));
            Ok(Call("PayABSPay", "payno", p.payno, "ptype", "3"), "1");
            Assert.Equal("3|1|1", Row("ptype, pstatus, payoktime IS NOT NULL", PAY, p.payno));
        }

        [Fact]
        public void CancelPayCancelsTheLearnersPaymentItemsAndEnrolment()
        {
            var p = Payment();
            // A user number other than the payment's owner is refused. The owner's cancel answers
            // obj "3" and sets payment, item and enrolment to 9, after which a repeat is refused.
            NoApply(Call("PayCancelPay", "payno", p.payno, "userno", "3"));
            Ok(Call("PayCancelPay", "payno", p.payno, "userno", p.userno), "3");
            Assert.Equal("9|9|9", Row("p.pstatus, pi.pstatus, l.status", PIL, p.payno));
            NoApply(Call("PayCancelPay", "payno", p.payno, "userno", p.userno));
        }

        [Fact]
        public void RefundRequestIsSavedAndWithdrawn()
        {
            var p = Payment();
            // The request marks itself, the payment and the item with rstatus 1. Withdrawing it
            // sets the request to 4 and both others back to 0, and a second withdrawal is refused.
            Ok(Call("PayRfdSave", "payno", p.payno, "rstatus", "1", "rfdamt", "10000", "rfdreason", "변경", "rbank", "국민", "rbankaccnum", "123-45", "tbankuser", "본인"), "3");
            Assert.Equal("1|10000|변경|1|1", Row("r.rstatus, r.rfdamt, r.rfdreason, p.rstatus, pi.rstatus", RPI, p.payno));

            Ok(Call("PayRfdCancel", "payno", p.payno), "3");
            Assert.Equal("4|0|0", Row("r.rstatus, p.rstatus, pi.rstatus", RPI, p.payno));
            NoApply(Call("PayRfdCancel", "payno", p.payno));
        }

        [Fact]
        public void RefundOfAnAskedItemRefundsItAndEndsTheEnrolmentOnce()
        {
            var p = Payment();
            Ok(Call("PayRfdSave", "payno", p.payno, "rstatus", "1", "rfdamt", "10000"));
            // pino:amount:time:info:refundstatus:item rstatus
            var sd = p.pino + ":10000:2024-03-07:계좌jhpkpkjh 국민phdpkpkphd본인:1:1";
            // Refundstatus 1 ends the enrolment (lect status 9) and sets rstatus 2 on payment,
            // item and request, copying the amount to both. The info is stored as the expected
            // string shows. Sending the same record again is refused.
            Ok(Refund(p.payno, sd));
            Assert.Equal("2|10000|2|10000|2024-03-07 00:00:00|계좌: 국민;본인|1|9", Row("p.rstatus, p.refundamt, pi.rstatus, pi.refundamt, pi.refundtime, pi.refundinfo, pi.refundstatus, l.status", PIL, p.payno));
            Assert.Equal("2", Row("rstatus", "payrfd WHERE payno = @0", p.payno));
            NoApply(Refund(p.payno, sd));
        }

        [Fact]
        public void RefundChecksTheItemStatesAndCanKeepTheEnrolment()
        {
            var p = Payment();
            // An item sent as asked (rstatus 1) but not asked: refused.
            NoApply(Refund(p.payno, p.pino + ":5000:2024-03-07:x:0:1", "true"));
            // The refused call left the payment's rstatus at 0.
            Assert.Equal("0", Row("rstatus", PAY, p.payno));
            // A part refund (refundstatus 0) keeps the enrolment; iscancel is kept.
            Ok(Refund(p.payno, p.pino + ":5000:2024-03-07:일부:0:0", "true"));
            // The payment gets rstatus 2, refundamt 5000 and iscanceled 1 from iscancel true. Lect
            // status stays 1 because refundstatus 0 keeps the enrolment.
            Assert.Equal("2|5000|1|5000|1", Row("p.rstatus, p.refundamt, p.iscanceled, pi.refundamt, l.status", PIL, p.payno));
        }

        [Fact]
        public void RefundOfACardPaymentGoesThroughXPayWhichDeclines()
        {
            // 1102 is the seeded card payment with item 1103. The card refund is declined, so the
            // request is refused and payment, item and enrolment keep 0, 0, 0 and 1.
            NoApply(Refund("1102", "1103:55000:2024-03-07:카드:1:0"));
            Assert.Equal("0|0|0|1", Row("p.rstatus, p.refundamt, pi.rstatus, l.status", PIL, 1102));
        }

        [Fact]
        public void RefundInfoIsSavedOnTheItem()
        {
            var p = Payment();
            Ok(Call("PayRefundInfoSave", "pino", p.pino, "refundinfo", "상담 후 환불"), "1");
            Assert.Equal("상담 후 환불", Row("refundinfo", "payitem WHERE pino = @0", p.pino));
        }

        [Fact]
        public void UnTaxLeavesThePaymentOutOfTheInvoices()
        {
            var p = Payment();
            // UnTax answers 1 and clears istax on the payment.
            Ok(Call("UnTax", "payno", p.payno), "1");
            Assert.Equal("0", Row("istax", PAY, p.payno));
        }

        [Fact]
        public void TaxSaveRefusesASecondInvoiceOfThePaymentAndCompany()
        {
            var t = Tax();
            // A new invoice stores its date at midnight and starts with iscancel 0 and state 0.
            Assert.Equal("2024-03-08 00:00:00|0|0", Row("taxdate, iscancel, state", TAX, t.taxno));
            // Without a taxno this is a new invoice for a pair that already has one, so it is
            // refused with -1. With the taxno, the same pair is an update and passes.
            Code(-1, Call("PayTaxSave", "payno", "1102", "cno", t.cno, "taxdate", "2024-03-09"));
            Ok(Call("PayTaxSave", TaxForm(t)));
        }

        [Fact]
        public void TaxTempSaveRegistersTheInvoiceWithPopbill()
        {
            var t = Tax();
            Ok(Call("PayTaxTempSave", TaxForm(t)), "1");
            // The key is the invoice date as yyyyMMdd, a dash, the taxno and an optional numeric
            // suffix. The temporary save sets statecode 100, while iscancel and state stay 0.
            Assert.Matches("^20240308-" + t.taxno + "(-[0-9]+)?\\|100\\|0\\|0$", TaxRow(t.taxno));
            t = Tax();   // no date: the key takes today's, as the invoice does
            Ok(Call("PayTaxTempSave", "taxno", t.taxno, "payno", "1102", "cno", t.cno), "1");
            // With no taxdate sent, the key's date part is today's.
            Assert.StartsWith(DateTime.Today.ToString("yyyyMMdd-") + t.taxno, Key(t.taxno));
        }

        [Fact]
        public void TaxIssueIssuesATempSavedInvoiceOnce()
        {
            var t = Tax();
            Ok(Call("PayTaxTempSave", TaxForm(t)));
            var key = Key(t.taxno);
            Ok(Call("PayTaxIssue", TaxForm(t, "1102", key)), "1");
            // Issuing moves statecode to 300 and state to 1 and keeps the key. Issuing the same
            // invoice again answers 9999.
            Assert.Equal(key + "|300|0|1", TaxRow(t.taxno));
            Code(9999, Call("PayTaxIssue", TaxForm(t, "1102", key)));
        }

        [Fact]
        public void TaxRegistIssueRefusesDuplicatesAndKeepsOrBlanksAFailedKey()
        {
            var t = Tax();
            Ok(Call("PayTaxRegistIssue", TaxForm(t)), "1");
            var key = Key(t.taxno);
            Assert.Equal(key + "|300|0|1", TaxRow(t.taxno));
            // taxno 0 asks for a new invoice on a company that already has one for 1102, so it is
            // refused with -1.
            Code(-1, Call("PayTaxRegistIssue", "taxno", "0", "payno", "1102", "cno", t.cno, "taxdate", "2024-03-09"));
            var t0 = Tax();
            Ok(Call("PayTaxRegistIssue", "taxno", t0.taxno, "payno", "1102", "cno", t0.cno), "1");   // no date

            // A key Popbill already holds is kept.
            var t2 = Tax();
            // Registering t2 under t's key fails with 9999. The key stays stored on t2 while
            // statecode and state stay 0.
            Code(9999, Call("PayTaxRegistIssue", TaxForm(t2, "1102", key)));
            Assert.Equal(key + "|0|0|0", TaxRow(t2.taxno));

            // A refunded payment has no line: Popbill refuses, the unused key is blanked.
            var p = Payment();
            // Refundstatus 1 with amount 0 refunds the only item, leaving the payment nothing to
            // invoice.
            Ok(Refund(p.payno, p.pino + ":0:2024-03-07:x:1:0"));
            var t3 = Tax(p.payno);
            Code(9999, Call("PayTaxRegistIssue", TaxForm(t3, p.payno)));
            // The row starts with an empty field rather than '-', so the key was set to an empty
            // string, not NULL.
            Assert.Equal("|0|0|0", TaxRow(t3.taxno));
        }

        [Fact]
        public void TaxCancelIssueCancelsAtPopbillOrOnlyHere()
        {
            var t = Tax();
            Ok(Call("PayTaxRegistIssue", TaxForm(t)));
            Ok(Call("PayTaxCancelIssue", "taxno", t.taxno));
            // A registered invoice is cancelled through the service: statecode 600, iscancel 1,
            // state 2. The key itself isn't known here, hence EndsWith.
            Assert.EndsWith("|600|1|2", TaxRow(t.taxno));

            var t2 = Tax();
            Ok(Call("PayTaxCancelIssue", TaxForm(t2)));
            // An invoice never sent has no key ('-' from IFNULL) and is cancelled only in the
            // database. A cancelled invoice no longer blocks a new one on the same pair, unlike
            // the -1 in the save test.
            Assert.Equal("-|0|1|2", TaxRow(t2.taxno));
            Ok(Call("PayTaxSave", "payno", "1102", "cno", t2.cno, "taxdate", "2024-03-09"));
        }

        [Fact]
        public void TaxViewAnswersThePrintUrl()
        {
            var t = Tax();
            Ok(Call("PayTaxRegistIssue", TaxForm(t)));
            var key = Key(t.taxno);
            // obj is an address ending in the key and .xml. An unknown key answers 9999; seq is
            // read without incrementing because the key only has to be absent.
            Assert.EndsWith("/" + key + ".xml", (string)Call("PayTaxView", "mgtkey", key)["obj"]);
            Code(9999, Call("PayTaxView", "mgtkey", "NOKEY-" + seq));
        }

        [Fact]
        public void TaxCheckMarksInvoicesOnce()
        {
            // With neither taxno nor taxnos, the call answers obj -1.
            Obj(-1, Call("taxcheck", "ischeck", "1"));
            var a = Tax();
            var b = Tax();
            Ok(Call("taxcheck", "taxno", a.taxno, "ischeck", "1"), "1");
            // The list is refused with obj -2 because a is already marked, so no invoice is marked
            // twice. Unmarking both answers obj "2" and leaves the sum at 0.
            Obj(-2, Call("taxcheck", "taxnos", a.taxno + "," + b.taxno, "ischeck", "1"));
            Ok(Call("taxcheck", "taxno", b.taxno, "ischeck", "1"), "1");
            Ok(Call("taxcheck", "taxnos", a.taxno + "," + b.taxno, "ischeck", "0"), "2");
            Assert.Equal("0", Q("SELECT SUM(ischeck) FROM paytax WHERE taxno IN (@0, @1)", a.taxno, b.taxno));
        }

        [Fact]
        public void TaxCancelRefusesInvoicesNotIssued()
        {
            Obj(-1, Call("taxcancel"));
            var t = Tax();
            // An invoice not yet issued is refused with -2. Once issued, the cancel sets iscancel
            // 1 and state 2 while statecode stays 300.
            Obj(-2, Call("taxcancel", "taxno", t.taxno));
            Ok(Call("PayTaxRegistIssue", TaxForm(t)));
            Ok(Call("taxcancel", "taxnos", t.taxno), "1");
            Assert.EndsWith("|300|1|2", TaxRow(t.taxno));
        }

        [Fact]
        public void SmartTaxViewAnswersRowsOrAMessage()
        {
            // The csid picks the service's answer. A known one gives two rows, and the first is
            // checked field by field. An unknown one succeeds with no rows and a no-data message.
            // A denied one gives no rows and a token message, and its code is not checked.
            var r = Call("SmartTaxView", "csid", "CS-2024-0001");
            Ok(r);
            Assert.Equal(2, r["obj"].Count());
            var row = r["obj"][0];
            Assert.Equal("20240305|I|Y|5000|55000|50000", string.Join("|", "strval strval4 strval5 intval intval2 intval3".Split(' ').Select(k => row[k])));

            r = Call("SmartTaxView", "csid", "CS-UNKNOWN");
            Ok(r);
            Assert.Empty(r["obj"]);
            Assert.Equal("데이터가 존재하지 않습니다.", (string)r["msg"]);

            r = Call("SmartTaxView", "csid", "CS-DENIED");
            Assert.Empty(r["obj"]);
            Assert.Equal("인증토큰이 유효하지 않습니다.", (string)r["msg"]);
        }
    }
}
