/*
 * Plain data objects returned by the PDF utilities. They hold document and page sizes in points,
 * signature field positions with signer and time, one signature's details with its certificate,
 * and a success flag with a message.
 */
using System.Collections.Generic;

namespace HenryPDFLib.Model
{
    /// <summary>
    /// PDF文件信息：页数和各页大小（磅）
    /// </summary>
    public class PdfInfoModel
    {
        public int pagecount { get; set; }
        public List<PdfPageModel> pages { get; set; }
    }

    /// <summary>
    /// 页面大小（磅）
    /// </summary>
    public class PdfPageModel
    {
        /// <summary>
        /// Page numbers start at 1, matching the loop in PdfUtility.GetPdfInfo.
        /// </summary>
        public int page { get; set; }
        public float width { get; set; }
        public float height { get; set; }
    }

    /// <summary>
    /// 签名域信息：名称、页码、位置（磅，左下角为原点）、签名人和签名时间
    /// </summary>
    public class PdfSealInfoModel
    {
        public string name { get; set; }
        /// <summary>
        /// Stays 0, like the four coordinates, when iTextSharp reports no widget position for the
        /// field.
        /// </summary>
        public int page { get; set; }
        public float left { get; set; }
        public float bottom { get; set; }
        public float right { get; set; }
        public float top { get; set; }
        public string signer { get; set; }
        public string signtime { get; set; }
    }

    /// <summary>
    /// 签名详细信息，cert为签名证书（base64）
    /// </summary>
    public class SignatureSealInfoModel
    {
        public string name { get; set; }
        public string signer { get; set; }
        public string signtime { get; set; }
        /// <summary>
        /// The result of PdfPkcs7.Verify, which checks the signature against the document bytes it
        /// covers.
        /// </summary>
        public bool isvalid { get; set; }
        public string cert { get; set; }
    }

    /// <summary>
    /// 操作结果
    /// </summary>
    public class ValidInfoModel
    {
        public bool isvalid { get; set; }
        /// <summary>
        /// Text shown to the user, such as the reason a delete failed.
        /// </summary>
        public string remark { get; set; }
    }
}
