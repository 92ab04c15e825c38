using GARVEDOR.Dao;
using GARVEDOR.Model;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Configuration;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Configuration;
using System.Web.Mvc;
using System.Web.Script.Serialization;
using GARVEDOR.Base.Popbill;
using ICSharpCode.SharpZipLib.Zip;
using MySql.Data.MySqlClient;

namespace GARVEDOR.Base
{
    public partial class BaseController : Controller
    {
        /// <summary>
        /// Records the full URL plus the posted form fields (FormForLog: no passwords, cookies or
        /// server variables), so the stored text can grow large.
        /// </summary>
        private async Task LogPageFullUrlAsync() { // 1. Pagelog 기록
            Console.WriteLine(await Dao.Log(  // 1. Pagelog 기록
                new PageLog
                {
                    uno = SUserInfo.UserNo,  // 2. 사용자 정보
                    uip = GetUserIP(),   // 3. IP정보
                    logsite = 1,     // 4. 로그사이트 구분
                    loginfo = Request.Url.ToString() + FormForLog()
                }));
        }
        /// <summary>
        /// The posted form fields as name=value pairs for a log, leaving out those whose name holds
        /// "pw" or "pass" (passwords).
        /// </summary>
        private string FormForLog()
        {
            return string.Join("&", Request.Form.AllKeys.Where(k => k != null && k.IndexOf("pw", StringComparison.OrdinalIgnoreCase) < 0 && k.IndexOf("pass", StringComparison.OrdinalIgnoreCase) < 0).Select(k => k + "=" + Request.Form[k]));
        }
        /// <summary>
        /// Records only the path and query string, unlike the full-URL variant that appends the
        /// form fields.
        /// </summary>
        private async Task LogPagePathAsync() { // 1. Pagelog 기록
            Console.WriteLine(await Dao.Log(  // 1. Pagelog 기록
                new PageLog
                {
                    uno = SUserInfo.UserNo,  // 2. 사용자 정보
                    uip = GetUserIP(),   // 3. IP정보
                    logsite = 1,     // 4. 로그사이트 구분
                    loginfo = Request.Url.PathAndQuery
                }));
        }

		#region json, values
		public JsonResult JsonOK(string rtn)
		{
			return JsonOK(rtn, false);
		}
		public bool IsEmail(string email)
		{
			if (string.IsNullOrEmpty(email))
			{
				return false;
			}
			return Regex.IsMatch(email, @"^[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}$");
		}
		/// <summary>
		/// 등록/수정 구분 : statement suffix "in" for a new row (no &lt; 1), else "up"
		/// </summary>
		protected string GetIU(int no)
		{
			return no < 1 ? "in" : "up";
		}
		public long GetInt64(object o)
		{
			if (o == null || o.ToString().Trim() == "")
			{
				return 0;
			}
			else
			{
				long t = 0;
				if (!long.TryParse(o.ToString(), out t))
				{
					return 0;
				}
				return t;
			}
		}
		public double GetDouble(object o)
		{
			if (o == null || o.ToString().Trim() == "")
			{
				return 0;
			}
			else
			{
				if (o is double)
				{
					return (double)o;
				}
				double t = 0;
				if (!double.TryParse(o.ToString().Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out t) || double.IsNaN(t) || double.IsInfinity(t))
				{
					return 0;
				}
				return t;
			}
		}
		/// <summary>
		/// 6자리 난수 (100000 ~ 999999)
		/// </summary>
		protected int GetRand()
		{
			byte[] rb = new byte[4];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(rb);
			}
			return 100000 + (int)(BitConverter.ToUInt32(rb, 0) % 900000u);
		}
		/// <summary>
		/// html 태그 제거 : script/style blocks dropped, line breaks and tags become spaces, entities decoded
		/// </summary>
		public static string StripHtml(string html)
		{
			if (string.IsNullOrEmpty(html))
			{
				return "";
			}
			string s = Regex.Replace(html, @"<(script|style)[^>]*>.*?</\1\s*>", " ", RegexOptions.IgnoreCase | RegexOptions.Singleline);
			s = Regex.Replace(s, @"<br\s*/?>", " ", RegexOptions.IgnoreCase);
			s = Regex.Replace(s, @"<[^>]*>", "");
			s = HttpUtility.HtmlDecode(s);
			s = Regex.Replace(s, @"[ \t\u00A0]{2,}", " ");
			return s.Trim();
		}
		#endregion

