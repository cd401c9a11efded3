/*
 * Calls the seal service the way a web page does: the method and param are serialized to JSON,
 * then base64-encoded, URL-escaped and passed as the part query to SealRoutesHelper.GetResponse.
 * Ask parses the answer into a ReturnModel, and Result also asserts success and returns the result
 * as text. OpenPdf builds A4 test PDFs and opens them through the service, so tests get a name
 * relative to uploads. VerifiedField and Images read stamped files back with iTextSharp and
 * PdfPig. Test parallelization is disabled for the whole assembly, so tests never change the
 * static PDFSealHelper settings or the shared uploads folder at the same time.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using iTextSharp.text;
using iTextSharp.text.pdf;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrariVia.Tests
{
    /// <summary>
    /// 以页面的方式调用服务，并生成测试用PDF
    /// </summary>
    internal static class TestHelper
    {
        /// <summary>
        /// File names returned by the service are appended directly to this path, so it must end
        /// with a slash.
        /// </summary>
        public static string Uploads = AppDomain.CurrentDomain.BaseDirectory + "uploads/";

        public static string Call(string method, object param, string callback = "")
        {
            string json = JsonConvert.SerializeObject(new { method, param });
            // Base64 can contain +, / and =, which would be misread in a query string unless
            // escaped.
            string part = Uri.EscapeDataString(Convert.ToBase64String(Encoding.UTF8.GetBytes(json)));
            // With the default empty callback, the answer is bare JSON that Ask can deserialize.
            return SealRoutesHelper.GetResponse("/?part=" + part + "&callback=" + callback);
        }

        public static ReturnModel Ask(string method, object param = null)
        {
            return JsonConvert.DeserializeObject<ReturnModel>(Call(method, param));
        }

        /// <summary>
        /// 调用成功时返回结果
        /// </summary>
        public static string Result(string method, object param = null)
        {
            ReturnModel res = Ask(method, param);
            // The failure message carries the method and the service's ErrorMsg, so a broken call
            // shows which step failed.
            Assert.True(res.Status == 1, method + "：" + res.ErrorMsg);
            // A JSON string result gives its text, and a JSON object gives its JSON text, which
            // callers parse again with JObject.Parse.
            return res.Result.ToString();
        }

        /// <summary>
        /// 生成A4的PDF（595×842磅），第2页(300, 400)处有关键字SEALHERE，打开到uploads/
        /// </summary>
        public static string OpenPdf(int pages)
        {
            // The PDF is written to a temp file first; OpenLocalPdf then copies it into uploads.
            string path = Path.GetTempFileName();
            using (FileStream fs = new FileStream(path, FileMode.Create))
            {
                Document document = new Document(PageSize.A4);
                PdfWriter writer = PdfWriter.GetInstance(document, fs);
                document.Open();
                for (int i = 1; i <= pages; i++)
                {
                    // iText ignores NewPage on a page that has no content yet, so the loop makes
                    // exactly the requested number of pages.
                    document.NewPage();
                    document.Add(new Paragraph("Page " + i));
                    if (i == 2)
                    {
                        writer.DirectContent.BeginText();
                        writer.DirectContent.SetFontAndSize(BaseFont.CreateFont(), 12);
                        // The keyword baseline starts at (300, 400) on page 2 only; the keyword
                        // tests depend on this position and on the font size 12.
                        writer.DirectContent.ShowTextAligned(Element.ALIGN_LEFT, "SEALHERE", 300, 400, 0);
                        writer.DirectContent.EndText();
                    }
                }
                document.Close();
            }
            return Result("SOF_GGZY_OpenLocalPdf", new { fileName = path });
        }

        /// <summary>
        /// 签名域所在页和位置 [页, 左, 下, 右, 上]，并确认签名有效
        /// </summary>
        public static float[] VerifiedField(string fileName, string name = null)
        {
            PdfReader reader = new PdfReader(Uploads + fileName);
            // Without a name, the first signature name that iText lists is used.
            name = name ?? reader.AcroFields.GetSignatureNames()[0];
            // Verify checks the signature over the signed byte range, so this fails if the file
            // changed after signing.
            Assert.True(reader.AcroFields.VerifySignature(name).Verify());
            // iText returns five floats per widget; for a single widget that is [page, left,
            // bottom, right, top].
            return reader.AcroFields.GetFieldPositions(name);
        }

        /// <summary>
        /// 页面上画出的印章图片位置
        /// </summary>
        public static UglyToad.PdfPig.Core.PdfRectangle[] Images(string fileName, int page)
        {
            using (UglyToad.PdfPig.PdfDocument document = UglyToad.PdfPig.PdfDocument.Open(Uploads + fileName))
            {
                // PdfPig numbers pages from 1, and each image's bounding box is in page points,
                // the same units as the field rectangle.
                return document.GetPage(page).GetImages().Select(i => i.BoundingBox).ToArray();
            }
        }
    }
}
