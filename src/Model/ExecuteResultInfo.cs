using System.Collections.Generic;

namespace Model
{
    /// <summary>
    /// errFiles starts null, so callers must assign a list before adding entries.
    /// </summary>
    public class ExecuteResultInfo
    {
        /// <summary>
        /// 是否完成
        /// </summary>
        public bool success { get; set; }

        /// <summary>
        /// 失败的文件
        /// </summary>
        public List<string> errFiles { get; set; }
    }
}
