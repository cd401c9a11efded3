/*
 * Uses iTextSharp to read a PDF and report its page sizes and signature fields, and removes one
 * signature field by writing a new file in append mode. Each method opens its own reader on the
 * path and closes it before returning. The signature lookups parse each field's PKCS#7 and take
 * the signer name from the certificate's CN.
 */
using System;
using System.Collections.Generic;
using System.IO;
using HenryPDFLib.Model;
using iTextSharp.text;
using iTextSharp.text.pdf;

namespace HenryPDFLib
{
    /// <summary>
    /// PDF文件信息和签名域操作
    /// </summary>
    public static class PdfUtility
    {
        /// <summary>
        /// 获取页数和各页大小
        /// </summary>
        public static PdfInfoModel GetPdfInfo(string pdfPath)
        {
            PdfReader reader = new PdfReader(pdfPath);
            PdfInfoModel info = new PdfInfoModel() { pagecount = reader.NumberOfPages, pages = new List<PdfPageModel>() };
            for (int i = 1; i <= reader.NumberOfPages; i++)
            {
                // GetPageSize ignores page rotation, so a rotated page reports its unrotated width
                // and height.
                Rectangle size = reader.GetPageSize(i);
                info.pages.Add(new PdfPageModel() { page = i, width = size.Width, height = size.Height });
            }
            reader.Close();
            return info;
        }

        /// <summary>
        /// 获取所有签名域，onlyValid为true时只列出验证通过的签名
        /// </summary>
        public static List<PdfSealInfoModel> GetPdfSealInfo(string pdfPath, bool onlyValid)
        {
            PdfReader reader = new PdfReader(pdfPath);
            AcroFields fields = reader.AcroFields;
            List<PdfSealInfoModel> list = new List<PdfSealInfoModel>();
            foreach (string name in fields.GetSignatureNames())
            {
                // The PKCS#7 is parsed even when onlyValid is false, because it supplies the
                // signer and the sign time.
                PdfPkcs7 pkcs7 = fields.VerifySignature(name);
                if (onlyValid && !pkcs7.Verify())
                {
                    continue;
                }
                // This gives five floats per widget: page, left, bottom, right and top. Only the
                // first widget is read.
                float[] position = fields.GetFieldPositions(name);
                PdfSealInfoModel info = new PdfSealInfoModel() { name = name, signer = GetSigner(pkcs7), signtime = pkcs7.SignDate.ToString("yyyy-MM-dd HH:mm:ss") };
                if (position != null && position.Length >= 5)
                {
                    info.page = (int)position[0];
                    info.left = position[1];
                    info.bottom = position[2];
                    info.right = position[3];
                    info.top = position[4];
                }
                list.Add(info);
            }
            reader.Close();
            return list;
        }

        /// <summary>
        /// 获取签名详细信息，签名不存在时返回null
        /// </summary>
        public static SignatureSealInfoModel GetSignatureSealInfo(string pdfPath, string name)
        {
            PdfReader reader = new PdfReader(pdfPath);
            try
            {
                AcroFields fields = reader.AcroFields;
                // A missing name returns null before any parsing, and the finally block still
                // closes the reader.
                if (!fields.GetSignatureNames().Contains(name))
                {
                    return null;
                }
                PdfPkcs7 pkcs7 = fields.VerifySignature(name);
                // The certificate is exported as base64 DER, the form X509Helper.GetCertInfo
                // parses.
                return new SignatureSealInfoModel()
                {
                    name = name,
                    signer = GetSigner(pkcs7),
                    signtime = pkcs7.SignDate.ToString("yyyy-MM-dd HH:mm:ss"),
                    isvalid = pkcs7.Verify(),
                    cert = Convert.ToBase64String(pkcs7.SigningCertificate.GetEncoded())
                };
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// 删除签名域，以增量方式另存，其余签名仍有效
        /// </summary>
        public static ValidInfoModel DelSignature(string pdfPath, string name, string outPath)
        {
            PdfReader reader = new PdfReader(pdfPath);
            // An unknown name comes back as a failed result instead of an exception, and outPath
            // is not created.
            if (!reader.AcroFields.GetSignatureNames().Contains(name))
            {
                reader.Close();
                return new ValidInfoModel() { isvalid = false, remark = "签名域不存在！" };
            }
            using (FileStream fs = new FileStream(outPath, FileMode.Create))
            {
                // The true flag turns on append mode: the original bytes stay untouched and
                // changes are added after them, so the byte ranges of the other signatures still
                // match.
                PdfStamper stamper = new PdfStamper(reader, fs, '\0', true);
                // The position is read before the field is removed because its first value names
                // the page object that is rewritten below.
                float[] position = stamper.AcroFields.GetFieldPositions(name);
                stamper.AcroFields.RemoveField(name);
                //增量保存时重写签名域所在页和文档目录（含表单）
                stamper.Writer.AddToBody(reader.GetPageN((int)position[0]), reader.GetPageOrigRef((int)position[0]));
                stamper.Writer.AddToBody(reader.Catalog, (PdfIndirectReference)reader.Trailer.Get(PdfName.Root));
                stamper.Close();
            }
            return new ValidInfoModel() { isvalid = true, remark = "删除成功" };
        }

        /// <summary>
        /// 签名人：签名证书的CN
        /// </summary>
        private static string GetSigner(PdfPkcs7 pkcs7)
        {
            // Returns null when the certificate subject has no CN.
            return PdfPkcs7.GetSubjectFields(pkcs7.SigningCertificate).GetField("CN");
        }
    }
}
