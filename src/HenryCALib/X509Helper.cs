/*
 * Parses a base64 DER certificate into a plain object holding the subject, issuer, serial number
 * and validity dates as text. Any failure, from bad base64 to bytes that are not a certificate,
 * gives null instead of an exception.
 */
using System;
using System.Security.Cryptography.X509Certificates;

namespace HenryCALib
{
    /// <summary>
    /// 证书解析
    /// </summary>
    public static class X509Helper
    {
        /// <summary>
        /// 解析base64证书，不是证书时返回null
        /// </summary>
        public static CertificateX GetCertInfo(string certBase64)
        {
            try
            {
                X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(certBase64));
                // NotBefore and NotAfter are in local time and are written as yyyy-MM-dd HH:mm:ss.
                return new CertificateX()
                {
                    subject = cert.Subject,
                    issuer = cert.Issuer,
                    serialnumber = cert.SerialNumber,
                    notbefore = cert.NotBefore.ToString("yyyy-MM-dd HH:mm:ss"),
                    notafter = cert.NotAfter.ToString("yyyy-MM-dd HH:mm:ss")
                };
            }
            catch (Exception)
            {
                // A null argument also ends up here, because Convert.FromBase64String throws on
                // null.
                return null;
            }
        }
    }

    /// <summary>
    /// 证书信息
    /// </summary>
    public class CertificateX
    {
        public string subject { get; set; }
        public string issuer { get; set; }
        public string serialnumber { get; set; }
        public string notbefore { get; set; }
        public string notafter { get; set; }
    }
}
