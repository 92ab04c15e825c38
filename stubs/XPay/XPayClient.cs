// Stand-in for the LG U+ (Toss Payments) XPay .NET client (XPayClientNet): a billing stand-in whose TX() answers not approved unless a test has set XPayClient.ApproveNext.
using System.Collections.Generic;

namespace XPayClientNet
{
    public class XPayClient
    {
        /// <summary>Result code of a refused transaction.</summary>
        public const string NotApprovedCode = "XPNA";

        static readonly object sync = new object();

        /// <summary>
        /// Set by a test to let the next TX() in this process be approved ("0000"); TX() resets it.
        /// Nothing else sets it, so by default every transaction is refused.
        /// </summary>
        public static bool ApproveNext;

        readonly Dictionary<string, string> values = new Dictionary<string, string>();
        bool initialized;
        string mid;

        public string m_szResCode;

        public bool Init(string configPath, string platform)
        {
            initialized = true;
            return true;
        }

        public bool Init_TX(string mid)
        {
            this.mid = mid;
            values.Clear();
            return initialized && !string.IsNullOrEmpty(mid);
        }

        public void Set(string name, string value)
        {
            values[name] = value;
        }

        /// <summary>Approved (true, "0000") only when ApproveNext was set; otherwise false and NotApprovedCode.</summary>
        public bool TX()
        {
            bool approve;
            lock (sync) {
                approve = ApproveNext;
                ApproveNext = false;
            }
            if (approve && initialized && !string.IsNullOrEmpty(mid)) {
                m_szResCode = "0000";
                return true;
            }
            m_szResCode = NotApprovedCode;
            return false;
        }
    }
}