		#region files

		/// <summary>
		/// 파일 등록 : saves the uploaded files under Model.Base.Files/yyyyMM/tbl (subject files under
		/// .../tbl/cmno), adds them to file group fgno (a new group when fgno &lt; 1 or isNewGroup)
		/// and returns the group number; the existing fgno (or null) when nothing was saved.
		/// isNewGroup : start a new group instead of adding to fgno (the new files replace the old ones for the caller's column).
		/// isSubject : a learner's submission (lectsd); the owner userno is kept in File.cno (DownFile checks it) and in the stored file name.
		/// orgType : first sequence number in the stored file names.
		/// </summary>
		protected long? SetFile(IList<HttpPostedFileBase> files, long fgno, string tbl, string fld = "..", int orgType = 1, string FGKey = "XX", bool isNewGroup = false, bool isSubject = false, int? cmno = null, int? userno = null)
		{
			long? keep = fgno > 0 ? fgno : (long?)null;
			try
			{
				IList<HttpPostedFileBase> upFiles = (files ?? new List<HttpPostedFileBase>()).Where(w => w != null && !string.IsNullOrEmpty(w.FileName) && !IsServerExt(w.FileName)).ToList();
				if (upFiles.Count < 1)
				{
					return keep;
				}

				int owner = userno ?? SUserInfo.UserNo;
				File file = new File()
				{
					fgno = isNewGroup ? 0 : fgno,
					tablename = tbl,
					columnname = fld,
					cno = owner,
					uno = SUserInfo.UserNo,
					uip = GetUserIP(),
					Files = new List<File>()
				};

				string month = DateTime.Now.ToString("yyyyMM");
				string folder = string.Format("/{0}/{1}", month, tbl);
				if (isSubject && cmno.GetValueOrDefault() > 0)
				{
					folder += "/" + cmno.Value;
				}
				string physicalFolder = Server.MapPath(Model.Base.Files + folder);
				if (!System.IO.Directory.Exists(physicalFolder))
				{
					System.IO.Directory.CreateDirectory(physicalFolder);
				}

				string stamp = DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + owner;
				for (int i = 0; i < upFiles.Count; i++)
				{
					string orgname = upFiles[i].FileName.Replace("\\", "/").Split('/').Last();
					string fileExt = System.IO.Path.GetExtension(orgname).ToLowerInvariant();
					string fileUrl = string.Format("{0}/{1}_{2}{3}", folder, stamp, orgType + i, fileExt);
					for (int n = 1; System.IO.File.Exists(Server.MapPath(Model.Base.Files + fileUrl)); n++)
					{
						fileUrl = string.Format("{0}/{1}_{2}_{3}{4}", folder, stamp, orgType + i, n, fileExt);
					}

					upFiles[i].SaveAs(Server.MapPath(Model.Base.Files + fileUrl));

					file.Files.Add(new File()
					{
						orgname = orgname,
						fileurl = fileUrl,
						filesize = upFiles[i].ContentLength,
						extension = fileExt.Replace(".", ""),
						cno = owner,
						uno = file.uno,
						uip = file.uip
					});
				}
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
						return file.fgno;
					}
				}
				return keep;
			}
			catch (Exception e)
			{
				Logger.TryError("SetFile(" + tbl + "." + fld + "):" + e.Message, e);
				return keep;
			}
		}

		/// <summary>
		/// Mono's System.Web has no HttpFileCollectionBase.GetMultiple (it throws NotImplementedException), which the
		/// upload jobs call on Request.Files: the request is served through wrappers whose Files has it.
		/// </summary>
		protected override void Initialize(System.Web.Routing.RequestContext requestContext)
		{
			base.Initialize(System.Web.HttpContext.Current == null ? requestContext : new System.Web.Routing.RequestContext(new UploadContext(System.Web.HttpContext.Current), requestContext.RouteData));
		}
		class UploadContext : HttpContextWrapper
		{
			readonly HttpRequestBase request;
			public UploadContext(HttpContext c) : base(c) { request = new UploadRequest(c.Request); }
			public override HttpRequestBase Request { get { return request; } }
		}
		class UploadRequest : HttpRequestWrapper
		{
			readonly HttpFileCollectionBase files;
			public UploadRequest(HttpRequest r) : base(r) { files = new UploadFiles(r.Files); }
			public override HttpFileCollectionBase Files { get { return files; } }
		}
		class UploadFiles : HttpFileCollectionWrapper
		{
			public UploadFiles(HttpFileCollection f) : base(f) { }
			public override IList<HttpPostedFileBase> GetMultiple(string name)
			{
				return Enumerable.Range(0, Count).Where(i => string.Equals(AllKeys[i], name, StringComparison.OrdinalIgnoreCase)).Select(i => this[i]).ToList();
			}
		}

		/// <summary>
		/// 파일 묶기 : writes the files into the zip at zipFilePath (a site path, mapped with Server.MapPath),
		/// each under its orgname, read from fileurl (a path on disk). Missing files are skipped; false
		/// when none could be added.
		/// </summary>
		protected bool ZipFiles(IList<GARVEDOR.Model.File> files, string zipFilePath)
		{
			if (files == null || files.Count < 1 || string.IsNullOrEmpty(zipFilePath))
			{
				return false;
			}
			string zipPath = null;
			try
			{
				zipPath = Server.MapPath(zipFilePath);
				string dir = System.IO.Path.GetDirectoryName(zipPath);
				if (!System.IO.Directory.Exists(dir))
				{
					System.IO.Directory.CreateDirectory(dir);
				}
				int added = 0;
				HashSet<string> names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				using (System.IO.FileStream fs = System.IO.File.Create(zipPath))
				using (ZipOutputStream zip = new ZipOutputStream(fs))
				{
					zip.SetLevel(6);
					foreach (var f in files)
					{
						string src = f?.fileurl;
						if (string.IsNullOrEmpty(src) || !System.IO.File.Exists(src))
						{
							Logger.Warn("ZipFiles: no file " + src);
							continue;
						}
						string name = (string.IsNullOrEmpty(f.orgname) ? System.IO.Path.GetFileName(src) : f.orgname).Replace("\\", "/").Split('/').Last();
						string baseName = System.IO.Path.GetFileNameWithoutExtension(name), ext = System.IO.Path.GetExtension(name);
						for (int n = 1; !names.Add(name); n++)
						{
							name = string.Format("{0}({1}){2}", baseName, n, ext);
						}
						System.IO.FileInfo fi = new System.IO.FileInfo(src);
						ZipEntry entry = new ZipEntry(name)
						{
							DateTime = fi.LastWriteTime,
							Size = fi.Length,
							IsUnicodeText = true
						};
						zip.PutNextEntry(entry);
						using (System.IO.FileStream input = System.IO.File.OpenRead(src))
						{
							input.CopyTo(zip);
						}
						zip.CloseEntry();
						added++;
					}
					zip.Finish();
				}
				if (added < 1)
				{
					System.IO.File.Delete(zipPath);
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				Logger.TryError("ZipFiles(" + zipFilePath + "):" + e.Message, e);
				try
				{
					if (zipPath != null && System.IO.File.Exists(zipPath))
					{
						System.IO.File.Delete(zipPath);
					}
				}
				catch (Exception) { }
				return false;
			}
		}
		#endregion

		#region http
		/// <summary>
		/// POSTs jsonBody on the prepared request (method/content type default to POST/application/json)
		/// and returns the response body. A failed call returns "nptecherr:" + the error body (or the
		/// message when there is none): the talk callers test StartsWith("nptecherr:").
		/// </summary>
		protected string ApiCall(HttpWebRequest request, string jsonBody)
		{
			try
			{
				if (string.IsNullOrEmpty(request.Method) || "GET".Equals(request.Method, StringComparison.OrdinalIgnoreCase))
				{
					request.Method = "POST";
				}
				if (string.IsNullOrEmpty(request.ContentType))
				{
					request.ContentType = "application/json";
				}
				byte[] bytes = Encoding.UTF8.GetBytes(jsonBody ?? "");
				request.ContentLength = bytes.Length;
				using (System.IO.Stream rs = request.GetRequestStream())
				{
					rs.Write(bytes, 0, bytes.Length);
				}
				using (WebResponse resp = request.GetResponse())
				using (System.IO.StreamReader rdr = new System.IO.StreamReader(resp.GetResponseStream(), Encoding.UTF8))
				{
					return rdr.ReadToEnd();
				}
			}
			catch (WebException e)
			{
				string body = null;
				try
				{
					if (e.Response != null)
					{
						using (System.IO.StreamReader rdr = new System.IO.StreamReader(e.Response.GetResponseStream(), Encoding.UTF8))
						{
							body = rdr.ReadToEnd();
						}
						e.Response.Close();
					}
				}
				catch (Exception) { }
				Logger.TryError("ApiCall(" + request.RequestUri + "):" + e.Message + " " + body, e);
				return "nptecherr:" + (string.IsNullOrEmpty(body) ? e.Message : body);
			}
			catch (Exception e)
			{
				Logger.TryError("ApiCall(" + request?.RequestUri + "):" + e.Message, e);
				return "nptecherr:" + e.Message;
			}
		}
		#endregion

		#region mail
		/// <summary>
		/// 메일 발송 : account = SMTP host, port, sendMail/sendMailPw = sender address and SMTP login.
		/// When Web.config system.net/mailSettings/smtp has deliveryMethod="SpecifiedPickupDirectory", the
		/// mail is written as .eml into its pickupDirectoryLocation (absolute, or "~/..." for a site path)
		/// and the host settings are not used. HTML body, reply-to, attachment when attachPath is set.
		/// rowId and logKey go into the X-Row-Id / X-Log-Key headers and the error log.
		/// 1 = sent, 0 = failed.
		/// </summary>
		protected int SendEmail(string account, int port, string sendMail, string sendMailPw, int rowId, string toEmail, string replyEmail, string sendName, string title, string body, string attachPath, string logKey = null)
		{
			try
			{
				if (!IsEmail(toEmail))
				{
					Logger.Warn("SendEmail: bad address " + toEmail + " (" + rowId + ":" + logKey + ")");
					return 0;
				}
				string from = IsEmail(sendMail) ? sendMail : IsEmail(replyEmail) ? replyEmail : null;
				if (from == null)
				{
					Logger.Warn("SendEmail: no sender address (" + rowId + ":" + logKey + ")");
					return 0;
				}
				using (MailMessage msg = new MailMessage())
				{
					msg.From = new MailAddress(from, sendName ?? "", Encoding.UTF8);
					msg.To.Add(new MailAddress(toEmail));
					if (IsEmail(replyEmail))
					{
						msg.ReplyToList.Add(new MailAddress(replyEmail));
						if (Type.GetType("Mono.Runtime") != null)
						{
							//Mono writes Reply-To only from the headers
							msg.Headers.Add("Reply-To", replyEmail);
						}
					}
					msg.Subject = (title ?? "").Replace("\r", " ").Replace("\n", " ");
					msg.SubjectEncoding = Encoding.UTF8;
					msg.Body = body ?? "";
					msg.BodyEncoding = Encoding.UTF8;
					msg.IsBodyHtml = true;
					msg.Headers.Add("X-Row-Id", rowId.ToString());
					if (!string.IsNullOrEmpty(logKey))
					{
						msg.Headers.Add("X-Log-Key", logKey.Replace("\r", "").Replace("\n", ""));
					}
					if (!string.IsNullOrEmpty(attachPath))
					{
						Attachment att = new Attachment(attachPath);
						att.NameEncoding = Encoding.UTF8;
						msg.Attachments.Add(att);
					}
					using (SmtpClient client = new SmtpClient())
					{
						string pickupDir = client.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory ? client.PickupDirectoryLocation : null;
						if (string.IsNullOrEmpty(pickupDir))
						{
							//Mono's SmtpClient() does not take deliveryMethod/pickup directory from mailSettings
							SmtpSection smtp = WebConfigurationManager.GetSection("system.net/mailSettings/smtp") as SmtpSection;
							if (smtp != null && smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory && smtp.SpecifiedPickupDirectory != null)
							{
								pickupDir = smtp.SpecifiedPickupDirectory.PickupDirectoryLocation;
							}
						}
						if (!string.IsNullOrEmpty(pickupDir))
						{
							if (pickupDir.StartsWith("~"))
							{
								pickupDir = Server.MapPath(pickupDir);
							}
							if (!System.IO.Directory.Exists(pickupDir))
							{
								System.IO.Directory.CreateDirectory(pickupDir);
							}
							client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
							client.PickupDirectoryLocation = pickupDir;
						}
						else if (!string.IsNullOrEmpty(account))
						{
							client.DeliveryMethod = SmtpDeliveryMethod.Network;
							client.Host = account;
							client.Port = port > 0 ? port : 25;
							client.EnableSsl = port == 587 || port == 465;
							if (!string.IsNullOrEmpty(sendMail))
							{
								client.Credentials = new NetworkCredential(sendMail, sendMailPw ?? "");
							}
						}
						client.Send(msg);
					}
				}
				return 1;
			}
			catch (Exception e)
			{
				Logger.TryError("SendEmail(" + rowId + ":" + logKey + ") to " + toEmail + ":" + e.Message, e);
				return 0;
			}
		}

		/// <summary>
		/// 템플릿 메일 : body = ~/App_Data/MailTemplate/{templateNo}.html with {0}, {1}... replaced by values
		/// (one pass, other braces untouched); sent through the masteremail account
		/// (reply;host;port;sender;password) with fromEmail as reply-to and fromName as sender name.
		/// </summary>
		protected int SendMailTemplate(string templateNo, string fromEmail, string fromName, string toEmail, string subject, string[] values, string attachPath = "")
		{
			try
			{
				string path = Server.MapPath("~/App_Data/MailTemplate/" + templateNo + ".html");
				string body = System.IO.File.ReadAllText(path, Encoding.UTF8);
				body = Regex.Replace(body, @"\{(\d{1,4})\}", m =>
				{
					int i = int.Parse(m.Groups[1].Value);
					return values != null && i < values.Length ? (values[i] ?? "") : m.Value;
				});
				string[] master = (GetConfig("masteremail") ?? "").Split(';');
				Func<int, string> part = i => i < master.Length ? master[i] : "";
				return SendEmail(part(1), GetInt(part(2)), part(3), part(4), 0, toEmail, fromEmail, fromName, subject, body, attachPath, "T:" + templateNo);
			}
			catch (Exception e)
			{
				Logger.TryError("SendMailTemplate(" + templateNo + ") to " + toEmail + ":" + e.Message, e);
				return 0;
			}
		}
		#endregion

		#region sms, talk
		/// <summary>
		/// SMS/LMS : one row per user (mobile, mcontents, title) into the SMS agent database
		/// (appSetting mtsdb, a MySQL connection string): mts_sms_msg when the text fits 90 bytes
		/// (EUC-KR) else mts_mms_msg (tran_type 4, title as subject); smstype "L"/"M" forces LMS.
		/// Callback number: appSetting mtssendnum. Each user's isok becomes 1 (queued), 0 (failed,
		/// message = error) or -1 (no mobile).
		/// </summary>
		protected void SaveSmsMulti(IList<MemoUser> users)
		{
			InsertSms(users, null);
		}

		/// <summary>
		/// SMS 한건 : callback null = appSetting mtssendnum, subject null = none (used when the text goes as LMS).
		/// </summary>
		protected void SendSms(string callback, string mobile, string subject, string message)
		{
			InsertSms(new List<MemoUser>() { new MemoUser() { userno = SUserInfo.UserNo, mobile = mobile, title = subject, mcontents = message, smstype = "S", isok = 1 } }, callback);
		}

		private void InsertSms(IList<MemoUser> users, string callback)
		{
			if (users == null || users.Count < 1)
			{
				return;
			}
			callback = Regex.Replace(callback ?? GetConfig("mtssendnum") ?? "", @"[^0-9]", "");
			try
			{
				using (MySqlConnection conn = new MySqlConnection(GetConfig("mtsdb")))
				{
					conn.Open();
					foreach (var u in users)
					{
						string phone = Regex.Replace(u.mobile ?? "", @"[^0-9]", "");
						if (phone == "")
						{
							u.isok = -1;
							continue;
						}
						string msg = u.mcontents ?? "";
						msg = msg.Length > 1000 ? msg.Substring(0, 1000) : msg;
						bool lms = "L".Equals(u.smstype, StringComparison.OrdinalIgnoreCase) || "M".Equals(u.smstype, StringComparison.OrdinalIgnoreCase) || EucKrLength(msg) > 90;
						try
						{
							using (MySqlCommand cmd = new MySqlCommand(lms
								? "insert into mts_mms_msg(tran_phone,tran_callback,tran_subject,tran_msg,tran_date,tran_type,tran_etc2) values(@phone,@callback,@subject,@msg,now(),4,@userno)"
								: "insert into mts_sms_msg(tran_phone,tran_callback,tran_msg,tran_date,tran_type,tran_etc2) values(@phone,@callback,@msg,now(),0,@userno)", conn))
							{
								cmd.Parameters.AddWithValue("@phone", phone);
								cmd.Parameters.AddWithValue("@callback", callback);
								cmd.Parameters.AddWithValue("@msg", msg);
								cmd.Parameters.AddWithValue("@userno", u.userno.ToString());
								if (lms)
								{
									string subject = u.title ?? "";
									cmd.Parameters.AddWithValue("@subject", subject.Length > 60 ? subject.Substring(0, 60) : subject);
								}
								cmd.ExecuteNonQuery();
							}
							u.isok = 1;
						}
						catch (Exception e)
						{
							Logger.TryError("SMS to " + phone + ":" + e.Message, e);
							u.isok = 0;
							u.message = e.Message;
						}
					}
				}
			}
			catch (Exception e)
			{
				Logger.TryError("SMS (mtsdb):" + e.Message, e);
				foreach (var u in users.Where(w => w.isok == 1))
				{
					u.isok = 0;
					u.message = e.Message;
				}
			}
		}

		//EUC-KR 바이트 수 : 1 byte for ASCII, 2 for anything else (Hangul, Hanja, symbols)
		private static int EucKrLength(string s)
		{
			int n = 0;
			foreach (char c in s ?? "")
			{
				n += c < 0x80 ? 1 : 2;
			}
			return n;
		}

		/// <summary>
		/// 알림톡 : sends each user's mcontents with template templateCode to the Alimtalk API
		/// (appSetting talk = "URL,...,...,...,key,profile": URL = send[0], header userid = send[4],
		/// profile = send[5]) and keeps the result on the user: isok 1 (sent), 0 (refused/failed),
		/// -1 (no mobile), -2 (API not reached), msgid, message. When the talk is not sent the
		/// message goes by SMS/LMS instead (SaveSmsMulti), so a code or notice still arrives.
		/// </summary>
		protected void SaveTalk(IList<MemoUser> users, string templateCode)
		{
			SendTalk(users, templateCode);
			var failed = (users ?? new List<MemoUser>()).Where(w => w.isok == 0 || w.isok == -2).ToList();
			if (failed.Count > 0)
			{
				var reasons = failed.ToDictionary(k => k, v => v.message);
				SaveSmsMulti(failed);
				foreach (var u in failed)
				{
					u.message = "talk:" + reasons[u] + (u.isok == 1 ? " / sms" : " / sms:" + u.message);
				}
			}
		}

		/// <summary>
		/// 알림톡 (no SMS fallback) : as SaveTalk, the result stays on each user.
		/// </summary>
		protected void Talk(IList<MemoUser> users, string templateCode)
		{
			SendTalk(users, templateCode);
		}

		private void SendTalk(IList<MemoUser> users, string templateCode)
		{
			if (users == null || users.Count < 1)
			{
				return;
			}
			string[] send = (GetConfig("talk") ?? "").Split(',');
			if (send.Length < 6 || string.IsNullOrEmpty(send[0]))
			{
				Logger.Warn("Talk: appSetting talk is not set (URL,...,...,...,key,profile)");
				foreach (var u in users)
				{
					u.isok = -2;
					u.message = "no talk setting";
				}
				return;
			}
			string apiURL = send[0].Trim();
			string iBotApiKey = send[4].Trim();
			string profile = send[5].Trim();

			var targets = new List<MemoUser>();
			foreach (var u in users)
			{
				if (string.IsNullOrEmpty(PhoneDigits(u.mobile)))
				{
					u.isok = -1;
					continue;
				}
				u.isok = 1;
				targets.Add(u);
			}
			JavaScriptSerializer js = new JavaScriptSerializer();
			for (int start = 0; start < targets.Count; start += 100)
			{
				var batch = targets.Skip(start).Take(100).ToList();
				var body = batch.Select(u => new Dictionary<string, object>()
				{
					{ "message_type", "AT" },
					{ "phn", PhoneDigits(u.mobile) },
					{ "profile", profile },
					{ "reserveDt", "00000000000000" },
					{ "msg", (u.mcontents ?? "").Length > 1000 ? u.mcontents.Substring(0, 1000) : (u.mcontents ?? "") },
					{ "tmplId", templateCode },
					{ "smsKind", "N" }
				}).ToList();

				string result;
				try
				{
					HttpWebRequest http = (HttpWebRequest)WebRequest.Create(apiURL);
					http.Method = "POST";
					http.ContentType = "application/json";
					http.Accept = "application/json";
					http.Headers.Add("userid", iBotApiKey);
					result = ApiCall(http, js.Serialize(body));
				}
				catch (Exception e)
				{
					result = "nptecherr:" + e.Message;
				}

				if (result.StartsWith("nptecherr:"))
				{
					foreach (var u in batch)
					{
						u.isok = -2;
						u.message = result.Substring("nptecherr:".Length);
					}
					continue;
				}
				try
				{
					var replies = js.Deserialize<TalkRtn[]>(result.TrimStart().StartsWith("[") ? result : "[" + result + "]") ?? new TalkRtn[0];
					var answered = new HashSet<MemoUser>();
					TalkRtn noData = null;
					foreach (TalkRtn d in replies)
					{
						if (d == null || d.data == null)
						{
							//답에 번호가 없으면 누구의 실패인지 모름 : applies to every user not answered by number
							noData = d ?? new TalkRtn() { code = "fail" };
							continue;
						}
						var user = batch.Where(w => !answered.Contains(w) && PhoneDigits(w.mobile) == PhoneDigits(d.data.phn)).FirstOrDefault();
						if (user != null)
						{
							answered.Add(user);
							user.msgid = d.data.msgid;
							user.message = d.message;
							user.isok = "fail".Equals((d.code ?? "").ToLower()) ? 0 : 1;
						}
					}
					if (noData != null)
					{
						foreach (var u in batch.Where(w => !answered.Contains(w)))
						{
							u.isok = 0;
							u.message = noData.message;
						}
					}
				}
				catch (Exception e)
				{
					Logger.TryError("Talk reply:" + result, e);
					foreach (var u in batch)
					{
						u.isok = 0;
						u.message = e.Message;
					}
				}
			}
		}

		//숫자만, 국가번호 82 는 0 으로
		private static string PhoneDigits(string mobile)
		{
			string p = Regex.Replace(mobile ?? "", @"[^0-9]", "");
			return p.StartsWith("82") && p.Length > 10 ? "0" + p.Substring(2) : p;
		}
		#endregion
    }    
}
