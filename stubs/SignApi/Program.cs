// 替身：签章平台和手机签章App。校验每个请求的HMAC-SHA1签名；创建的会话即视为已扫码，
// 手机提供 ukey/seals/ 下的印章；收到哈希值（07）即用手机自己的密钥签名；98/99关闭会话。
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using BrariVia;

namespace SignApi
{
    public class Program
    {
        /// <summary>
        /// 会话：uuid -> 会话数据
        /// </summary>
        private static readonly ConcurrentDictionary<string, JsonObject> sessions = new ConcurrentDictionary<string, JsonObject>();

        /// <summary>
        /// 手机端签名证书和私钥
        /// </summary>
        private static readonly X509Certificate2 phoneCert = new CertificateRequest("CN=手机签章测试用户, O=BrariVia测试", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));

        /// <summary>
        /// 参数：端口 应用ID 应用密钥
        /// </summary>
        public static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args[1], args[2]);
            Console.WriteLine("签章平台替身已启动：http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public static HttpListener Start(int port, string appKeyId, string appSecret)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                    int status = 200;
                    object answer;
                    if (context.Request.Headers["appKeyId"] != appKeyId || context.Request.Headers["sign"] != SignClass.SignHMACSHA1Format(body, appSecret))
                    {
                        status = 401;
                        answer = new { code = "401", msg = "签名验证失败" };
                    }
                    else
                    {
                        try
                        {
                            answer = Handle(context.Request.Url.AbsolutePath, JsonNode.Parse(body).AsObject());
                        }
                        catch (Exception ex)
                        {
                            status = 400;
                            answer = new { code = "400", msg = ex.Message };
                        }
                    }
                    byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(answer));
                    context.Response.StatusCode = status;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        /// <summary>
        /// 处理 /qrcode/create、/qrcode/query、/qrcode/result
        /// </summary>
        private static object Handle(string path, JsonObject request)
        {
            if (path.EndsWith("/qrcode/create"))
            {
                string uuid = Guid.NewGuid().ToString("N");
                sessions[uuid] = new JsonObject { ["uuid"] = uuid, ["type"] = "06", ["status"] = "02", ["sign"] = GetSealsJson() };
                return new { code = "200", msg = "成功", data = new { uuid = uuid, type = "06", status = "01" } };
            }
            string id = (string)request["uuid"] ?? "";
            if (!sessions.TryGetValue(id, out JsonObject session))
            {
                return new { code = "404", msg = "会话不存在" };
            }
            if (path.EndsWith("/qrcode/result"))
            {
                string type = (string)request["type"];
                if (type == "07")
                {
                    byte[] signature = phoneCert.GetRSAPrivateKey().SignData(Convert.FromBase64String((string)request["sign"]), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                    session["signature"] = Convert.ToBase64String(signature);
                    session["cert"] = Convert.ToBase64String(phoneCert.RawData);
                    session["status"] = "03";
                }
                else if (type == "98" || type == "99")
                {
                    sessions.TryRemove(id, out session);
                }
                return new { code = "200", msg = "成功" };
            }
            if (path.EndsWith("/qrcode/query"))
            {
                return new { code = "200", msg = "成功", data = session };
            }
            return new { code = "404", msg = "接口不存在" };
        }

        /// <summary>
        /// 手机端印章列表：ukey/seals/下的图片，文件名为 "编号_名称.png"
        /// </summary>
        private static string GetSealsJson()
        {
            var seals = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory + "ukey/seals", "*.png").OrderBy(f => f).Select(f => new
            {
                id = Path.GetFileNameWithoutExtension(f).Split('_')[0],
                name = Path.GetFileNameWithoutExtension(f).Split('_').Last(),
                img = Convert.ToBase64String(File.ReadAllBytes(f))
            });
            return JsonSerializer.Serialize(new[] { new { sealsInfoListList = seals } });
        }
    }
}
