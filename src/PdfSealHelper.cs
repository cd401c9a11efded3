/*
 * Exposes static operations that take a JSON parameter object, work on PDF files in an uploads
 * folder under the application base directory, and report outcomes as a ReturnModel. Files enter
 * that folder by local copy or download under random names. Later calls pass those names back as
 * fileName and produce new randomly named output files. Stamping looks seals up by id in a static
 * seal list, which must first be filled by reading the seal tool or by querying a scanned QR code.
 * QR-code stamping sends the bytes to sign to a remote signing API and polls it for the returned
 * signature.
 */
using System;
using System.IO;
using HenryPDFLib.Model;
using Newtonsoft.Json;
using System.Linq;
using HenryCALib;
using Newtonsoft.Json.Linq;
using HenryPDFLib;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Net;
using System.Collections.Generic;
using System.Security.Cryptography;
namespace BrariVia
{
    public static class PDFSealHelper
    {
        /// <summary>
        /// Library file name given both to the SealToolHelper constructor and again to each of its
        /// calls.
        /// </summary>
        private static string dllPath = "JSZY_SealTool.dll";

        /// <summary>
        /// Created once for the class and shared by SOF_GGZY_IsExist and SOF_GGZY_ReadSealsData.
        /// </summary>
        private static SealToolHelper sealToolHelper = new SealToolHelper(dllPath);
        /// <summary>
        /// Sent with every request that GetCreateRes makes; AppSecret, by contrast, is only used as
        /// the HMAC-SHA1 key for the request signature and is not passed on itself.
        /// </summary>
        public static string AppKeyId { get; set; } = "YOUR_APP_KEY_ID";
        public static string AppSecret { get; set; } = "YOUR_APP_SECRET";
        /// <summary>
        /// 接口地址，默认用测试地址
        /// </summary>
        public static string BaseUrl = "http://test.sign-api.example/api";
        #region 印章列表数据（用于多个方法的传参）
        /// <summary>
        /// 印章列表数据
        /// </summary>
        private static SealListModel seallist = new SealListModel();
        #endregion
        /// <summary>
        /// P1签名字符串
        /// </summary>
        private static string p1Sign = "";
        /// <summary>
        /// 得到错误返回
        /// </summary>
        /// <param name="res"></param>
        private static void GetReturnError(ref ReturnModel res)
        {
            // Sets only the failure code and generic message; Status is left as it was, and
            // callers may overwrite ErrorMsg afterwards with a more specific text.
            res.ErrorCode = -1;
            res.ErrorMsg = "失败";
        }

        /// <summary>
        /// 得到返回
        /// </summary>
        /// <param name="s"></param>
        /// <param name="res"></param>
        private static void GetReturn(string s, ref ReturnModel res)
        {
            // Any non-empty string counts as success and becomes Result; null or empty becomes the
            // generic failure, which is how the methods below report that nothing was found.
            if (!string.IsNullOrEmpty(s))
            {
                res.Status = 1;
                res.ErrorCode = 0;
                res.Result = s;
            }
            else
            {
                GetReturnError(ref res);
            }
        }
        /// <summary>
        /// 得到返回
        /// </summary>
        /// <param name="b"></param>
        /// <param name="res"></param>
        private static void GetReturn(bool b, ref ReturnModel res)
        {
            // A false value is reported as the generic failure rather than as a successful false
            // Result.
            if (b)
            {
                res.Status = 1;
                res.ErrorCode = 0;
                res.Result = b;
            }
            else
            {
                GetReturnError(ref res);
            }
        }
        /// <summary>
        /// 得到返回
        /// </summary>
        /// <param name="i"></param>
        /// <param name="res"></param>
        private static void GetReturn(int i, ref ReturnModel res)
        {
            // Zero and positive values succeed, e.g. 0 yields Result 0, while -1 yields the
            // generic failure.
            if (i >= 0)
            {
                res.Status = 1;
                res.ErrorCode = 0;
                res.Result = i;
            }
            else
            {
                GetReturnError(ref res);
            }
        }

