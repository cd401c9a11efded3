/*
 * Computes an HMAC-SHA1 over a UTF-8 string with a UTF-8 key and returns the 20-byte digest as 40
 * lowercase hex characters with no separators.
 */
using System.Security.Cryptography;
using System.Text;

namespace BrariVia
{
    public class SignClass
    {
        public static string SignHMACSHA1Format(string signStr, string key)
        {

            Encoding encoding = Encoding.GetEncoding("UTF-8");
            byte[] hashValue;
            using (HMACSHA1 hmacsha1 = new HMACSHA1(encoding.GetBytes(key)))
            {
                hashValue = hmacsha1.ComputeHash(encoding.GetBytes(signStr));
            }
            return System.BitConverter.ToString(hashValue).Replace("-", "").ToLower();
        }
    }
}
