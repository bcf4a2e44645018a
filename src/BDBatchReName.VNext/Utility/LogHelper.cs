/*
 * Sends error, fatal, debug, info and warning messages to one log4net logger that is created once
 * for the class, and attaches an exception whenever one is given. Only the two Error overloads
 * check for empty or null input before writing; the other levels hand their message to log4net as
 * it is.
 */
using System;
using System.Reflection;
using log4net;
using log4net.Repository;

namespace BDBatchReName
{
    /// <summary>
    /// 日志操作类
    /// </summary>
    public class LogHelper
    {
        /// <summary>
        /// GetCurrentMethod runs inside the static initializer, so DeclaringType is LogHelper
        /// itself, and every entry carries this logger name whichever class made the call.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// 输出错误日志
        /// </summary>
        /// <param name="ex">异常信息</param>
        public static void Error(Exception ex)
        {
            // A null exception writes nothing, so a caller can pass an exception variable without
            // checking it first.
            if (ex != null)
                log.Error(ex);
        }
        /// <summary>
        /// 一般日志
        /// </summary>
        /// <param name="message">提示信息</param>
        /// <param name="ex">异常信息(可选)</param>
        public static void Error(string message, Exception ex = null)
        {
            // Three outcomes are possible: the message alone, the message with the exception, or
            // the exception alone when the message is empty. An empty message with a null
            // exception writes nothing.
            if (ex == null)
            {
                if (!string.IsNullOrEmpty(message))
                    log.Error(message);
            }
            else
            {
                if (!string.IsNullOrEmpty(message))
                    log.Error(message, ex);
                else
                    log.Error(ex);
            }
        }

        /// <summary>
        /// Unlike Error, this method does not check the message, so a null or empty message is
        /// still sent to log4net at Fatal level.
        /// </summary>
        public static void Fatal(string message, Exception ex=null)
        {
            if(ex == null)
            {
                log.Fatal(message);
            }else
            {
                log.Fatal(message, ex);
            }
        }


        public static void Debug(string message, Exception ex = null)
        {
            if (ex == null)
                log.Debug(message);
            else
                log.Debug(message, ex);
        }

        public static void Info(string message, Exception ex = null)
        {
            if (ex == null)
                log.Info(message);
            else
                log.Info(message, ex);
        }


        public static void Warn(string message, Exception ex = null)
        {
            if (ex == null)
                log.Warn(message);
            else
                log.Warn(message, ex);

        }
    }
}
