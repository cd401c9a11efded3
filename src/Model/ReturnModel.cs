namespace BrariVia
{
    /// <summary>
    /// 接口返回结果
    /// </summary>
    public class ReturnModel
    {
        /// <summary>
        /// 状态：1成功，0失败
        /// </summary>
        public int Status { get; set; }
        /// <summary>
        /// 错误码
        /// </summary>
        public int ErrorCode { get; set; }
        /// <summary>
        /// 错误信息
        /// </summary>
        public string ErrorMsg { get; set; }
        /// <summary>
        /// 返回数据
        /// </summary>
        public object Result { get; set; }
    }

    /// <summary>
    /// 页面请求：方法名和参数
    /// </summary>
    public class RequestModel
    {
        public string method { get; set; }
        public object param { get; set; }
    }
}
