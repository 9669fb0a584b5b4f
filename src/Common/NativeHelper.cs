/*
 * Starts a program directly, without the shell, and reports only whether Process.Start returned a
 * process; any exception is logged and becomes false.
 */
using System;
using System.Diagnostics;

namespace Evritra.Voice.Common
{
    public class NativeHelper
    {
        /// <summary>
        /// Start a program with its arguments
        /// </summary>
        /// <returns>whether the program started</returns>
        public static bool LaunchDesktopApp(string pathname, string param)
        {
            try
            {
                // The Process handle is disposed at once, while the started program keeps running.
                using (Process process = Process.Start(new ProcessStartInfo(pathname, param) { UseShellExecute = false }))
                {
                    return process != null;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("NativeHelper", "LaunchDesktopApp", "Exception : " + e.Message);
                return false;
            }
        }
    }
}
