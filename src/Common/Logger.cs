using System;

namespace Evritra.Voice.Common
{
    /// <summary>
    /// Writes one line a call to the console: time, level, class.method and text
    /// </summary>
    public class Logger
    {
        private static readonly Logger _sInstance = new Logger();
        private static object _sLock = new object();

        public static Logger Instance
        {
            get { return _sInstance; }
        }

        public void Debug(string className, string method, string format, params object[] args)
        {
            Write("DEBUG", className, method, format, args);
        }

        public void Info(string className, string method, string format, params object[] args)
        {
            Write("INFO", className, method, format, args);
        }

        public void Warn(string className, string method, string format, params object[] args)
        {
            Write("WARN", className, method, format, args);
        }

        public void Error(string className, string method, string format, params object[] args)
        {
            Write("ERROR", className, method, format, args);
        }

        private void Write(string level, string className, string method, string format, params object[] args)
        {
            // Texts that hold JSON braces come without args, so only a call with args is formatted.
            string text = (args != null && args.Length > 0) ? string.Format(format, args) : format;
            lock (_sLock)
            {
                Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}.{3}: {4}", DateTime.Now, level, className, method, text);
            }
        }
    }
}
