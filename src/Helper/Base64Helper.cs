/*
 * Decodes base64 text to bytes, then turns those bytes into a string using the code page the
 * caller names.
 */
using System;
using System.Text;

namespace BrariVia
{
    /// <summary>
    /// Base64解码
    /// </summary>
    public static class Base64Helper
    {
        public static string DecodeBase64(string encoding, string text)
        {
            return Encoding.GetEncoding(encoding).GetString(Convert.FromBase64String(text));
        }
    }
}
