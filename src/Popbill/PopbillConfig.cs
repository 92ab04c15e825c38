/*
 * Holds the Popbill tax-invoice settings and one shared TaxinvoiceService in static members.
 * StartTaxinvoiceService must run first: until then taxinvoiceService is null and the three
 * properties return null.
 */
using Popbill;
using Popbill.Taxinvoice;
using System.Web.Configuration;

namespace GARVEDOR.Base.Popbill {
    public class PopbillConfig {

        /// <summary>
        /// 링크아이디
        /// </summary>
        private static string _linkID;

        /// <summary>
        /// 비밀키
        /// </summary>
        private static string _secretKey;

        /// <summary>
        /// 팝빌회원사 사업자번호
        /// </summary>
        private static string _corpNum;

        /// <summary>
        /// 팝빌회원사 아이디
        /// </summary>
        private static string _userID;

        public static TaxinvoiceService taxinvoiceService = null;
        
        /// <summary>
        /// 링크아이디
        /// </summary>
        public static string LinkID => _linkID;

        /// <summary>
        /// 팝빌회원사 사업자번호, '-' 제외 10자리
        /// </summary>
        public static string CorpNum => _corpNum;

        /// <summary>
        /// 팝빌회원사 아이디
        /// </summary>
        public static string UserID => _userID;

        public static void StartTaxinvoiceService()
        {
            try {
                _linkID = WebConfigurationManager.AppSettings["Popbill.LinkID"];
                _secretKey = WebConfigurationManager.AppSettings["Popbill.SecretKey"];
                _corpNum = WebConfigurationManager.AppSettings["Popbill.CorpNum"];
                // UserID becomes null when the setting is an empty string, and it also stays null
                // when the key is absent.
                _userID = (WebConfigurationManager.AppSettings["Popbill.UserID"] != string.Empty ?
                    WebConfigurationManager.AppSettings["Popbill.UserID"] : null);
                
                taxinvoiceService = new TaxinvoiceService(_linkID, _secretKey);
                // bool.Parse throws on a missing or non-boolean setting. That exception is not a
                // PopbillException, so it is not caught here and leaves the method with the
                // service already created.
                taxinvoiceService.IsTest = bool.Parse(WebConfigurationManager.AppSettings["Popbill.TaxinvoiceService.IsTest"]);
                taxinvoiceService.IPRestrictOnOff = bool.Parse(WebConfigurationManager.AppSettings["Popbill.TaxinvoiceService.IPRestrictOnOff"]);
                taxinvoiceService.UseStaticIP = bool.Parse(WebConfigurationManager.AppSettings["Popbill.TaxinvoiceService.UseStaticIP"]);
                taxinvoiceService.UseLocalTimeYN = bool.Parse(WebConfigurationManager.AppSettings["Popbill.TaxinvoiceService.UseLocalTimeYN"]);
            }
            catch (PopbillException pe) {
                // Only Popbill errors are caught and logged. The service may then be left null or
                // only partly set up.
                Logger.TryError(pe.Message, pe);
            }
        }
    }
}
