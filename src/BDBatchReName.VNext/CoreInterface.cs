/*
 * Forwards the login check, batch-rename command, and registration and expiry queries to one
 * shared core object. Calls go through dynamic binding, so each static method is a thin
 * pass-through with no logic or state of its own.
 */
using System;

using BDBatchReName.Core;

using CefSharp;
using CefSharp.WinForms;

namespace BDBatchReName
{
    public  class CoreInterface
    {
        /// <summary>
        /// Captured once before first use. Members are resolved at runtime, so a missing or
        /// mismatched member fails only when called, with a binder exception.
        /// </summary>
        private static readonly dynamic Core = Program.ReNameCore.dalCore;

        public static void ExecuteCheckLogin(ChromiumWebBrowser webBrowser)
        {
            Core.ExecuteCheckLogin(webBrowser);
        }

        public static void ExecuteReNameCommand(ChromiumWebBrowser webBrowser, string filepath, string newfilename)
        {
            Core.ExecuteReNameCommand(webBrowser, filepath, newfilename);
        }

        public static string GetRegCode()
        {
            return Core.GetRegCode();
        }

        public static bool IsReg()
        {
            return Core.IsReg();
        }

        public static bool Reg(string activCode)
        {
            return Core.Reg(activCode);
        }

        public static bool DateTimeIsMatch()
        {
            return Core.DateTimeIsMatch();
        }

        public static DateTime GetEndTime()
        {
            return Core.GetEndTime();
        }

        public static bool IsTimeOut()
        {
            return Core.IsTimeOut();
        }

    }
}
