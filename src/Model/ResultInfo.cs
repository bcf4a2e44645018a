namespace Model
{
    /// <summary>
    /// Since int defaults to 0, a ResultInfo whose _errno is never set reads as normal.
    /// </summary>
    public class ResultInfo
    {
        /// <summary>
        /// 0:正常，非零:错误
        /// </summary>
        public int _errno { get; set; }

        /// <summary>
        /// 返回值
        /// </summary>
        public string result { get; set; }

        /// <summary>
        /// 操作完成后返回的cookies
        /// </summary>
        public string cookies { get; set; }

        /// <summary>
        /// 错误信息
        /// </summary>
        public string errmsg { get; set; }
    }
}
