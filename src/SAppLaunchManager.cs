/*
 * Starts desktop programs and packaged apps, reporting the outcome as a success flag or a number
 * instead of throwing. Desktop launches go through Process.Start, except when the OS or this
 * process is not 64-bit and the path names an existing file, in which case NativeHelper does the
 * launch. Both methods log their outcome and catch every exception.
 */
using Evritra.Voice.Common;
using System;
using System.Diagnostics;
using System.IO;

namespace Evritra.Voice.Message
{
    public class SAppLaunchManager
    {
        public static bool LaunchDesktopApp(string pathname, string param)
        {
            bool result = false;
            // A null or empty path is rejected before any launch attempt, so the caller gets
            // false.
            if (string.IsNullOrEmpty(pathname))
            {
                Logger.Instance.Error("SAppLaunchManager", "LaunchDesktopApp", "End, pathname is null");
                return false;
            }
            try
            {
                // Only when both the OS and this process are 64-bit does the path go straight to
                // Process.Start. Otherwise the file check below decides the route.
                if (Environment.Is64BitOperatingSystem && Environment.Is64BitProcess)
                {
                    using (Process process = new Process
                    {
                        StartInfo =
                        {
                            FileName = pathname,
                            Arguments = param
                        }
                    })
                    {
                        // The using block disposes only this Process object; the started program
                        // keeps running.
                        process.Start();
                    }
                    result = true;
                }
                else if (File.Exists(pathname))
                {
                    // The bool from NativeHelper becomes the result unchanged.
                    result = NativeHelper.LaunchDesktopApp(pathname, param);
                }
                else
                {
                    // A path that File.Exists rejects still goes to Process.Start. If that throws,
                    // the catch below returns false.
                    using (Process process = new Process
                    {
                        StartInfo =
                        {
                            FileName = pathname,
                            Arguments = param
                        }
                    })
                    {
                        process.Start();
                    }
                    result = true;
                }
            }
            catch (Exception e)
            {
                Logger.Instance.Error("SAppLaunchManager", "LaunchDesktopApp",
                    "End, open app {0} fail, exception is: {1}", pathname, e.Message);
                return false;
            }
            Logger.Instance.Info("SAppLaunchManager", "LaunchDesktopApp", "End, pathname is: {0}, result is {1}",
                pathname, result);
            return result;
        }

        public static uint LaunchUniversalApp(string fullname, string args = null)
        {
            uint result = 0u;
            try
            {
                // The out value is logged as the pid. Any exception resets it to 0, so 0 means the
                // launch failed.
                new ApplicationActivationManager().ActivateApplication(fullname, args, ActivateOptions.None, out result);
                Logger.Instance.Info("SAppLaunchManager", "LaunchUniversalApp", string.Format("app={0} args={1} pid={2}", fullname, args, result));
            }
            catch (Exception ex)
            {
                result = 0u;
                Logger.Instance.Error("SAppLaunchManager", "LaunchUniversalApp", ex.Message ?? "");
            }
            return result;
        }
    }
}
