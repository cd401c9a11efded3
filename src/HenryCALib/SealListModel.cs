/*
 * These are the JSON shapes the seal tool returns: a list of seals, each with an id, a name, a
 * base64 picture and seal data.
 */
using System.Collections.Generic;

namespace HenryCALib
{
    /// <summary>
    /// 印章列表
    /// </summary>
    public class SealListModel
    {
        /// <summary>
        /// If the JSON has no seallist key, the list stays empty instead of null.
        /// </summary>
        public List<SealItemModel> seallist { get; set; } = new List<SealItemModel>();
    }

    /// <summary>
    /// 印章：编号、名称、图片（base64）和印章数据
    /// </summary>
    public class SealItemModel
    {
        public string sealid { get; set; }
        public string sealname { get; set; }
        public string sealpic { get; set; }
        public string sealsbase64 { get; set; }
    }
}
