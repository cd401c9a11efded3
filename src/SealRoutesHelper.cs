/*
 * Turns a request string of the form path?query into a call to a public static PDFSealHelper
 * method, returning its ReturnModel as JSON, or as callback(json) when a callback name passes
 * validation. The query's part value is Base64-encoded UTF-8 JSON naming the method and its
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Newtonsoft.Json;
using System.Reflection;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
namespace BrariVia
{
    public static class SealRoutesHelper
    {
        ///<summary>
        ///执行路由处理
        ///</summary>
        ///<param name="sRequest">请求</param>
        public static string GetResponse(string sRequest)
        {
            ReturnModel res = new ReturnModel();
            string callBackStr = "";
            try
            {
                // Only the text before '?' is logged, so the encoded payload is kept out of the
                // log.
                LogHelper.ShowMsg("sRequest:" + (sRequest == null ? "" : sRequest.Split('?')[0]));
                // The whole string is URL-decoded before splitting; anything other than exactly
                // one '?' returns the default ReturnModel.
                string[] sRequests = HttpUtility.UrlDecode(sRequest).Split('?');
                if (sRequests.Length == 2)
                {
                    RequestModel cp = new RequestModel();
                    List<string> p = sRequests[1].Split('&').ToList();
                    Dictionary<string, string> dic = new Dictionary<string, string>();
                    foreach (string str in p)
                    {
                        // Pairs without '=' are skipped and the first value of a repeated key
                        // wins, e.g. a=1&a=2&b keeps only a=1.
                        int index = str.IndexOf("=");
                        if (index == -1)
                        {
                            continue;
                        }
                        string key = str.Substring(0, index);
                        string value = str.Substring(index + 1);
                        if (!dic.ContainsKey(key))
                        {
                            dic.Add(key, value);
                        }
                    }
                    if (dic.ContainsKey("part"))
                    {
                        // callback must look like a dotted JavaScript identifier such as cb or
                        // jQuery1.fn; anything else is dropped and plain JSON is returned.
                        if (dic.ContainsKey("callback") && Regex.IsMatch(dic["callback"], @"^[A-Za-z_$][A-Za-z0-9_$]*(\.[A-Za-z_$][A-Za-z0-9_$]*)*$"))
                        {
                            callBackStr = dic["callback"];
                        }
                        string parm = Base64Helper.DecodeBase64("utf-8", dic["part"]);
                        cp = JsonConvert.DeserializeObject<RequestModel>(parm);
                        LogHelper.ShowMsg("method:{0}", cp.method);
                        Type mytype = typeof(PDFSealHelper);
                        if (cp.param != null)
                        {
                            // The method is looked up by name among public static members; a
                            // non-null param is passed as the single argument, while a null param
                            // calls a parameterless method such as SOF_GGZY_IsExist. An unknown
                            // name throws into the catch.
                            res = (ReturnModel)mytype.InvokeMember(cp.method, BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, new object[] { cp.param });
                        }
                        else
                        {
                            res = (ReturnModel)mytype.InvokeMember(cp.method, BindingFlags.Static | BindingFlags.Public | BindingFlags.InvokeMethod, null, null, null);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("发生错误GetResponse : {0} ", ex);
                res.ErrorMsg = ex.Message;
            }
            if (string.IsNullOrEmpty(callBackStr))
            {
                return JsonConvert.SerializeObject(res);
            }
            else
            {
                return callBackStr + "(" + JsonConvert.SerializeObject(res) + ")";
            }
        }
    }
}
