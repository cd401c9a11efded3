/*
 * Runs the whole UKey signing flow. It picks seal places by gzType, gets the bytes to sign and a
 * temp file from UkeyHrSign, signs the bytes through the UKey interface, then embeds the signature
 * and certificate into the output. Failures return false with a message in errorStr, and the temp
 * file is removed in all cases.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HenryCALib;

namespace HenryPDFLib
{
    /// <summary>
    /// UKey证书签章
    /// </summary>
    public static class UkeySign
    {
        /// <summary>
        /// 盖章并用UKey证书签名，gzType：1单页，2连续页，3骑缝章，4关键字，5单页加骑缝章
        /// </summary>
        public static bool SignPdf(string pdfPath, string outPutPath, string seal_img, int page, float x, float y, int gzType, string keyWords, List<int> pages, ref string errorStr)
        {
            // The temp file sits beside the output, so that folder must be writable.
            string tempFile = outPutPath + ".tmp";
            try
            {
                string embedHash = "";
                string p1PdfStr;
                if (gzType == 1 || gzType == 2)
                {
                    // Type 1 uses page and ignores the pages list, while type 2 uses pages and
                    // ignores page.
                    p1PdfStr = UkeyHrSign.GetBytesToSign(pdfPath, tempFile, seal_img, gzType == 1 ? new List<int>() { page } : pages, x, y, ref embedHash, ref errorStr);
                }
                else if (gzType == 3)
                {
                    p1PdfStr = UkeyHrSign.GetQFBytesToSign(pdfPath, tempFile, seal_img, ref embedHash, ref errorStr);
                }
                else if (gzType == 4)
                {
                    p1PdfStr = UkeyHrSign.GetKeyBytesToSign(pdfPath, tempFile, seal_img, keyWords, ref embedHash, ref errorStr);
                }
                else if (gzType == 5)
                {
                    // Puts the single-page seal first so it becomes the signature field, followed
                    // by one cross-page strip per page.
                    p1PdfStr = UkeyHrSign.GetPlacesBytesToSign(pdfPath, tempFile, reader => UkeyHrSign.GetPagePlaces(reader, seal_img, new List<int>() { page }, x, y).Concat(UkeyHrSign.GetQFPlaces(reader, seal_img)).ToList(), ref embedHash, ref errorStr);
                }
                else
                {
                    errorStr = "盖章类型不对！";
                    return false;
                }
                // An empty string means the first step failed and has already put its message in
                // errorStr.
                if (string.IsNullOrEmpty(p1PdfStr))
                {
                    return false;
                }
                GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                // Each call returns status@content, where status "0" means success and content is
                // the base64 signature or certificate.
                string[] signState = api.GGZY_SignData(p1PdfStr).Split('@');
                string[] certState = api.GGZY_GetSignCert().Split('@');
                if (signState[0] != "0" || certState[0] != "0")
                {
                    // When both calls fail, the signing error is the one reported.
                    errorStr = signState[0] != "0" ? signState[1] : certState[1];
                    return false;
                }
                // The seal data argument is passed empty because EmbedSignature does not write it.
                if (!UkeyHrSign.EmbedSignature(tempFile, outPutPath, embedHash, p1PdfStr, "", signState[1], certState[1]))
                {
                    errorStr = "签名值嵌入失败！";
                    return false;
                }
                return true;
            }
            finally
            {
                // Runs on success and failure alike. File.Delete does not throw when the file was
                // never created.
                File.Delete(tempFile);
            }
        }
    }
}
