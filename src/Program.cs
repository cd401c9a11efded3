/*
 * Runs a local HTTP service. It reads the listen prefix and platform credentials from app
 * settings, then accepts requests forever and answers each one on its own thread. Paths under
 * /uploads/ are served as PDF files from the program's uploads folder, and every other URL is
 * passed to the route helper, whose text is returned as JavaScript.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace BrariVia
{
    public class Program
    {
        /// <summary>
        /// 启动本地签章服务
        /// </summary>
        public static void Main(string[] args)
        {
            string listenUrl = ConfigurationManager.AppSettings["ListenUrl"];
            PDFSealHelper.BaseUrl = ConfigurationManager.AppSettings["BaseUrl"];
            PDFSealHelper.AppKeyId = ConfigurationManager.AppSettings["AppKeyId"];
            PDFSealHelper.AppSecret = ConfigurationManager.AppSettings["AppSecret"];
            HttpListener listener = new HttpListener();
            // HttpListener needs the prefix to end with '/'. A missing or malformed ListenUrl
            // makes Add or Start throw, which ends the program.
            listener.Prefixes.Add(listenUrl);
            listener.Start();
            LogHelper.ShowMsg("服务已启动：{0}", listenUrl);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                // Each request gets a new thread, and this loop never exits.
                new Thread(() => Answer(context)).Start();
            }
        }

        /// <summary>
        /// 应答请求：/uploads/下的文件，其余交给路由
        /// </summary>
        private static void Answer(HttpListenerContext context)
        {
            try
            {
                string path = context.Request.Url.AbsolutePath;
                byte[] body;
                if (path.StartsWith("/uploads/"))
                {
                    // Path.GetFileName keeps only the last URL segment, so the file is always
                    // looked up directly in the uploads folder.
                    string file = AppDomain.CurrentDomain.BaseDirectory + "uploads/" + Path.GetFileName(path);
                    if (!File.Exists(file))
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Close();
                        return;
                    }
                    body = File.ReadAllBytes(file);
                    context.Response.ContentType = "application/pdf";
                }
                else
                {
                    // RawUrl includes the query string, so the route helper receives the request's
                    // parameters as sent.
                    body = Encoding.UTF8.GetBytes(SealRoutesHelper.GetResponse(context.Request.RawUrl));
                    context.Response.ContentType = "application/javascript; charset=utf-8";
                }
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception ex)
            {
                // The exception is only logged, and this thread then ends.
                LogHelper.ShowMsg("Answer:{0}", ex.Message);
            }
        }
    }
}
