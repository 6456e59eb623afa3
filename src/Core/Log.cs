using System.IO;

namespace PribeVo.Core
{
    /// <summary>One small text file that downloads, installs, play passes and
    /// messages are written to, so a player who hits a snag can send it on.
    /// Must never throw: a broken log cannot be allowed to break the app.</summary>
    public static class Log
    {
        /// <summary>
        /// Serialises writes from the UI thread and from download and install workers.
        /// </summary>
        private static readonly object gate = new object();

        private static string FilePath => Path.Combine(Paths.Data, "launcher.log");

        public static void Write(string text)
        {
            try
            {
                lock (gate)
                {
                    Directory.CreateDirectory(Paths.Data);
                    // Keep it from growing forever: roll over at about 1 MB.
                    var f = new FileInfo(FilePath);
                    // Only one older file is kept, overwritten at each rollover, so the log stays
                    // near 2 MB at most.
                    if (f.Exists && f.Length > 1_000_000) File.Move(FilePath, FilePath + ".old", true);
                    File.AppendAllText(FilePath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + "  " + text + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
