/*
 * Turns strings into hex digests: a PBKDF2 derivation with SHA-512, a SHA-256 hash and an MD5
 * hash.
 */
using System;
using System.Data;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace samane_send2
{
	internal class encrypt
	{
		private const Int32 iterations = 350000;
		private HashAlgorithmName hashAlgorithm = HashAlgorithmName.SHA512;

		// Placeholder: set the deployment's 72-byte salt here.
		private static readonly byte[] salt = new byte[72];

		/// <summary>
		/// Derives 72 bytes over 350,000 iterations with a static salt, so equal input always gives
		/// the same 144-character uppercase hex string. check_trial compares this string with
		/// lic.DLL.
		/// </summary>
		public string HashPasword(string password)
		{
			var pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(password), salt, iterations, hashAlgorithm).GetBytes(72);
			return BitConverter.ToString(pbkdf2).Replace("-", "");
		}





		public string ComputeSHA256(string s)
		{
			using var sha = SHA256.Create();
			return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "");
		}


		public string MD5Hash(string text)
		{


			// Use input string to calculate MD5 hash
			MD5 md5 = System.Security.Cryptography.MD5.Create();
			byte[] inputBytes = System.Text.Encoding.UTF8.GetBytes(text);
			byte[] hash = md5.ComputeHash(inputBytes);
			// Convert the byte array to hexadecimal string
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < hash.Length; i++)
			{
				// The "x2" format gives lowercase hex, unlike the uppercase output of the other
				// two methods.
				sb.Append(hash[i].ToString("x2"));
			}
			return sb.ToString();
		}
	}
}
