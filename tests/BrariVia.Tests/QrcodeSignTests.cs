using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;
using static BrariVia.Tests.TestHelper;

namespace BrariVia.Tests
{
    public class QrcodeSignTests
    {
        /// <summary>
        /// A static initializer runs once per type, so every test in this class shares one listener
        /// on one port.
        /// </summary>
        private static readonly int port = StartSignApi();

        /// <summary>
        /// 在空闲端口启动签章平台替身
        /// </summary>
        private static int StartSignApi()
        {
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int freePort = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            SignApi.Program.Start(freePort, "test-app", "test-secret");
            return freePort;
        }

        public QrcodeSignTests()
        {
            PDFSealHelper.BaseUrl = "http://127.0.0.1:" + port + "/api";
            PDFSealHelper.AppKeyId = "test-app";
            PDFSealHelper.AppSecret = "test-secret";
        }

        [Fact]
        public void ScanSealAndSign_EmbedsThePhoneSignature()
        {
            // Newtonsoft deserializes a JSON object in the untyped Result into a JObject, hence
            // the cast before reading the session uuid.
            string uuid = (string)((JObject)Ask("SOF_GGZY_CreateQrcode").Result)["uuid"];
            JObject seals = JObject.Parse(Result("SOF_GGZY_QrcodeSealsList", new { uuid }));
            Assert.Equal("1002", (string)seals["seallist"][1]["sealid"]);
            string output = Result("SOF_GGZY_QrGZ", new { fileName = OpenPdf(2), sealId = "1002", uuid, gzType = 1, page = 2, x = 100, y = 200 });
            // The rectangle matches the one from the UKey PTGZ type 1 test, so the placement from
            // page, x and y does not depend on which key signs.
            Assert.Equal(new float[] { 2, 75, 572, 195, 692 }, VerifiedField(output));
            JObject info = JObject.Parse(Result("SOF_GGZY_GetSignatureSealInfo", new { fileName = output, name = "Signature1" }));
            Assert.Equal("手机签章测试用户", (string)info["signer"]);
            //两次扫码盖章同时进行
            Task<string>[] stampings = new[] { OpenPdf(1), OpenPdf(1) }.Select(fileName => Task.Run(() => Result("SOF_GGZY_QrGZ", new { fileName, sealId = "1001", uuid = (string)((JObject)Ask("SOF_GGZY_CreateQrcode").Result)["uuid"], gzType = 1, page = 1, x = 100, y = 200 }))).ToArray();
            // Reading Result blocks until the task ends and rethrows any failed assertion inside
            // the task.
            Assert.All(stampings, stamping => VerifiedField(stamping.Result));
        }

        [Fact]
        public void QrGZ_RejectsEmptyUuidAndPlatformRejectsWrongSecret()
        {
            Assert.Equal("uuid为空！", Ask("SOF_GGZY_QrGZ", new { fileName = OpenPdf(1), sealId = "1002", uuid = "", gzType = 1, page = 1 }).ErrorMsg);
            PDFSealHelper.AppSecret = "wrong-secret";
            ReturnModel res = Ask("SOF_GGZY_CreateQrcode");
            Assert.Equal(0, res.Status);
            Assert.Equal("签名验证失败", res.ErrorMsg);
        }
    }
}
