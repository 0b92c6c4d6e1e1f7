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
            string str_resource = (string)SecurityHelper.EncryptMd5Proxy(pwd, SecurityHelper.GetDefaultEncoding());
            return str_resource;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static string EncryptMd5(string pwd, Encoding encoding)
        {
            byte[] array = (byte[])SecurityHelper.GetBytes(encoding, pwd);
            using MD5 mD = new MD5CryptoServiceProvider();
            byte[] array2 = (byte[])SecurityHelper.ComputeHash(mD, array);
            StringBuilder builder = new StringBuilder("");
            for (int num = 0; num < array2.Length; num++)
            {
                SecurityHelper.AppendText(builder, array2[num].ToString("x2"));
            }
            return builder.ToString();
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetDefaultEncoding()
        {
            return Encoding.UTF8;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object EncryptMd5Proxy(object a, object b)
        {
            return SecurityHelper.EncryptMd5((string)a, (Encoding)b);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object GetBytes(object a, object b)
        {
            return ((Encoding)a).GetBytes((string)b);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object ComputeHash(object a, object b)
        {
            return ((System.Security.Cryptography.HashAlgorithm)a).ComputeHash((byte[])b);
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static object AppendText(object a, object b)
        {
            return ((System.Text.StringBuilder)a).Append((string)b);
        }
	}
}
