/*
 * Checks the seal service end to end through TestHelper's page-style calls, against A4 PDFs
 * (595×842 points) that OpenPdf builds and opens into uploads. The tests cover callback routing
 * and error answers, opening local and network PDFs, page info, the UKey and seal tool with PIN
 * checks, and the four PTGZ modes. They also cover merged stamping, each stamping error message,
 * and listing, inspecting and deleting signatures. The expected rectangles are in [page, left,
 * bottom, right, top] order, as VerifiedField returns them.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrariVia.Tests.TestHelper;

namespace BrariVia.Tests
{
    public class SealServiceTests
    {
        public SealServiceTests()
        {
            // Every test starts with a successful ReadSealsData call; Result fails the test at
            // once if the seal tool cannot be read.
            Result("SOF_GGZY_ReadSealsData");
        }

        [Fact]
        public void Routing_WrapsCallbackAndAnswersErrors()
        {
            // A plain identifier as callback wraps the JSON answer as callback(...), in JSONP
            // form.
            string answer = Call("SOF_GGZY_IsExist", null, "jsonp1");
            Assert.StartsWith("jsonp1({", answer);
            Assert.EndsWith("})", answer);
            // A callback that is not a plain identifier is not used as a wrapper; the answer comes
            // back as bare JSON.
            Assert.StartsWith("{", Call("SOF_GGZY_IsExist", null, "alert(1)//"));
            ReturnModel unknown = Ask("SOF_GGZY_NoSuchMethod");
            Assert.Equal(0, unknown.Status);
            Assert.False(string.IsNullOrEmpty(unknown.ErrorMsg));
            // A part that is not valid base64 still gets a JSON answer with ErrorMsg instead of an
            // exception.
            Assert.Contains("ErrorMsg", SealRoutesHelper.GetResponse("/?part=%%%not-base64"));
        }

        [Fact]
        public void OpenLocalAndNetworkPdf_CopyIntoUploads()
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, "%PDF-1.4 test");
            // OpenLocalPdf returns a name relative to uploads; the copy has the same content as
            // the source file.
            Assert.Equal("%PDF-1.4 test", File.ReadAllText(Uploads + Result("SOF_GGZY_OpenLocalPdf", new { fileName = path })));
            Assert.Equal("%PDF-1.4 test", File.ReadAllText(Uploads + Result("SOF_GGZY_OpenNetWorkPdf", new { fileName = "file://" + path })));
            Assert.Equal("文件不存在！", Ask("SOF_GGZY_OpenLocalPdf", new { fileName = path + ".missing" }).ErrorMsg);
            // A name with a space and an extra .pdf extension must still open.
            File.Copy(path, path + " copy.pdf");
            Assert.Equal("%PDF-1.4 test", File.ReadAllText(Uploads + Result("SOF_GGZY_OpenLocalPdf", new { fileName = path + " copy.pdf" })));
        }

        [Fact]
        public void GetPdfInfo_ListsPageSizes()
        {
            // The pages array is zero-based, so index 1 is page 2, which is A4 at 595×842.
            JObject info = JObject.Parse(Result("SOF_GGZY_GetPdfInfo", new { fileName = OpenPdf(2) }));
            Assert.Equal(2, (int)info["pagecount"]);
            Assert.Equal(595f, (float)info["pages"][1]["width"]);
            Assert.Equal(842f, (float)info["pages"][1]["height"]);
        }

        [Fact]
        public void UKeyAndSealTool_AreReadAndPinChecked()
        {
            Assert.True((bool)Ask("SOF_GGZY_IsExist").Result);
            JArray seals = (JArray)JObject.Parse(Result("SOF_GGZY_ReadSealsData"))["seallist"];
            // The seal ids come back in file-name order.
            Assert.Equal(new[] { "1001", "1002" }, seals.Select(s => (string)s["sealid"]));
            Assert.Equal("测试公章", (string)seals[0]["sealname"]);
            string file = OpenPdf(1);
            // 123456 is the PIN that the other tests use; 000000 must be refused.
            Assert.Equal("密码错误！", Ask("SOF_GGZY_PTGZ", new { fileName = file, sealId = "1001", pin = "000000", gzType = 1, page = 1 }).ErrorMsg);
            // With no pin at all, the answer names the locked UKey instead of a wrong password.
            Assert.Contains("UKey未解锁", Ask("SOF_GGZY_PTGZ", new { fileName = file, sealId = "1001", gzType = 1, page = 1 }).ErrorMsg);
        }

        [Fact]
        public void PTGZ_Type1_SealsThePageAtXY()
        {
            // The signature field is a 120×120 box, 75 to 195 across and 572 to 692 up, on the
            // requested page 2.
            string output = Result("SOF_GGZY_PTGZ", new { fileName = OpenPdf(2), sealId = "1001", pin = "123456", gzType = 1, page = 2, x = 100, y = 200 });
            Assert.Equal(new float[] { 2, 75, 572, 195, 692 }, VerifiedField(output));
        }

        [Fact]
        public void PTGZ_Type2_SealsEachListedPage()
        {
            // With lxType "1,3" the signature field is on page 1. Page 3 gets only the seal image,
            // at the field's left (75) and top (692), and page 2, which is not listed, gets no
            // image.
            string output = Result("SOF_GGZY_PTGZ", new { fileName = OpenPdf(3), sealId = "1001", pin = "123456", gzType = 2, lxType = "1,3", x = 100, y = 200 });
            Assert.Equal(new float[] { 1, 75, 572, 195, 692 }, VerifiedField(output));
            Assert.Empty(Images(output, 2));
            UglyToad.PdfPig.Core.PdfRectangle seal = Assert.Single(Images(output, 3));
            Assert.Equal(75, seal.Left, 1);
            Assert.Equal(692, seal.Top, 1);
        }

        [Fact]
        public void PTGZ_Type3_CutsTheSealAcrossPages()
        {
            // Type 3 needs no page or position. The field on page 1 is a strip 39.75 wide on the
            // right edge, from 555.25 to 595, and 120 high, from 361 to 481.
            string output = Result("SOF_GGZY_PTGZ", new { fileName = OpenPdf(3), sealId = "1001", pin = "123456", gzType = 3 });
            float[] field = VerifiedField(output);
            Assert.Equal(new float[] { 1, 595 - 39.75f, 361, 595, 481 }, field);
            foreach (int page in new[] { 2, 3 })
            {
                // Each later page gets one strip image flush with the right edge (595) and centred
                // at 421, half of the 842-point page height.
                UglyToad.PdfPig.Core.PdfRectangle strip = Assert.Single(Images(output, page));
                Assert.Equal(595, strip.Right, 1);
                Assert.Equal(421, strip.Centroid.Y, 1);
            }
        }

        [Fact]
        public void PTGZ_Type4_SealsOnTheKeyword()
        {
            string output = Result("SOF_GGZY_PTGZ", new { fileName = OpenPdf(3), sealId = "1001", pin = "123456", gzType = 4, keyWords = "SEALHERE" });
            float[] field = VerifiedField(output);
            // OpenPdf draws the keyword left-aligned at (300, 400) in the default font at size 12,
            // so its centre is 300 plus half this width.
            float keywordWidth = iTextSharp.text.pdf.BaseFont.CreateFont().GetWidthPoint("SEALHERE", 12);
            Assert.Equal(2, field[0]);
            Assert.Equal(300 + keywordWidth / 2, (field[1] + field[3]) / 2, 1);
            // The field's vertical centre is expected just above the keyword's baseline at 400,
            // within 10 points.
            Assert.InRange((field[2] + field[4]) / 2, 400, 410);
        }

        [Fact]
        public void MergeGZ_SealsThePageAndAcrossPagesInOneSignature()
        {
            // Type 5 puts a page seal and a cross-page strip under one signature. The field has
            // the type 1 rectangle on page 1, and page 3 has the right-edge strip.
            string output = Result("SOF_GGZY_MergeGZ", new { fileName = OpenPdf(3), sealId = "1002", pin = "123456", gzType = 5, page = 1, x = 100, y = 200 });
            Assert.Equal(new float[] { 1, 75, 572, 195, 692 }, VerifiedField(output));
            Assert.Single(Images(output, 1));
            Assert.Equal(595, Assert.Single(Images(output, 3)).Right, 1);
        }

        [Fact]
        public void Stamping_AnswersItsErrors()
        {
            string file = OpenPdf(2);
            // An lxType of "12" with no comma is expected to be rejected as a format error.
            Assert.Equal("格式错误！", Ask("SOF_GGZY_PTGZ", new { fileName = file, sealId = "1001", pin = "123456", gzType = 2, lxType = "12" }).ErrorMsg);
            Assert.Equal("签章信息不存在！", Ask("SOF_GGZY_PTGZ", new { fileName = file, sealId = "9999", pin = "123456", gzType = 1, page = 1 }).ErrorMsg);
            // MergeGZ accepts only its merge type, so gzType 1 is refused.
            Assert.Equal("合并盖章类型不对！", Ask("SOF_GGZY_MergeGZ", new { fileName = file, sealId = "1001", pin = "123456", gzType = 1, page = 1 }).ErrorMsg);
            // Page 3 is out of range for this two-page PDF.
            Assert.Equal("页码超出范围！", Ask("SOF_GGZY_PTGZ", new { fileName = file, sealId = "1001", pin = "123456", gzType = 1, page = 3 }).ErrorMsg);
            Assert.Equal("未找到关键字！", Ask("SOF_GGZY_PTGZ", new { fileName = file, sealId = "1001", pin = "123456", gzType = 4, keyWords = "NOWHERE" }).ErrorMsg);
            // A name that climbs out of uploads with ../ is answered as a missing file.
            Assert.Equal("文件不存在！", Ask("SOF_GGZY_PTGZ", new { fileName = "../outside.pdf", sealId = "1001", pin = "123456", gzType = 1, page = 1 }).ErrorMsg);
        }

        [Fact]
        public void Signatures_AreListedInspectedAndDeleted()
        {
            string first = Result("SOF_GGZY_PTGZ", new { fileName = OpenPdf(2), sealId = "1001", pin = "123456", gzType = 1, page = 1, x = 10, y = 10 });
            // Stamping the output of the first call gives a file with two signatures, listed in
            // signing order.
            string second = Result("SOF_GGZY_PTGZ", new { fileName = first, sealId = "1002", pin = "123456", gzType = 1, page = 2, x = 10, y = 10 });
            JArray seals = JArray.Parse(Result("SOF_GGZY_GetPdfSealInfo", new { fileName = second }));
            Assert.Equal(2, seals.Count);
            Assert.Equal("UKey测试用户", (string)seals[1]["signer"]);
            string firstName = (string)seals[0]["name"], secondName = (string)seals[1]["name"];
            JObject info = JObject.Parse(Result("SOF_GGZY_GetSignatureSealInfo", new { fileName = second, name = firstName }));
            Assert.True((bool)info["isvalid"]);
            JObject cert = JObject.Parse(Result("SOF_GGZY_ViewSignatureCertInfo", new { fileName = second, name = firstName }));
            Assert.Contains("CN=UKey测试用户", (string)cert["subject"]);
            // An unknown name gives the bare 失败 from GetSignatureSealInfo, but DelSignature names
            // the missing field.
            Assert.Equal("失败", Ask("SOF_GGZY_GetSignatureSealInfo", new { fileName = second, name = "NoSuchName" }).ErrorMsg);
            Assert.Equal("签名域不存在！", Ask("SOF_GGZY_DelSignature", new { fileName = second, name = "NoSuchName" }).ErrorMsg);
            string deleted = Result("SOF_GGZY_DelSignature", new { fileName = second, name = secondName });
            JArray left = JArray.Parse(Result("SOF_GGZY_GetPdfSealInfo", new { fileName = deleted }));
            Assert.Equal(firstName, (string)Assert.Single(left)["name"]);
            // After the second signature is deleted, the first one must still verify by name.
            VerifiedField(deleted, firstName);
        }
    }
}
