namespace BrariVia
{
    /// <summary>
    /// 盖章及文件操作参数
    /// </summary>
    public class SOF_GZParam
    {
        /// <summary>
        /// UKey密码
        /// </summary>
        public string pin { get; set; }
        /// <summary>
        /// 文件名（本地路径、网络地址或上传目录内的文件名）
        /// </summary>
        public string fileName { get; set; }
        public string sealId { get; set; }
        /// <summary>
        /// 盖章坐标（像素，左上角为原点）
        /// </summary>
        public float x { get; set; }
        public float y { get; set; }
        public int page { get; set; }
        /// <summary>
        /// 盖章类型：1单页，2连续页，3骑缝章，4关键字，5合并盖章
        /// </summary>
        public int gzType { get; set; }
        /// <summary>
        /// 连续页："1,3" 或 "2-4"
        /// </summary>
        public string lxType { get; set; }
        public string keyWords { get; set; }
        /// <summary>
        /// 签名域名称
        /// </summary>
        public string name { get; set; }
        public string uuid { get; set; }
    }
}
