// 替身：UKey设备接口。本机没有UKey，密钥库为程序目录下的 ukey/ukey.pfx（PIN即其密码）。
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace HenryCALib
{
    /// <summary>
    /// UKey接口（替身），返回 "0@内容" 成功，"1@原因" 失败
    /// </summary>
    public class GGZY_CrypyAPI
    {
        /// <summary>
        /// PIN验证通过后解锁的证书和私钥
        /// </summary>
        private static X509Certificate2 unlockedCert;

        public string GGZY_VerifyPIN(string pin)
        {
            try
            {
                unlockedCert = X509CertificateLoader.LoadPkcs12FromFile(AppDomain.CurrentDomain.BaseDirectory + "ukey/ukey.pfx", pin);
                return "0@验证成功";
            }
            catch (CryptographicException)
            {
                unlockedCert = null;
                return "1@密码错误";
            }
        }

        /// <summary>
        /// 用UKey私钥签名（SHA256withRSA），data为base64
        /// </summary>
        public string GGZY_SignData(string data)
        {
            if (unlockedCert == null)
            {
                return "1@UKey未解锁，请先验证密码";
            }
            byte[] signature = unlockedCert.GetRSAPrivateKey().SignData(Convert.FromBase64String(data), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return "0@" + Convert.ToBase64String(signature);
        }

        /// <summary>
        /// 读取UKey签名证书（base64）
        /// </summary>
        public string GGZY_GetSignCert()
        {
            if (unlockedCert == null)
            {
                return "1@UKey未解锁，请先验证密码";
            }
            return "0@" + Convert.ToBase64String(unlockedCert.RawData);
        }
    }
}
