/*
 * Sends one HTTP request to the signing platform with a JSON body and blocks until the response
 * text arrives. The app ID and signature always go in the headers, and the token goes in only when
 * it is given.
 */
using System.Net.Http;
using System.Text;

namespace BrariVia
{
    /// <summary>
    /// 签章平台接口请求
    /// </summary>
    public static class HttpWebHelper
    {
        /// <summary>
        /// 以JSON发送参数，请求头带应用ID和签名，返回响应内容
        /// </summary>
        public static string GetAppIDReqData(string url, string param, string method, string appKeyId, string sign, string token)
        {
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod(method.ToUpper()), url);
                request.Content = new StringContent(param, Encoding.UTF8, "application/json");
                request.Headers.Add("appKeyId", appKeyId);
                request.Headers.Add("sign", sign);
                // A null or empty token is left out of the headers rather than sent blank.
                if (!string.IsNullOrEmpty(token))
                {
                    request.Headers.Add("token", token);
                }
                // Blocking on Result makes the call synchronous, and the response body is returned
                // whatever the status code is.
                return client.Send(request).Content.ReadAsStringAsync().Result;
            }
        }
    }
}
