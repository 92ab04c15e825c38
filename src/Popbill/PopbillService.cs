using System;
using System.Collections.Generic;
using System.Globalization;
using GARVEDOR.Dao;
using GARVEDOR.Model;
using Popbill;
using Popbill.Taxinvoice;

namespace GARVEDOR.Base.Popbill
{
    /// <summary>
    /// Answer of a PopbillService call. IsSuccess is false when Popbill refused (Code and Message
    /// then hold its error); IsUse is the answer of CheckMgtKeyInUse.
    /// </summary>
    public class Result<T>
    {
        public long Code { get; set; }
        public T Data { get; set; }
        public bool IsSuccess { get; set; }
        public bool IsUse { get; set; }
        public string Message { get; set; }
    }

    /// <summary>
    /// The tax-invoice calls the controllers make, on PopbillConfig.taxinvoiceService with the
    /// configured CorpNum/UserID. A PopbillException becomes a Result with IsSuccess = false.
    /// </summary>
    public static class PopbillService
    {
        /// <summary>
        /// "yyyyMMdd-taxno" from the invoice date; when Popbill already holds that key (e.g. from
        /// an earlier database) a suffix "-2", "-3", ... is added.
        /// </summary>
        public static string MakeMgtKey(CommonDao dao, int taxno, DateTime taxdate)
        {
            var key = taxdate.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + "-" + taxno;
            var mgtKey = key;
            for (int n = 2; n < 100 && CheckMgtKeyInUse(mgtKey).IsUse; n++)
            {
                mgtKey = key + "-" + n;
            }
            return mgtKey;
        }

        /// <summary>Temp-saves the invoice of payTax (key payTax.mgtkey) with one line per item.</summary>
        public static Result<Response> TempSave(CommonDao dao, PayTax payTax, IList<PayItem> items)
        {
            var taxinvoice = MakeTaxinvoice(payTax, items, null, null);
            return Respond(Call(s => s.Register(PopbillConfig.CorpNum, taxinvoice, PopbillConfig.UserID)));
        }

        /// <summary>State of the stored invoice; on failure Data is an empty info (stateCode 0).</summary>
        public static Result<TaxinvoiceInfo> GetTaxinvoiceInfo(PayTax payTax)
        {
            return Call(s => s.GetInfo(PopbillConfig.CorpNum, payTax.mgtkey), new TaxinvoiceInfo());
        }

        public static Result<bool> CheckMgtKeyInUse(string mgtKey)
        {
            var result = Call(s => s.CheckMgtKeyInUse(PopbillConfig.CorpNum, mgtKey));
            result.IsUse = result.Data;
            return result;
        }

        /// <summary>Issues a temp-saved invoice.</summary>
        public static Result<Response> Issue(string mgtKey)
        {
            return Respond(Call(s => s.Issue(PopbillConfig.CorpNum, mgtKey, null, PopbillConfig.UserID)));
        }

        /// <summary>
        /// Registers and issues the invoice of payTax in one step; managerA and managerB are the two
        /// popbillManager fields, kept as the invoicer's contact name and e-mail.
        /// </summary>
        public static Result<Response> RegistIssue(CommonDao dao, PayTax payTax, IList<PayItem> items, string managerA, string managerB)
        {
            var taxinvoice = MakeTaxinvoice(payTax, items, managerA, managerB);
            return Respond(Call(s => s.RegistIssue(PopbillConfig.CorpNum, taxinvoice, null, PopbillConfig.UserID)));
        }

        /// <summary>The stored invoice; on failure Data is an empty invoice (no ntsconfirmNum).</summary>
        public static Result<Taxinvoice> GetTaxinvoice(PayTax payTax)
        {
            return Call(s => s.GetDetailInfo(PopbillConfig.CorpNum, payTax.mgtkey), new Taxinvoice());
        }

        /// <summary>Cancels an issued invoice.</summary>
        public static Result<Response> CancelIssue(string mgtKey)
        {
            return Respond(Call(s => s.CancelIssue(PopbillConfig.CorpNum, mgtKey, null, PopbillConfig.UserID)));
        }

        public static Result<string> GetPrintURL(string mgtKey)
        {
            return Call(s => s.GetPrintURL(PopbillConfig.CorpNum, mgtKey, PopbillConfig.UserID));
        }

        /// <summary>
        /// One line per PayItem: payamt is the amount paid including tax, split into supply 10/11
        /// and tax 1/11; pcnt is the quantity (at least 1).
        /// </summary>
        private static Taxinvoice MakeTaxinvoice(PayTax payTax, IList<PayItem> items, string contactName, string contactEmail)
        {
            var writeDate = (payTax.taxdate ?? DateTime.Today).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            var taxinvoice = new Taxinvoice
            {
                writeDate = writeDate,
                issueType = "정발행",
                taxType = "과세",
                chargeDirection = "정과금",
                purposeType = "영수",
                invoicerMgtKey = payTax.mgtkey,
                invoicerContactName = contactName,
                invoicerEmail = contactEmail,
                invoiceeType = "사업자",
                remark1 = "payno " + payTax.payno + ", cno " + payTax.cno
            };

            long supplyTotal = 0;
            long taxTotal = 0;
            int serial = 1;
            foreach (var item in items ?? new List<PayItem>())
            {
                long amount = item.payamt;
                long supply = (long)Math.Round(amount * 10m / 11m, MidpointRounding.AwayFromZero);
                long tax = amount - supply;
                supplyTotal += supply;
                taxTotal += tax;

                taxinvoice.detailList.Add(new TaxinvoiceDetail
                {
                    serialNum = serial++,
                    purchaseDT = writeDate,
                    itemName = "item " + item.itemno,
                    qty = (item.pcnt > 0 ? item.pcnt : 1).ToString(),
                    supplyCost = supply.ToString(),
                    tax = tax.ToString()
                });
            }

            taxinvoice.supplyCostTotal = supplyTotal.ToString();
            taxinvoice.taxTotal = taxTotal.ToString();
            taxinvoice.totalAmount = (supplyTotal + taxTotal).ToString();
            return taxinvoice;
        }

        private static Result<T> Call<T>(Func<TaxinvoiceService, T> call, T failData = default(T))
        {
            var service = PopbillConfig.taxinvoiceService;
            if (service == null)
            {
                return new Result<T> { Code = -1, Message = "Popbill service is not started.", Data = failData };
            }

            try
            {
                return new Result<T> { IsSuccess = true, Code = 1, Data = call(service) };
            }
            catch (PopbillException e)
            {
                return new Result<T> { Code = e.code, Message = e.Message, Data = failData };
            }
        }

        private static Result<Response> Respond(Result<Response> result)
        {
            if (result.IsSuccess)
            {
                result.Code = result.Data.code;
                result.Message = result.Data.message;
            }
            return result;
        }
    }
}