        /// <summary>
        /// 得到返回
        /// </summary>
        /// <param name="retEntity"></param>
        /// <param name="res"></param>
        private static void GetReturn<T>(RetEntity<T> retEntity, ref ReturnModel res)
        {
            // Success depends only on the remote code string "200"; on any other code the
            // service's msg replaces the generic failure text and data is dropped.
            if (retEntity.code == "200")
            {
                res.Status = 1;
                res.ErrorCode = 0;
                res.Result = retEntity.data;
            }
            else
            {
                GetReturnError(ref res);
                res.ErrorMsg = retEntity.msg;
            }
        }
        #region PDF操作通用方法

        /// <summary>
        /// 普通盖章
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        /// 方法名：SOF_GGZY_PTGZ
        public static ReturnModel SOF_GGZY_PTGZ(object objparam)
        {
            // Early returns below set only ErrorMsg and leave Status and ErrorCode at
            // ReturnModel's defaults; only the catch sets ErrorCode 500.
            ReturnModel res = new ReturnModel();
            try
            {
                // GetStr strips line breaks and tabs from the caller's parameter text before it is
                // parsed as JSON.
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                // The PIN check is skipped when no pin is given; otherwise the status is the text
                // before the first '@' of the verify result, and anything other than "0" stops
                // before any file is touched.
                if (!string.IsNullOrEmpty(cp.pin))
                {
                    GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                    string pinState = api.GGZY_VerifyPIN(cp.pin);
                    if (pinState.Split('@')[0] != "0")
                    {
                        res.ErrorMsg = "密码错误！";
                        return res;
                    }
                }
                // Relative file names are resolved against this folder; it is not created here, so
                // SOF_GGZY_OpenLocalPdf or SOF_GGZY_OpenNetWorkPdf normally runs first.
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                // GetUploadFilePath returns null for names that resolve outside the uploads
                // folder, so such names get the same 'file not found' answer as missing files.
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null || !File.Exists(pdfPath))
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                // A fresh 32-hex-character name per call keeps outputs from different calls apart;
                // the seal image reuses it as gz_<name>.gif in the same folder.
                string outfileName = Guid.NewGuid().ToString("D").Replace("-", "") + ".pdf";
                string outPutPath = tempDir + outfileName;
                string seal_img = tempDir + "gz_" + outfileName.Replace(".pdf", ".gif");
                // Takes the first seal whose sealid equals the requested sealId; later duplicates
                // are ignored.
                SealItemModel sealModel = seallist.seallist.Where(u => u.sealid == cp.sealId).FirstOrDefault();
                //读取印章数据
                if (sealModel == null)
                {
                    res.ErrorMsg = "签章信息不存在！";
                    return res;
                }
                // sealpic holds Base64 image data; it is decoded and written to a temporary image
                // file that is passed to the signing library and deleted after SignPdf returns.
                byte[] byteArray = Convert.FromBase64String(sealModel.sealpic);
                using (MemoryStream ms = new MemoryStream(byteArray))
                using (Bitmap bitmap = new Bitmap(ms))
                {
                    bitmap.Save(seal_img);
                }
                //盖章坐标
                float x = cp.x * 3 / 4;
                // Both coordinates are scaled to three quarters of the value the caller sent, e.g.
                // 400 becomes 300.
                float y = cp.y * 3 / 4;

                // Stays empty unless gzType is 2; for other types an empty list is passed along
                // with cp.page and cp.keyWords.
                List<int> pages = new List<int>();
                if (cp.gzType == 2)
                {
                    // Accepts lxType only if it is non-empty and contains exactly one kind of
                    // separator: '1,3,5' and '2-4' pass, while '7' (no separator) and '1-3,5'
                    // (both) are rejected. A null lxType fails the first test before IndexOf is
                    // reached.
                    if (!(!string.IsNullOrEmpty(cp.lxType) && (cp.lxType.IndexOf("-") != -1 || cp.lxType.IndexOf(",") != -1)) || (cp.lxType.IndexOf("-") > -1 && cp.lxType.IndexOf(",") > -1))
                    {
                        res.ErrorMsg = "格式错误！";
                        return res;
                    }
                    // The comma form lists pages explicitly in the given order, e.g. '3,1,3'
                    // yields [3,1,3]; a non-numeric entry makes int.Parse throw, which the catch
                    // reports with code 500.
                    if (cp.lxType.IndexOf(",") > -1)
                    {
                        for (int i = 0; i < cp.lxType.Split(',').Length; i++)
                        {
                            pages.Add(int.Parse(cp.lxType.Split(',')[i]));
                        }
                    }
                    else
                    {
                        // Only the first two dash-separated numbers are used, inclusive: '2-4'
                        // yields [2,3,4], '2-4-6' also yields [2,3,4], and '5-2' yields no pages.
                        int start = int.Parse(cp.lxType.Split('-')[0]);
                        int end = int.Parse(cp.lxType.Split('-')[1]);
                        for (int i = start; i <= end; i++)
                        {
                            pages.Add(i);
                        }
                    }
                }
                string errorStr = "";
                // On failure errorStr carries the library's message into ErrorMsg; on success the
                // caller gets only the output file name inside the uploads folder.
                bool gzIsSuccess = UkeySign.SignPdf(pdfPath, outPutPath, seal_img, cp.page, x, y, cp.gzType, cp.keyWords, pages, ref errorStr);
                // The temporary seal image is removed whether signing succeeded or failed.
                File.Delete(seal_img);
                if (gzIsSuccess)
                {
                    GetReturn(outfileName, ref res);
                }
                else
                {
                    res.ErrorMsg = errorStr;
                }
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_PTGZ:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }

