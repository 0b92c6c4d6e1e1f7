/*
 * Produces the lowercase hexadecimal MD5 digest of a string: the one-argument overload encodes it
 * as UTF-8 and passes it to the two-argument overload, which hashes the encoded bytes.
 */
using System.Security.Cryptography;
using System.Text;

namespace StriveEngine
{
	public static class SecurityHelper
	{	
		//MD5 hashing of passwords
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string EncryptMd5(string pwd)
        {
            return SecurityHelper.EncryptMd5(pwd, Encoding.UTF8);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string EncryptMd5(string pwd, Encoding encoding)
        {
            byte[] bytes = encoding.GetBytes(pwd);
            using MD5 md5 = new MD5CryptoServiceProvider();
            // The digest bytes depend on the encoding, so the same text hashed under different
            // encodings can give different results.
            byte[] hash = md5.ComputeHash(bytes);
            StringBuilder builder = new StringBuilder("");
            for (int i = 0; i < hash.Length; i++)
            {
                // "x2" pads each byte to two lowercase hex digits (10 becomes "0a"), so the
                // 16-byte digest yields 32 characters.
                builder.Append(hash[i].ToString("x2"));
            }
            return builder.ToString();
        }
	}
}
