/*
 * JSON shapes for the signing platform's API: a generic envelope with code, message and data, the
 * QR-code session fields and creation parameters, and the seal list sent back from the phone.
 */
using System.Collections.Generic;

namespace BrariVia
{
    /// <summary>
    /// 签章平台接口返回
    /// </summary>
    public class RetEntity<T>
    {
        public string code { get; set; }
        public string msg { get; set; }
        /// <summary>
        /// Its type is whatever T the caller chooses when deserializing the response.
        /// </summary>
        public T data { get; set; }
    }

    /// <summary>
    /// 二维码会话：创建、查询和结果上传
    /// </summary>
    public class CreateResEntity
    {
        public string uuid { get; set; }
        /// <summary>
        /// 06创建，07上传哈希值，98失败，99完成
        /// </summary>
        public string type { get; set; }
        public string sign { get; set; }
        /// <summary>
        /// 02已扫描
        /// </summary>
        public string status { get; set; }
        public string signature { get; set; }
        public string cert { get; set; }
    }

    /// <summary>
    /// 二维码创建参数
    /// </summary>
    public class QrcodeCreateEntity
    {
        public string type { get; set; }
        public string sign { get; set; }
    }

    /// <summary>
    /// 手机端返回的印章列表
    /// </summary>
    public class SealsInfoList
    {
        public List<SealsInfoItem> sealsInfoListList { get; set; }
    }

    /// <summary>
    /// 手机端印章
    /// </summary>
    public class SealsInfoItem
    {
        public string id { get; set; }
        public string name { get; set; }
        public string img { get; set; }
        public string sealsBase64 { get; set; }
    }
}
