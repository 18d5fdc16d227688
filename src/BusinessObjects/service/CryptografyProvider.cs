/*
 * Hashes the UTF-8 bytes of a text with MD5 and returns the digest as 32 lowercase hexadecimal
 * characters.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace BusinessObjects.service
{
	public static class CryptografyProvider
	{
		public static string asMD5(string texto)
		{
			using (MD5 md5 = MD5.Create())
				return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(texto)).Select(b => b.ToString("x2")));
		}
	}
}