        /// <summary>
        /// 合并盖章
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_MergeGZ(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                // Only gzType 5 is accepted; after this check the method follows the same steps as
                // SOF_GGZY_PTGZ.
                if (cp.gzType != 5)
                {
                    res.ErrorMsg = "合并盖章类型不对！";
                    return res;
                }
                if (!string.IsNullOrEmpty(cp.pin))
                {
                    GGZY_CrypyAPI api = new GGZY_CrypyAPI();
                    string pinState = api.GGZY_VerifyPIN(cp.pin);
                    if (pinState.Split('@')[0] != "0")
                    {
                        res.ErrorMsg = "密码错误！";
                        return res;
                    }
                }
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null || !File.Exists(pdfPath))
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                string outfileName = Guid.NewGuid().ToString("D").Replace("-", "") + ".pdf";
                string outPutPath = tempDir + outfileName;
                string seal_img = tempDir + "gz_" + outfileName.Replace(".pdf", ".gif");
                SealItemModel sealModel = seallist.seallist.Where(u => u.sealid == cp.sealId).FirstOrDefault();
                //读取印章数据
                if (sealModel == null)
                {
                    res.ErrorMsg = "签章信息不存在！";
                    return res;
                }
                byte[] byteArray = Convert.FromBase64String(sealModel.sealpic);
                using (MemoryStream ms = new MemoryStream(byteArray))
                using (Bitmap bitmap = new Bitmap(ms))
                {
                    bitmap.Save(seal_img);
                }
                //盖章坐标
                float x = cp.x * 3 / 4;
                float y = cp.y * 3 / 4;

