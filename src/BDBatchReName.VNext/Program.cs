/*
 * Sets up log4net, then checks the clock before any window opens. If the clock is earlier than the
 * last recorded run, the program shows a message and exits; otherwise MainForm runs on this STA
 * thread.
 */
using System;
using System.Windows.Forms;
using BDBatchReName.Core;

namespace BDBatchReName
{
    static class Program
    {
        /// <summary>
        /// 核心实例，CoreInterface 经它调用核心
        /// </summary>
        public static ReNameCore ReNameCore = new ReNameCore();

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            log4net.Config.XmlConfigurator.Configure();
            // DateTimeIsMatch also records the current time, so each accepted start moves LastTime
            // forward.
            if (!CoreInterface.DateTimeIsMatch())
            {
                MessageBox.Show("系统时间早于上次运行的时间，请校准系统时间后再启动！", "提示");
                return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainForm());
        }
    }
}
