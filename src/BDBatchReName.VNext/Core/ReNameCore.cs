namespace BDBatchReName.Core
{
    /// <summary>
    /// 核心入口，CoreInterface 经 dalCore 调用核心
    /// </summary>
    public class ReNameCore
    {
        /// <summary>
        /// The one DalCore the app uses. CoreInterface reaches it through Program.ReNameCore.
        /// </summary>
        public DalCore dalCore = new DalCore();
    }
}
