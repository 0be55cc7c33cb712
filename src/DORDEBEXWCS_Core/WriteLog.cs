/*
 * Log writer: Info ties a title to a new writer. Each Write appends a timestamped line carrying
 * the group and title to that day's file.
 */
namespace DORDEBEXWCS_Core.Tool
{
    /// <summary>
    /// Appends one line per message to a daily file under Log/.
    /// </summary>
    public class WriteLog
    {
        private static readonly object _lock = new object();
        private readonly string _title;

        private WriteLog(string title)
        {
            _title = title;
        }

        public static WriteLog Info(string title) => new WriteLog(title);

        public void Write(string message, string group)
        {
            var folder = Path.Combine(AppContext.BaseDirectory, "Log");
            // One static lock serialises writes from all instances, so concurrent appends to the
            // same file don't interleave.
            lock (_lock)
            {
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, $"{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} [{group}] {_title}: {message}{Environment.NewLine}");
            }
        }
    }
}
