/*
 * Shared base for the site's MVC controllers. The constructor reads the area number (TopMenuNo),
 * page size, duplicate check flag and main subdomain from appSettings, and the other members rely
 * on these and on the Dao made with each controller. GoLogin checks an account and writes the
 * encrypted session and time cookies that OnActionExecuting reads back with DecString, so
 * EncString, DecString and the cookie layout must stay in step. The Json helpers wrap results in
 * JsonRtn with a JSONCode, and the Get helpers turn loose input into numbers. The file helpers
 * save uploads under a month folder and record them through the Dao.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Reflection;
using GARVEDOR.Dao;
using GARVEDOR.Model;
using GARVEDOR.Base.ENUM;
using System.Collections;
using System.Web.Configuration;
using System.Data;

namespace GARVEDOR.Base
{
	public partial class BaseController : System.Web.Mvc.Controller
	{
		#region nplib
		public CommonDao Dao { get; set; }		
		/// <summary>
		/// Starts with user number 0 and is filled either by GoLogin or from the session cookie in
		/// OnActionExecuting; CFilterAttribute reads it after that.
		/// </summary>
		public SessionUser SUserInfo { get; set; } = new SessionUser();
		/// <summary>
		/// Cache for IsSecure; null until the first read.
		/// </summary>
		private bool? secure;
		/// <summary>
		/// DecString always decrypts with this key string. EncString's default key is the same
		/// literal, so only text encrypted with that default can be read back.
		/// </summary>
		private const string EncKey = "ENCRYPTION_KEY_PLACEHOLDER";
		/// <summary>
		/// GetInt turns a missing or non-numeric setting into 0, so without topmenuno the
		/// controller is in neither area 1 nor area 2. pagerowcount falls back to 10.
		/// </summary>
		public BaseController()
		{
			Dao = new CommonDao();
			TopMenuNo = GetInt(GetConfig("topmenuno"));
			PageRowCount = GetInt(GetConfig("pagerowcount") ?? "10");
			IsDupCheck = GetInt(GetConfig("isdupcheck"));
			MainSubDomain = GetConfig("mainsubdomain") ?? "";
		}
		public string GetConfig(string key)
		{
			return WebConfigurationManager.AppSettings[key];
		}
		/// <summary>
		/// Checks the account; with the right password it stores a new login key and sets the session
		/// cookies of this site. intv1 = 1 tells the caller the password was wrong (or the account disabled),
		/// userno = -1 that the account belongs to another company site (subdomain).
		/// MasterPass as the password renews the session of an account the caller has already checked.
		/// </summary>
		public Users GoLogin(string userid, string userpass, bool isSns = false)
		{
			// Loads the account by id alone, and the password is compared below. issns 1 marks a
			// social login, which skips the password test but not the status 9 test.
			var u = Dao.Get<Users>("users.login", new Hashtable() { { "userid", userid }, { "issns", isSns ? 1 : 0 } }).FirstOrDefault();
			if (u == null)
			{
				return null;
			}
			// Host label before the first dot.
			string host = Request.Url.Host.Split('.')[0];
			// On the front area (TopMenuNo 2), an account tied to a subdomain may sign in only on
			// that subdomain or the main one. An account with no subdomain may sign in on any.
			if (TopMenuNo == 2 && !string.IsNullOrEmpty(u.subdomain) && !u.subdomain.Equals(host, StringComparison.OrdinalIgnoreCase) && !u.subdomain.Equals(MainSubDomain, StringComparison.OrdinalIgnoreCase))
			{
				u.userno = -1;
				return u;
			}
			// Status 9 fails even with the right password. The stored value is compared with the
			// KISA SHA-256 hash of the input, and MasterPass skips the comparison.
			if (u.status == 9 || (!isSns && userpass != MasterPass && u.userpass != Lib.KISA_SHA256.SHA256Hash(userpass)))
			{
				u.intv1 = 1;
				return u;
			}
			// A nonzero intv1 from the query, or a dormant status, returns the account without a
			// login key or cookies, and the caller decides what follows.
			if (u.intv1 != 0 || u.status == (int)Users_Status.Dormant)
			{
				return u;
			}
			// Random.Next excludes its upper bound, so the key lies in 1..int.MaxValue-1 and is
			// never 0. It is saved with the caller's IP and put in the cookie, and
			// OnActionExecuting sends it back to the database checks.
			int loginkey = new Random().Next(1, int.MaxValue);
			Dao.Save("users.loginkey.set", new Hashtable() { { "userno", u.userno }, { "loginkey", loginkey }, { "uip", GetUserIP() } });
			string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
			// Nine $-joined fields in fixed order: SUIDATE, userno, username, usertype, asno (0
			// when null), userid, loginkey, login time as yyMMddHHmmss, IP. OnActionExecuting
			// reads them by position and requires more than 8 fields with SUIDATE first, so the
			// order and count must not change.
			string v = string.Join("$", SUIDATE, u.userno, u.username, u.usertype, u.asno ?? 0, u.userid, loginkey, DateTime.Now.ToString("yyMMddHHmmss"), GetUserIP());
			// Area 1 and the other areas use different cookie names, so a sign-in on one area
			// leaves the other's session alone. Secure follows the usessl setting.
			var sui = new HttpCookie(TopMenuNo == 1 ? SUI : SUIF, EncString(v)) { HttpOnly = true, Secure = IsSecure };
			// Holds the last activity time, which OnActionExecuting checks against an 8-hour limit
			// and renews on each request.
			var suit = new HttpCookie(TopMenuNo == 1 ? SUIT : SUIFT, EncString(now)) { HttpOnly = true, Secure = IsSecure };
			Response.Cookies.Set(sui);
			Response.Cookies.Set(suit);
			// Fills the in-memory session too, so the rest of this request sees the user without
			// rereading the cookie.
			SUserInfo.UserNo = u.userno;
			SUserInfo.UserName = u.username;
			SUserInfo.UserType = u.usertype;
			SUserInfo.ASNo = u.asno ?? 0;
			SUserInfo.UserInfo = u.userid;
			SUserInfo.LoginKey = loginkey;
			return u;
		}
		/// <summary>
		/// The password server code passes to GoLogin to renew a session (DormantCancel): made anew by each
		/// process and never sent out, so no request can carry it.
		/// </summary>
		protected static readonly string MasterPass = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
		/// <summary>
		/// Read from the SIP setting on first use and kept in a static field shared by all
		/// controllers. An empty value is read again on each access, and the setter replaces the
		/// value for the whole process.
		/// </summary>
		public static string SIP
		{
			get 
			{
				if (string.IsNullOrEmpty(_sip))
				{
					_sip = WebConfigurationManager.AppSettings["SIP"];
				}
				return _sip;
			}
			set
			{
				_sip = value;
			}
		}
		/// <summary>
		/// 화면분류메뉴
		/// </summary>
		public int TopMenuNo { get; set; }

		/// <summary>
		/// 기본검색목록수
		/// </summary>
		public int PageRowCount { get; set; }

		public JsonResult JsonNoAuth()
		{
			return Json(new JsonRtn { code = (long)JSONCode.NoAuth, msg = "권한부족" }, JsonRequestBehavior.AllowGet);
		}
		public JsonResult JsonNoData()
		{
			return Json(new JsonRtn { code = (long)JSONCode.NoData, msg = "데이터없음" }, JsonRequestBehavior.AllowGet);
		}
		public JsonResult JsonNoApply()
		{
			return Json(new JsonRtn { code = (long)JSONCode.NoApply, msg = "적용불가" }, JsonRequestBehavior.AllowGet);
		}
		public JsonResult JsonNoApply(long rtn)
		{
			return Json(new JsonRtn { code = (long)JSONCode.NoApply, msg = "적용불가", obj = rtn }, JsonRequestBehavior.AllowGet);
		}
		/// <summary>
		/// A null argument becomes the NoData reply. Otherwise MaxJsonLength is raised to
		/// int.MaxValue, so large payloads pass the serializer's default length limit.
		/// </summary>
		public JsonResult JsonBack<T>(T t) 
		{
			if (t == null)
			{
				return JsonNoData();
			}
			var result = Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = t }, JsonRequestBehavior.AllowGet);
			result.MaxJsonLength = int.MaxValue;
			return result;
		}
		/// <summary>
		/// Chosen over JsonBack&lt;T&gt;(T) when the argument is a List. It keeps the serializer's
		/// default length limit.
		/// </summary>
		public JsonResult JsonBack<T>(List<T> t)
		{
			if (t == null)
			{
				return JsonNoData();
			}
			return Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = t }, JsonRequestBehavior.AllowGet);
		}
		/// <summary>
		/// Sends a prepared JsonRtn as it is, with no null check.
		/// </summary>
		public JsonResult JsonBack(JsonRtn jr)
		{
			return Json(jr, JsonRequestBehavior.AllowGet);
		}
		/// <summary>
		/// Wraps even a null list as OK, unlike JsonBack.
		/// </summary>
		public JsonResult JsonBackList<T>(IList<T> ts)
		{
			var result = Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = ts }, JsonRequestBehavior.AllowGet);
			result.MaxJsonLength = int.MaxValue;
			return result;
		}

		public JsonResult JsonBackList<T>(T ts)
		{
			return Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = ts }, JsonRequestBehavior.AllowGet);
		}
		public JsonResult JsonObj<T>(T t)
		{
			return Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = t }, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// A positive count or id means success; 0 or less becomes NoApply carrying the value
		/// unless absOK forces OK. E.g. JsonOK(0) gives NoApply with obj 0, and JsonOK(0, true)
		/// gives OK with obj 0.
		/// </summary>
		public JsonResult JsonOK(long rtn, bool absOK = false)
		{
			if (rtn > 0 || absOK)
			{
				return Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = rtn }, JsonRequestBehavior.AllowGet);
			}
			else
			{
				return JsonNoApply(rtn);
			}
		}
		/// <summary>
		/// Same rule for strings: null or empty becomes NoApply unless absOK is set.
		/// </summary>
		public JsonResult JsonOK(string rtn, bool absOK)
		{
			if (!string.IsNullOrEmpty(rtn) || absOK)
			{
				return Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = rtn }, JsonRequestBehavior.AllowGet);
			}
			else
			{
				return JsonNoApply();
			}
		}
		public JsonResult JsonOKObj(object o)
		{
			return Json(new JsonRtn { code = (long)JSONCode.OK, msg = "OK", obj = o }, JsonRequestBehavior.AllowGet);
		}
		//권한에 의한 에러 발생시
		public JsonResult JsonError<T>(JSONCode cd, string m, T t)
		{
			return Json(new JsonRtn { code = (long)cd, msg = m, obj = t }, JsonRequestBehavior.AllowGet);
		}

		/// <summary>
		/// Trims, then drops one leading and one trailing separator character. E.g. " ,3,7, " gives
		/// "3,7", and "," gives an empty string.
		/// </summary>
		public string MakeSaveData(string sd, string spe=",")
		{
			sd = (sd ?? "").Trim();
			//맨앞에 , 있으면 날리기
			sd = (sd.StartsWith(spe)) ? sd.Substring(1, sd.Length - 1) : sd;
			//맨뒤에 , 있으면 날리기
			return (sd.EndsWith(spe)) ? sd.Substring(0, sd.Length - 1) : sd;
		}
		public DateTime GetDate(string d)
		{
			return Convert.ToDateTime(d);
		}
		public Int16 GetInt16(Object b)
		{
			return Convert.ToInt16(b);
		}
		/// <summary>
		/// Never throws. Null, blank, or anything int.TryParse rejects (text, decimals, values
		/// beyond int) gives 0.
		/// </summary>
		public int GetInt(Object b)
		{
			if (b == null || b.ToString().Trim() == "")
			{
				return 0;
			}
			else
			{
				int t = 0;
				if (!int.TryParse(b.ToString(), out t))
				{
					return 0;
				}
				return t;
			}
		}

		/// <summary>
		/// Only null or blank gives 0. Other input goes to Convert.ToInt64, which throws on
		/// non-numeric or out-of-range values.
		/// </summary>
		public long GetLong(Object b)
		{
			if (b == null || b.ToString().Trim() == "")
			{
				return 0;
			}
			else
			{
				return Convert.ToInt64(b);
			}
		}

		/// <summary>
		/// False when there is no request.
		/// </summary>
		public Boolean IsPost()
		{
			return Request?.HttpMethod?.Equals("POST", StringComparison.OrdinalIgnoreCase) ?? false;
		}
		/// <summary>
		/// Base parameter set for Dao calls: the two ids plus the caller's IP under uip.
		/// </summary>
		protected Hashtable InitHash(long cno=0,long uno=0)
		{
			return new Hashtable() { 
				{ "cno", cno},
				{"uno", uno},
				{"uip", GetUserIP()}
			};
		}
		/// <summary>
		/// 기본 해쉬값주기
		/// </summary>
		public Hashtable SetHash(VMBase vm, bool appendSearch = true)
		{
			// Writes the defaults back into vm, so the caller's model shows the page and size
			// used. The page defaults to 1; a size below 1 becomes 100000 for an Excel download,
			// else PageRowCount.
			vm.pagenum= (vm.pagenum ?? 1);
			vm.pagerowcount = vm.pagerowcount < 1 ? (vm.isexceldown == 1 ? 100000 : PageRowCount) : vm.pagerowcount;
			// pageoffset is the number of rows to skip: page 3 with 10 rows gives (3-1)*10 = 20.
			var hash = new Hashtable() {
				{ "pagenum", vm.pagenum.Value},
				{ "pagerowsize", vm.pagerowcount },
				{ "pageoffset", (vm.pagenum.Value-1)*vm.pagerowcount },
			};
			// Pass false when the query takes no searchtype or searchtext.
			if (appendSearch)
			{
				hash.Add("searchtype", vm.searchtype);
				hash.Add("searchtext", vm.searchtext);
			}
			return hash;
		}
		public List<T> InitM<T>()
		{
			return new List<T>();
		}
		public IList<ComCode> GetComCodes(string cgroups)
		{
			return GetComCodes(cgroups, false);
		}
		/// <summary>
		/// Quotes and backslashes are stripped, then each group is wrapped in single quotes, e.g.
		/// "A,B" becomes "'A','B'". The flag is sent under the key all when isall is true and allx
		/// otherwise, always with value 1.
		/// </summary>
		public IList<ComCode> GetComCodes(string cgroups, bool isall)
		{
			cgroups = cgroups.Replace("'", "").Replace("\\", "");
			string quoted = "";
			foreach (var item in cgroups.Split(','))
			{
				quoted += ",'" + item + "'";
			}

			quoted = quoted.StartsWith(",") ? quoted.Substring(1) : quoted;
			return Dao.Get<ComCode>("sys.comcode.list", new Hashtable() { { "cgroups", quoted }, { "all"+((isall)?"":"x"), 1 } });
		}
		public ComCode GetComCode(int ccode)
		{
			return Dao.Get<ComCode>("sys.comcode.list", new Hashtable() { { "ccode", ccode }}).FirstOrDefault();
		}
		public IList<ComCode> GetComCodes(string CGroup, string PCode, string RefCode)
		{
			return Dao.Get<ComCode>("sys.comcode.list", new Hashtable() { { "cgroup", CGroup }, { "pcode", PCode }, { "refcode", RefCode } });
		}
		/// <summary>
		/// Reads an int property named pagetotalcount by reflection. A missing property, or one not
		/// of type int, throws inside the try, which stores the message in ViewBag.Errors and
		/// returns 0.
		/// </summary>
		protected int GetCount(object list)
		{
			if (list == null) {
				return 0;
			}
			try
			{
				System.Reflection.PropertyInfo pi = list.GetType().GetProperty("pagetotalcount");
				return (int)(pi.GetValue(list, null));
			}
			catch (Exception e)
			{
				ViewBag.Errors = e.Message;
				return 0;
			}
		}
		/// <summary>
		/// Builds a SHA2(..., 512) call as SQL text, doubling backslashes and single quotes so the
		/// value stays inside its literal. E.g. O'Neil gives SHA2('O''Neil', 512).
		/// </summary>
		protected string SingleEnc(string s) { return "SHA2('" + s?.Replace("\\", "\\\\").Replace("'", "''") + "', 512)"; }

		#endregion
		#region erp
		/// <summary>
		/// Reads usessl once per controller instance and keeps it in secure; only "Y" turns it on.
		/// </summary>
		private Boolean IsSecure {
			get {
				secure = (secure == null) ? GetConfig("usessl") == "Y" : secure;
				return (bool)secure;
			}
		}
		public void SSClear()
		{
			Session.Clear();
		}
		public string MainSubDomain { get; set; }
		public string OffCode { get; set; }
		public string OffCode1 { get; set; }
		public string OffCode2 { get; set; }
		public string OffCode3 { get; set; }
		public string OnCode { get; set; }
		public string OnCode1 { get; set; }
		public string OnCode2 { get; set; }
		public string OnCode3 { get; set; }
		public string TestCode { get; set; }
		public string TestCode1 { get; set; }
		public string TestCode2 { get; set; }
		public string TestCode3 { get; set; }
		//문제 중복 체크
		public int IsDupCheck { get; set; }

		/// <summary>
		/// Static, so one menu list is shared by every controller and request in the process. It is
		/// loaded with the TopMenuNo of whichever controller reads it first.
		/// </summary>
		static IList<Model.Menu> MENUS { get; set; }
		public IList<Model.Menu> GetMENUS
		{
			get
			{
				// An empty list counts as not loaded and is fetched again.
				if (MENUS == null || MENUS.Count() < 1)
				{
					MENUS = Dao.Get<Model.Menu>("sys.menu.menuauth", new Hashtable() { { "topmenuno", TopMenuNo } });
				}
				// ToList returns a new list, so callers that change it leave the cache alone.
				return MENUS.ToList();
			}
			set
			{
				MENUS = value;
			}
		}
		/// <summary>
		/// Clears the shared cache; the next GetMENUS read reloads it.
		/// </summary>
		protected void ResetMenuBase()
		{
			MENUS = null;
		}
		/// <summary>
		/// Takes the first comma-separated entry of X-Forwarded-For when present, otherwise
		/// REMOTE_ADDR.
		/// </summary>
		public string GetUserIP()
        {
            string ip4 = Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
            if (!string.IsNullOrEmpty(ip4))
            {
 
                var ipRange = ip4.Split(',');
                if (ipRange.Length > 0) ip4 = ipRange[0];
            }
 
            if (string.IsNullOrEmpty(ip4))
            {
                ip4 = Request.ServerVariables["REMOTE_ADDR"];
            }
            return ip4;
        }
        /// <summary>
        /// Text is encoded as UTF-16 before encryption. The salt is the ASCII digits of the key's
        /// length (a 12-character key gives the bytes of "12"). The 32-byte key and 16-byte IV are
        /// the first bytes from PasswordDeriveBytes, so the same text and key always give the same
        /// Base64 output.
        /// </summary>
        public string EncString(string text, string enckey = "ENCRYPTION_KEY_PLACEHOLDER")
        {
            byte[] plainTextBytes = System.Text.Encoding.Unicode.GetBytes(text);
            byte[] saltStringBytes = System.Text.Encoding.ASCII.GetBytes(enckey.Length.ToString());
            System.Security.Cryptography.PasswordDeriveBytes password = new System.Security.Cryptography.PasswordDeriveBytes(enckey, saltStringBytes);
            System.Security.Cryptography.Rijndael symmetricKey = System.Security.Cryptography.Rijndael.Create();
            symmetricKey.Key = password.GetBytes(32);
            symmetricKey.IV = password.GetBytes(16);
            System.Security.Cryptography.ICryptoTransform encryptor = symmetricKey.CreateEncryptor(symmetricKey.Key, symmetricKey.IV);
            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream();
            System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, encryptor, System.Security.Cryptography.CryptoStreamMode.Write);
            cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
            cryptoStream.FlushFinalBlock();
            byte[] cipherTextBytes = memoryStream.ToArray();
            memoryStream.Close();
            cryptoStream.Close();
            string cipherText = Convert.ToBase64String(cipherTextBytes);
            return cipherText;
        }

        /// <summary>
        /// Reverses EncString only for text made with EncKey, using the same salt rule and
        /// derivation, then UTF-16 decoding. Input that is not Base64 throws from FromBase64String.
        /// </summary>
        public string DecString(string text)
        {
            byte[] cipherTextBytesWithSaltAndIv = Convert.FromBase64String(text);
            byte[] saltStringBytes = System.Text.Encoding.ASCII.GetBytes(EncKey.Length.ToString());
            System.Security.Cryptography.PasswordDeriveBytes password = new System.Security.Cryptography.PasswordDeriveBytes(EncKey, saltStringBytes);
            System.Security.Cryptography.Rijndael symmetricKey = System.Security.Cryptography.Rijndael.Create();
            symmetricKey.Key = password.GetBytes(32);
            symmetricKey.IV = password.GetBytes(16);

            System.Security.Cryptography.ICryptoTransform decryptor = symmetricKey.CreateDecryptor(symmetricKey.Key, symmetricKey.IV);

            System.IO.MemoryStream memoryStream = new System.IO.MemoryStream(cipherTextBytesWithSaltAndIv);
            System.Security.Cryptography.CryptoStream cryptoStream = new System.Security.Cryptography.CryptoStream(memoryStream, decryptor, System.Security.Cryptography.CryptoStreamMode.Read);
            // Decrypts into the input buffer, which is large enough because the plaintext is never
            // longer than the ciphertext. Only decryptedByteCount bytes are decoded below.
            int decryptedByteCount = cryptoStream.Read(cipherTextBytesWithSaltAndIv, 0, cipherTextBytesWithSaltAndIv.Length);
            memoryStream.Close();
            // An error on closing the crypto stream is logged, and the bytes already read are
            // still decoded.
            try
            {
                cryptoStream.Close();
            }
            catch (Exception e) { Logger.Error(e.Message); }
            string plainText = System.Text.Encoding.Unicode.GetString(cipherTextBytesWithSaltAndIv, 0, decryptedByteCount);
            return plainText;
        }
        /// <summary>
        /// Same as EncString called with its default key literal.
        /// </summary>
        public string Enc(String text)
        {
            return EncString(text, "ENCRYPTION_KEY_PLACEHOLDER");
        }

		/// <summary>
		/// sql용 date
		/// </summary>
		protected DateTime ToDate(String d)
		{
			return Convert.ToDateTime(d);
		}

		//일의 마지막 시각 매기기
		protected DateTime LastTime(DateTime dt)
		{
			// Keeps the date and sets the time to 23:59:59.
			return Convert.ToDateTime(dt.ToString("yyyy-MM-dd 23:59:59"));
		}

		protected long? SetNullFile(long? fgno)
		{
			// Null, 0 and negative file group numbers all become null.
			return ((fgno??0) < 1) ? null : fgno;
		}
		protected string ExamSaveValid(int exno)
		{
			// Returns the "_hide" suffix when the query counts more than 0, else an empty string.
			// The three methods below apply the same rule to their own queries.
			return Dao.Get<int>("cm.exsave.valid", exno).First() > 0 ? "_hide" : "";
		}
		protected string SDSaveValid(int sdno)
		{
			return Dao.Get<int>("cm.sdsave.valid", sdno).First() > 0 ? "_hide" : "";
		}
		protected string RSSaveValid(int rsno)
		{
			return Dao.Get<int>("cm.rssave.valid", rsno).First() > 0 ? "_hide" : "";
		}
		protected string RSCSaveValid(int rscno)
		{
			return Dao.Get<int>("cm.rscsave.valid", rscno).First() > 0 ? "_hide" : "";
		}
		protected int ExamQuestionCount(long qno)
		{
			return Dao.Get<int>("cm.questionusings", qno).First();
		}
		protected string CookieGet(string cid, string dv)
		{
			var ck = Request.Cookies[cid];
			if (ck != null)
			{
				return ck.Value;
			}
			return dv;
		}
		/// <summary>
		/// Reuses the request's cookie object when there is one, sets the value and an expiry that
		/// many days ahead, and adds it to the response either way.
		/// </summary>
		protected void CookieSet(string cid, string v, int days = 1)
		{
			var ck = Request.Cookies[cid];
			if (ck == null)
			{
				ck = new HttpCookie(cid);
				ck.Value = v;
				ck.Expires = DateTime.Now.AddDays(days);
				Response.Cookies.Add(ck);
			}
			else
			{
				ck.Value = v;
				ck.Expires = DateTime.Now.AddDays(days);
				Response.Cookies.Add(ck);
			}
		}
		//관련 쿠키 모두 지우기
		protected void CookieClear(string cid = null, bool myHttpContext = false)
		{
			// Same area-based cookie names as GoLogin.
			var suiid = TopMenuNo == 1 ? SUI : SUIF;
			var suitid = TopMenuNo == 1 ? SUIT : SUIFT;
			// With no cid, or with myHttpContext set, signs the user out. The user number becomes
			// 0 in SUserInfo and ViewBag, and the two area cookies plus SUIFCROOM and SUIFTCROOM
			// are blanked and expired a day back.
			if (myHttpContext || cid == null)
			{
				ViewBag.SSUserNo=SUserInfo.UserNo = 0;
				if (Request.Cookies[suiid] != null)
				{
					Response.Cookies[suiid].Value = null;
				}
				if (Request.Cookies[suitid] != null)
				{
					Response.Cookies[suitid].Value = null;
				}
				if (Request.Cookies[SUIFCROOM] != null)
				{
					Response.Cookies[SUIFCROOM].Value = null;
				}
				if (Request.Cookies[SUIFTCROOM] != null)
				{
					Response.Cookies[SUIFTCROOM].Value = null;
				}
				// Indexing Response.Cookies creates a missing cookie, so all four expired cookies
				// are sent even when the request lacked them.
				Response.Cookies[suiid].Expires = DateTime.Now.AddDays(-1d);
				Response.Cookies[suitid].Expires = DateTime.Now.AddDays(-1d);
				Response.Cookies[SUIFCROOM].Expires = DateTime.Now.AddDays(-1d);
				Response.Cookies[SUIFTCROOM].Expires = DateTime.Now.AddDays(-1d);

			}
			else
			{
				// Otherwise only the named cookie is expired, and only if the request carried it.
				var ck = Request.Cookies[cid];
				if (ck != null)
				{
					ck.Value = null;
					ck.Expires = DateTime.Now.AddDays(-1d);
					Response.Cookies.Add(ck);
				}
			}
		}

		protected bool HasFile(HttpFileCollectionBase hfb)
		{
			for (int i = 0; i < hfb.Count; i++)
			{
				if (!string.IsNullOrEmpty(hfb[i].FileName))
				{
					return true;
				}
			}
			return false;
		}

		//파일 구하기
		protected IList<File> GetFiles(Int64 fgno)
		{
			return Dao.GetFiles(fgno);
        }

		protected IList<File> GetFiles(string fgnos)
		{
			return Dao.GetFiles(fgnos);
        }

		/// <summary>
		/// Parses "a:1;b:2" into a Hashtable of strings. An item with no colon throws
		/// IndexOutOfRangeException, and a repeated key throws ArgumentException.
		/// </summary>
		protected Hashtable HT(string htv)
		{
			Hashtable ht = new Hashtable();
			foreach (var item in htv.Split(';'))
			{
				ht.Add(item.Split(':')[0], item.Split(':')[1]);
			}
			return ht;
		}
		//액션 로그 남기기
		protected int LogSet(ActLog log)
		{
			// Never throws. A failed save goes to SetError, and if that fails too, both messages
			// go to Logger; any failure returns 0.
			try
			{
				return Dao.Save<ActLog>("cm.actlog.set", log);
			}
			catch (Exception e)
			{
				try
				{
					SetError("logset:" + e.Message);
				}
				catch(Exception e2)
				{
					Logger.Error(e.Message + e2.Message, e);
				}
			}
			return 0;
        }
		//인증 로그 남기기
		//인증되면서 넣는 로그
		public int AuthSet(AuthLog log)
		{
			try
			{
				// Auth-type entries use cm.authlog.set2, and the rest use cm.authlog.set. Errors
				// are handled as in LogSet.
				if (log.logtype == (int)AuthType.Auth)
				{
					return Dao.Save<AuthLog>("cm.authlog.set2", log);
				}
				return Dao.Save<AuthLog>("cm.authlog.set", log);
			}
			catch (Exception e)
			{
				try {
					SetError("authlogset:" + e.Message);
				}
				catch(Exception e2)
				{
					Logger.Error(e.Message + e2.Message, e);
				}
			}
			return 0;
		}

		protected bool FrontMenu(string fmtype)
		{
			System.IO.StreamReader rdr = null;
			System.Net.WebRequest req;
			System.IO.Stream reqStream = null;
			System.Net.WebResponse resp = null;
			// Posts a fixed body to /Open/{fmtype}: once to fronturl on staging (isstaging 1),
			// otherwise to every IP in the semicolon-separated adminips. Errors go to SetError and
			// the open streams are closed. In the loop, a failure makes the result false, but the
			// remaining hosts are still called.
			if (GetConfig("isstaging") == "1")
			{
				try
				{
					req = System.Net.WebRequest.Create(GetConfig("fronturl").Replace("https://", "http://") + "/Open/"+fmtype);
					req.Method = "POST";

					string parameter = "This is a test that posts this string to a Web server.";

					byte[] bytes = System.Text.Encoding.UTF8.GetBytes(parameter);

					req.ContentType = "application/x-www-form-urlencoded";
					req.ContentLength = bytes.Length;

					reqStream = req.GetRequestStream();
					reqStream.Write(bytes, 0, bytes.Length);
					reqStream.Close();
					resp = req.GetResponse();
					reqStream = resp.GetResponseStream();
					rdr = new System.IO.StreamReader(reqStream);
					rdr.ReadToEnd();

					rdr.Close();
					reqStream.Close();
					resp.Close();
					return true;

				}
				catch (Exception err)
				{
					SetError("FrontMemnu():" + Request.Url?.ToString()+":"+err.Message + err.StackTrace);
					if (rdr != null)
					{
						rdr.Close();
					}
					if (reqStream != null)
					{
						reqStream.Close();
					}
					if (resp != null)
					{
						resp.Close();
					}
					return false;
				}
			}
			else
			{
				bool fls = true;
				foreach(var ip in GetConfig("adminips").Split(';'))
				{
					try
					{
						req = System.Net.WebRequest.Create("http://" + ip + "/Open/" + fmtype);
						req.Method = "POST";

						string parameter = "This is a test that posts this string to a Web server.";

						byte[] bytes = System.Text.Encoding.UTF8.GetBytes(parameter);

						req.ContentType = "application/x-www-form-urlencoded";
						req.ContentLength = bytes.Length;

						reqStream = req.GetRequestStream();
						reqStream.Write(bytes, 0, bytes.Length);
						reqStream.Close();
						resp = req.GetResponse();
						reqStream = resp.GetResponseStream();
						rdr = new System.IO.StreamReader(reqStream);
						rdr.ReadToEnd();

						rdr.Close();
						reqStream.Close();
						resp.Close();
					}
					catch (Exception err)
					{
						SetError("FrontMemnu():" + Request.Url?.ToString() + ":" + err.Message + err.StackTrace);
						if (rdr != null)
						{
							rdr.Close();
						}
						if (reqStream != null)
						{
							reqStream.Close();
						}
						if (resp != null)
						{
							resp.Close();
						}
						fls = false;
					}
				}
                return fls;
			}
		}
		/// <summary>
		/// 업로드하지 않는 확장자 : files the web server would run as code (ASP.NET pages, handlers, services, settings)
		/// </summary>
		protected static readonly string[] ServerExts = { ".asp", ".asa", ".aspx", ".asax", ".ascx", ".ashx", ".asmx", ".axd", ".cshtml", ".vbhtml", ".config", ".svc" };
		/// <summary>
		/// Compares the lower-cased extension, so "a.ASPX" matches. A name with no extension gives
		/// "" and passes.
		/// </summary>
		protected static bool IsServerExt(string fileName)
		{
			return ServerExts.Contains(System.IO.Path.GetExtension(fileName).ToLowerInvariant());
		}
		/// <summary>
		/// 파일 등록
		/// </summary>
		protected Int64? SetFile2(HttpFileCollectionBase files, Int64 fgno, string tablename, string columnname, out Int64 fileno)
		{
			// Drops inputs with no file chosen before passing the rest on.
			IList<HttpPostedFileBase> newFiles = new List<HttpPostedFileBase>();
			for (var i = 0; i < files.Count; i++)
			{
				if (!string.IsNullOrEmpty(files[i].FileName))
				{
					newFiles.Add(files[i]);
				}
			}
			return SetFile2(newFiles, fgno, tablename, columnname, out fileno);
		}
		protected Int64? SetFile2(IList<HttpPostedFileBase> upFiles, Int64 fgno, string tablename, string columnname, out Int64 fileno)
		{
			try
			{
				int fileCount = upFiles.Count;

				// With no files, fileno is 0 and null is returned, with nothing written.
				if (fileCount < 1)
				{
					fileno = 0;
					return null;
				}

				File file = new File()
				{
					fgno = fgno,
					tablename = tablename,
					columnname = columnname,

					uno = SUserInfo.UserNo,
					uip = GetUserIP(),

				};

				file.Files = new List<File>();

				string month = DateTime.Now.ToString("yyyyMM");


				// Files go under Model.Base.Files/yyyyMM/tablename, created on first use.
				if (!System.IO.Directory.Exists(Server.MapPath(string.Format("{0}\\{1}\\{2}", Model.Base.Files, month, tablename))))
				{
					System.IO.Directory.CreateDirectory(Server.MapPath(string.Format("{0}\\{1}\\{2}", Model.Base.Files, month, tablename)));
				}
				int totalSize = 0;
				for (int i = 0; i < fileCount; i++)
				{
					// Files with an empty name or a server extension are skipped. The name is cut
					// after the last backslash, so a full client path reduces to the file name.
					if (!string.IsNullOrEmpty(upFiles[i].FileName) && !IsServerExt(upFiles[i].FileName.Split('\\').Last()))
					{
						totalSize += upFiles[i].ContentLength;
						string fileExt = System.IO.Path.GetExtension(upFiles[i].FileName.Split('\\').Last());
						// The stored name joins the time to the millisecond, the user number and
						// the loop index, so user 42's second file report.pdf ends in "_42_1.pdf".
						// The index keeps names apart within one call.
						string fileUrl = string.Format(@"\{0}\{1}\{2}_{3}{4}", month, tablename, DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + SUserInfo.UserNo, i, fileExt);

						upFiles[i].SaveAs(Server.MapPath(Model.Base.Files + fileUrl));

						file.Files.Add(new File()
						{
							orgname = upFiles[i].FileName.Split('\\').Last(),
							fileurl = fileUrl.Replace("\\", "/"),
							filesize = upFiles[i].ContentLength,
							extension = fileExt.Replace(".", ""),
						});
					}
				}
				// Runs only when at least one file was saved. A group is inserted first if fgno is
				// below 1, and the files are recorded only if fgno is then positive.
				if (file.Files.Count() > 0)
				{
					if (file.fgno < 1)
					{
						Dao.Insert<File>("sys.filegroup.insert", file);
					}
					if (file.fgno > 0)
					{
						//filegroup에 넣으면서 fileno 받아오기
						Dao.Insert<File>("sys.filegroup.savereturn", file);

						// Success needs fileno set above 0 on file. Otherwise, and on any logged
						// exception, the result is null with fileno 0.
						if (file.fileno > 0)
						{
							fileno = file.fileno;
							return file.fgno;
						}
					}
				}
				fileno = 0;
				return null;
			}
			catch (Exception e)
			{
				Logger.TryError(e.Message, e);
				fileno = 0;
				return null;
			}
		}

		/// <summary>
		/// Filters files the same way as SetFile2, then passes them to the SetFile overload that
		/// takes a list.
		/// </summary>
		protected Int64? SetFile(HttpFileCollectionBase files, Int64 fgno, string tablename, string columnname = "..", int fseq = 1, string FGKey = "XX")
		{
			IList<HttpPostedFileBase> newFiles = new List<HttpPostedFileBase>();
			for (var i = 0; i < files.Count; i++)
			{
				if (!string.IsNullOrEmpty(files[i].FileName))
				{
					newFiles.Add(files[i]);
				}
			}
			return SetFile(newFiles, fgno, tablename, columnname, fseq, FGKey);
		}
		
		#endregion
	}
}