                List<int> pages = new List<int>();
                if (cp.gzType == 2)
                {
                    if (!(!string.IsNullOrEmpty(cp.lxType) && (cp.lxType.IndexOf("-") != -1 || cp.lxType.IndexOf(",") != -1)) || (cp.lxType.IndexOf("-") > -1 && cp.lxType.IndexOf(",") > -1))
                    {
                        res.ErrorMsg = "格式错误！";
                        return res;
                    }
                    if (cp.lxType.IndexOf(",") > -1)
                    {
                        for (int i = 0; i < cp.lxType.Split(',').Length; i++)
                        {
                            pages.Add(int.Parse(cp.lxType.Split(',')[i]));
                        }
                    }
                    else
                    {
                        int start = int.Parse(cp.lxType.Split('-')[0]);
                        int end = int.Parse(cp.lxType.Split('-')[1]);
                        for (int i = start; i <= end; i++)
                        {
                            pages.Add(i);
                        }
                    }
                }
                string errorStr = "";
                // Same library call as plain stamping, told apart only by the gzType value 5
                // passed in.
                bool gzIsSuccess = UkeySign.SignPdf(pdfPath, outPutPath, seal_img, cp.page, x, y, cp.gzType, cp.keyWords, pages, ref errorStr);
                File.Delete(seal_img);
                if (gzIsSuccess)
                {
                    GetReturn(outfileName, ref res);
                }
                else
                {
                    res.ErrorMsg = errorStr;
                }
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_ParseCert:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }
        /// <summary>
        /// 获取pdf文件信息
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_GetPdfInfo(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null)
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                // The library's info model is serialized, and that JSON text rather than the
                // object becomes Result.
                PdfInfoModel pdfInfo = PdfUtility.GetPdfInfo(pdfPath);
                string s = JsonConvert.SerializeObject(pdfInfo);
                GetReturn(s, ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_GetPdfInfo:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }

        /// <summary>
        /// 获取pdf文件所有签名域信息列表
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_GetPdfSealInfo(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null)
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                List<PdfSealInfoModel> pdfInfo = PdfUtility.GetPdfSealInfo(pdfPath, false);
                string s = "";
                // An empty list leaves s empty, so a PDF without signature fields is reported as
                // the generic failure rather than as an empty JSON array.
                if (pdfInfo.Count > 0)
                {
                    s = JsonConvert.SerializeObject(pdfInfo);
                }
                GetReturn(s, ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_GetPdfInfo:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }

        /// <summary>
        /// 获取pdf文件签名域信息
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_GetSignatureSealInfo(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                // name selects one signature field and is required before the file path is even
                // resolved.
                if (string.IsNullOrEmpty(cp.name))
                {
                    res.ErrorMsg = "名称不存在！";
                    return res;
                }
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null || !File.Exists(pdfPath))
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                SignatureSealInfoModel pdfInfo = PdfUtility.GetSignatureSealInfo(pdfPath, cp.name);

                string s = "";
                // A null lookup result, e.g. no field with that name, becomes the generic failure
                // through the empty string.
                if (pdfInfo != null)
                {
                    s = JsonConvert.SerializeObject(pdfInfo);
                }
                GetReturn(s, ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_GetSignatureSealInfo:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }
        /// <summary>
        /// 解析签名域证书，获取证书信息
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_ViewSignatureCertInfo(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                if (string.IsNullOrEmpty(cp.name))
                {
                    res.ErrorMsg = "名称不存在！";
                    return res;
                }
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null || !File.Exists(pdfPath))
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                SignatureSealInfoModel pdfInfo = PdfUtility.GetSignatureSealInfo(pdfPath, cp.name);

                string s = "";
                if (pdfInfo != null)
                {
                    // The certificate stored with the named signature field is parsed by
                    // X509Helper; if either the field or the parsed certificate is null, the
                    // result is the generic failure.
                    CertificateX certInfo = X509Helper.GetCertInfo(pdfInfo.cert);
                    if (certInfo != null)
                    {
                        s = JsonConvert.SerializeObject(certInfo);
                    }
                }
                GetReturn(s, ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_GetSignatureSealInfo:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }

