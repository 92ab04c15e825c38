using System.Security.Cryptography;
using System.Text;

namespace GARVEDOR.Base.Lib
{
	/// <summary>
	/// SHA-256 digest as stored in users.userpass: the UTF-8 bytes of the text, hashed with the
	/// framework's SHA256, written as 64 lowercase hex characters. Stands in for the KISA reference
	/// SHA-256 code (same digest).
	/// </summary>
	public static class KISA_SHA256
	{
		public static string SHA256Hash(string s)
		{
			byte[] data = Encoding.UTF8.GetBytes(s ?? "");
			byte[] hash;
			using (SHA256 sha = SHA256.Create())
			{
				hash = sha.ComputeHash(data);
			}
			StringBuilder sb = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash)
			{
				sb.Append(b.ToString("x2"));
			}
			return sb.ToString();
		}
	}
}
