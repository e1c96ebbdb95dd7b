using System;
using System.Security.Cryptography;
using System.Text;

namespace BELVIVEL
{
    public static class BLL
    {
        /// <summary>
        /// HMAC-SHA256 of the UTF-8 bytes of data, keyed with the UTF-8 bytes of key, as lowercase hex.
        /// </summary>
        public static string ComputeHmacSHA256(string data, string key)
        {
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToHexStringLower(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }
    }
}