        /// <summary>
        /// 删除签名域
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_DelSignature(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                if (string.IsNullOrEmpty(cp.name))
                {
                    res.ErrorMsg = "名称不存在！";
                    return res;
                }
                string tempDir = AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null || !File.Exists(pdfPath))
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                // The library writes its result to a new file under this fresh name in the uploads
                // folder, and that name is returned on success.
                string outfileName = Guid.NewGuid().ToString().Replace("-", "") + ".pdf";
                ValidInfoModel validInfo = PdfUtility.DelSignature(pdfPath, cp.name, tempDir + outfileName);
                // The outcome comes from the library's isvalid flag, and its remark becomes the
                // error text when the flag is false.
                if (validInfo.isvalid)
                {
                    res.Status = 1;
                    res.ErrorCode = 0;
                    res.Result = outfileName;
                }
                else
                {
                    res.ErrorMsg = validInfo.remark;
                }
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_DelSignature:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }

        /// <summary>
        /// 打开本地PDF文件
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_OpenLocalPdf(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                // Creates the uploads folder that the stamping and query methods read from.
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                // Here fileName is a full path on the local machine, not a name inside uploads;
                // the file is copied in so later calls can refer to it by the returned name.
                if (!File.Exists(cp.fileName))
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                string pdfPath = Guid.NewGuid().ToString().Replace("-", "") + ".pdf";
                string outPutPath = tempDir + pdfPath;
                // File.Copy without overwrite; the fresh random name keeps it from colliding with
                // an existing file.
                File.Copy(cp.fileName, outPutPath);
                // Only the bare file name is returned, which is the form GetUploadFilePath expects
                // in later calls.
                GetReturn(pdfPath, ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_OpenNetWorkPdf:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }
        /// <summary>
        /// 打开网络PDF文件
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_OpenNetWorkPdf(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                // fileName carries a URL here, and the whole response body is downloaded into
                // memory before the uploads folder is checked.
                string FileUrl = cp.fileName;
                WebClient dl = new WebClient();
                byte[] contentInByte = dl.DownloadData(FileUrl);
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                // Saved under a new random name with a .pdf extension whatever the URL served.
                string outfileName = Guid.NewGuid().ToString().Replace("-", "") + ".pdf";
                string outPutPdf = tempDir + outfileName;
                File.WriteAllBytes(outPutPdf, contentInByte);
                GetReturn(outfileName, ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_OpenNetWorkPdf:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }
        #endregion
        #region 印章工具方法
        /// <summary>
        ///  判断印章工具是否已安装
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_IsExist()
        {
            ReturnModel res = new ReturnModel();
            try
            {
                // The library reports availability as a bool: true becomes Result true and false
                // becomes the generic failure.
                GetReturn(sealToolHelper.GGZY_IsExist(dllPath), ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_IsExist:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }
        /// <summary>
        /// 读取印章工具印章数据
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_ReadSealsData()
        {
            ReturnModel res = new ReturnModel();
            try
            {
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                if (!Directory.Exists(tempDir))
                {
                    Directory.CreateDirectory(tempDir);
                }
                // Replaces the shared seal list that stamping methods search by sealId; it is
                // returned as JSON only when it holds at least one seal, otherwise the call fails
                // generically.
                seallist = sealToolHelper.GGZY_ReadSealsData(dllPath);
                string s = "";
                if (seallist != null && seallist.seallist.Count > 0)
                {
                    s = JsonConvert.SerializeObject(seallist);
                }
                GetReturn(s, ref res);
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_ReadSealsData:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }

        #endregion
        #region 二维码签章相关操作
        /// <summary>
        /// 获取请求参数并移除特殊字符
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        private static string GetStr(object objparam)
        {
            // Removes every LF, tab and CR anywhere in the text, including inside JSON string
            // values; a null objparam throws here and ends up as a 500 result in the caller's
            // catch.
            return objparam.ToString().Replace("\n", "").Replace("\t", "").Replace("\r", "");
        }
        /// <summary>
        /// 得到上传目录内的文件完整路径，不在目录内时返回null
        /// </summary>
        /// <param name="tempDir"></param>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private static string GetUploadFilePath(string tempDir, string fileName)
        {
            // GetFullPath resolves '.' and '..' segments, so '../x.pdf' lands in the parent of
            // uploads, and a rooted fileName replaces the base in Path.Combine; both then fail the
            // prefix test. A null name resolves to the folder itself.
            string baseFull = Path.GetFullPath(tempDir);
            string full = Path.GetFullPath(Path.Combine(baseFull, fileName ?? ""));
            // Case-insensitive prefix test against the resolved uploads folder; because tempDir
            // ends with a separator, a sibling folder such as uploads2 does not match.
            if (!full.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return full;
        }
        /// <summary>
        /// 二维码获取创建
        /// </summary>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_CreateQrcode()
        {
            ReturnModel res = new ReturnModel();
            try
            {
                QrcodeCreateEntity param = new QrcodeCreateEntity();
                // Only a fixed type and a random one-off sign value are sent; when the code is
                // "200", the service's data object becomes Result unchanged through the generic
                // GetReturn.
                param.type = "06";
                param.sign = Guid.NewGuid().ToString().Replace("-", "");
                string method = "/qrcode/create";
                string p1Param = JsonConvert.SerializeObject(param);
                var p1Res = GetCreateRes(p1Param, method);
                GetReturn(p1Res, ref res);
            }

            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_CreateQrcode:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }
        /// <summary>
        /// 通过UUID 获取印章列表
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        public static ReturnModel SOF_GGZY_QrcodeSealsList(object objparam)
        {
            ReturnModel res = new ReturnModel();
            try
            {
                // The caller's JSON is read as a CreateResEntity and serialized again as the query
                // body, so only fields known to that type are sent.
                CreateResEntity param = JsonConvert.DeserializeObject<CreateResEntity>(GetStr(objparam));
                string method = "/qrcode/query";
                string p1Param = JsonConvert.SerializeObject(param);
                var p1Res = GetCreateRes(p1Param, method);
                // Seals are read only when the call succeeds and data.status equals "02"; any
                // other reply yields the generic failure and leaves the shared list untouched.
                if (p1Res.code == "200" && p1Res.data.status == "02")
                {
                    // data.sign holds JSON text for a list; only the first element's seals are
                    // copied into a fresh shared list, replacing whatever was read before.
                    List<SealsInfoList> listP1 = JsonConvert.DeserializeObject<List<SealsInfoList>>(p1Res.data.sign);
                    seallist = new SealListModel();
                    foreach (var item in listP1[0].sealsInfoListList)
                    {
                        seallist.seallist.Add(new SealItemModel()
                        {
                            sealid = item.id,
                            sealname = item.name,
                            sealpic = item.img,
                            sealsbase64 = item.sealsBase64
                        });
                    }
                    string s = JsonConvert.SerializeObject(seallist);
                    GetReturn(s, ref res);
                }
                else
                {
                    GetReturn("", ref res);
                }
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_QrcodeSealsList:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            return res;
        }

       
        /// <summary>
        /// 通过接口返回
        /// </summary>
        /// <param name="param"></param>
        /// <param name="method"></param>
        /// <returns></returns>
        public static RetEntity<CreateResEntity> GetCreateRes(string param, string method)
        {
            // method is appended as given, e.g. BaseUrl followed by "/qrcode/query".
            string RequestUrl = BaseUrl + method;
            // The signature covers exactly the JSON body text that is sent, keyed with AppSecret,
            // as 40 lowercase hex characters.
            var sign = SignClass.SignHMACSHA1Format(param, AppSecret);
            string p1Res = HttpWebHelper.GetAppIDReqData(RequestUrl, param, "post", AppKeyId, sign, "");
            // The reply is parsed directly; a reply that is not valid JSON throws into the calling
            // method's catch.
            return JsonConvert.DeserializeObject<RetEntity<CreateResEntity>>(p1Res);
        }

        /// <summary>
        /// 扫描二维码盖章
        /// </summary>
        /// <param name="objparam"></param>
        /// <returns></returns>
        /// 参数二维码二P1、P3。P2签名系统返回
        public static ReturnModel SOF_GGZY_QrGZ(object objparam)
        {
            ReturnModel res = new ReturnModel();
            // Declared outside the try so the finally block can delete whichever temporary files
            // were actually assigned.
            string seal_img = null;
            string tempFile = null;
            string tempSourceFile = null;
            try
            {
                p1Sign = "";
                SOF_GZParam cp = JsonConvert.DeserializeObject<SOF_GZParam>(GetStr(objparam));
                string tempDir = System.AppDomain.CurrentDomain.BaseDirectory + "uploads/";
                string pdfPath = GetUploadFilePath(tempDir, cp.fileName);
                if (pdfPath == null || !File.Exists(pdfPath))
                {
                    res.ErrorMsg = "文件不存在！";
                    return res;
                }
                // uuid ties this request to the QR session; it is checked after the file, so a
                // missing file is reported first.
                if (string.IsNullOrEmpty(cp.uuid))
                {
                    res.ErrorMsg = "uuid为空！";
                    return res;
                }
                string outfileName = Guid.NewGuid().ToString("D").Replace("-", "") + ".pdf";
                string outPutPath = tempDir + outfileName;
                seal_img = tempDir + "gz_" + outfileName.Replace(".pdf", ".gif");
                SealItemModel sealModel = seallist.seallist.Where(u => u.sealid == cp.sealId).FirstOrDefault();
                //读取印章数据
                if (sealModel == null)
                {
                    res.ErrorMsg = "签章信息不存在！";
                    return res;
                }
                byte[] byteArray = Convert.FromBase64String(sealModel.sealpic);
                using (MemoryStream ms = new MemoryStream(byteArray))
                using (Bitmap bitmap = new Bitmap(ms))
                {
                    bitmap.Save(seal_img);
                }
                //盖章坐标
                float x = cp.x * 3 / 4;
                float y = cp.y * 3 / 4;
                //盖章页码
                List<int> pages = new List<int>();
                // Unlike the other stamping methods, gzType 1 puts the single cp.page into the
                // list; gzType 2 parses lxType the same way as SOF_GGZY_PTGZ does.
                if (cp.gzType == 1)
                {
                    pages.Add(cp.page);
                }
                else if (cp.gzType == 2)
                {
                    if (!(!string.IsNullOrEmpty(cp.lxType) && (cp.lxType.IndexOf("-") != -1 || cp.lxType.IndexOf(",") != -1)) || (cp.lxType.IndexOf("-") > -1 && cp.lxType.IndexOf(",") > -1))
                    {
                        res.ErrorMsg = "格式错误！";
                        return res;
                    }
                    if (cp.lxType.IndexOf(",") > -1)
                    {
                        for (int i = 0; i < cp.lxType.Split(',').Length; i++)
                        {
                            pages.Add(int.Parse(cp.lxType.Split(',')[i]));
                        }
                    }
                    else
                    {
                        int start = int.Parse(cp.lxType.Split('-')[0]);
                        int end = int.Parse(cp.lxType.Split('-')[1]);
                        for (int i = start; i <= end; i++)
                        {
                            pages.Add(i);
                        }
                    }
                }
                #region 盖章PDF数据获取以及签名值结果上传
                //用于验证签名值是否同一个签名
                string tempSign = "";
                //临时存放pdf的路径
                tempFile = tempDir + "tempPdf_" + outfileName;
                // Two scratch files share the output name: the source copy that the hash step
                // reads, and the prepared PDF that later receives the signature.
                tempSourceFile = tempDir + "sourceTempPdf_" + outfileName;
                // Filled by the hash step and passed to EmbedSignature so the returned signature
                // is placed into the same prepared file.
                string embedHash = "";
                //复制文件
                File.Copy(pdfPath, tempSourceFile, true);
                // Receives extra text from the hash step, shown to the caller only when no bytes
                // to sign were produced.
                string extraInfo = "";
                string p1PdfStr = "";
                // gzType chooses how the stamp is placed while preparing the bytes to sign: 1 and
                // 2 at x,y on the listed pages, 3 and 4 through separate calls, 4 using
                // cp.keyWords. Any other type leaves p1PdfStr empty and ends in the hash failure
                // message.
                if (cp.gzType == 1 || cp.gzType == 2)
                {
                    p1PdfStr = UkeyHrSign.GetBytesToSign(tempSourceFile, tempFile, seal_img, pages, x, y, ref embedHash, ref extraInfo);
                }
                else if (cp.gzType == 3)
                {
                    p1PdfStr = UkeyHrSign.GetQFBytesToSign(tempSourceFile, tempFile, seal_img, ref embedHash, ref extraInfo);
                }
                else if (cp.gzType == 4)
                {
                    p1PdfStr = UkeyHrSign.GetKeyBytesToSign(tempSourceFile, tempFile, seal_img, cp.keyWords, ref embedHash, ref extraInfo);
                }
                if (!string.IsNullOrEmpty(p1PdfStr))
                {
                    // The prepared bytes are posted under the caller's uuid to /qrcode/result for
                    // the client that scanned the code.
                    CreateResEntity param = new CreateResEntity();
                    param.uuid = cp.uuid;
                    param.type = "07";
                    param.sign = p1PdfStr;
                    string method = "/qrcode/result";
                    string p1Param = JsonConvert.SerializeObject(param);
                    var p1Res = GetCreateRes(p1Param, method);
                    // Polling starts only after the upload reply has code "200".
                    if (p1Res.code == "200")
                    {
                        bool gzIsSuccess = false;
                        //扫描客户端进行扫描等操作
                        for (int i = 0; i < 180; i++)
                        {
                            // Up to 180 queries one second apart, about three minutes plus request
                            // time; the first reply with a non-empty signature is embedded and
                            // ends the loop, even if embedding returns false.
                            method = "/qrcode/query";
                            p1Param = JsonConvert.SerializeObject(param);
                            p1Res = GetCreateRes(p1Param, method);
                            if (p1Res.code == "200" && !string.IsNullOrEmpty(p1Res.data.signature) && p1Res.data.signature != tempSign)
                            {
                                // Joins the prepared file, its hash, the signed bytes, the seal
                                // data and the returned signature and certificate into the final
                                // output file.
                                gzIsSuccess = UkeyHrSign.EmbedSignature(tempFile, outPutPath, embedHash, p1PdfStr, sealModel.sealsbase64, p1Res.data.signature, p1Res.data.cert);
                                tempSign = p1Res.data.signature;
                                break;
                            }
                            Thread.Sleep(1000);
                        }
                        if (gzIsSuccess)
                        {
                            #region 上传结果到接口
                            param.type = "99";
                            GetReturn(outfileName, ref res);
                            #endregion
                        }
                        else
                        {
                            #region 上传结果到接口
                            param.type = "98";
                            // Reached when no signature arrived within the polling window or when
                            // embedding returned false.
                            res.ErrorMsg = "签名值盖章失败！";
                            #endregion
                        }
                        // The outcome is posted back whether or not stamping succeeded, reusing
                        // the uuid and signed bytes with the new type code; the reply does not
                        // change res.
                        method = "/qrcode/result";
                        p1Param = JsonConvert.SerializeObject(param);
                        p1Res = GetCreateRes(p1Param, method);
                    }
                    else
                    {
                        res.ErrorMsg = "哈希值上传失败！";
                    }
                }
                else
                {
                    res.ErrorMsg = "盖章哈希值获取失败：" + extraInfo;
                }
                #endregion
            }
            catch (Exception ex)
            {
                LogHelper.ShowMsg("SOF_GGZY_QrGZ:{0}", ex.Message);
                res.ErrorMsg = ex.Message;
                res.ErrorCode = 500;
            }
            finally
            {
                //删除临时文件
                if (tempFile != null)
                {
                    // File.Delete ignores absent files, so this also works when the hash step
                    // never created tempFile; tempSourceFile is always assigned together with
                    // tempFile.
                    File.Delete(tempFile);
                    File.Delete(tempSourceFile);
                }
                if (seal_img != null)
                {
                    File.Delete(seal_img);
                }
            }
            return res;
        }
        #endregion
    }
}
