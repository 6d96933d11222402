using System.IO;

namespace Drawing
{
    /// <summary>
    /// The drawing test's trace: lines go to DrawingLog.txt in the working directory, and only
    /// when the log is enabled.
    /// </summary>
    public class SolroviaDrawingLog
    {
        private const string LOG_FILE_NAME = "DrawingLog.txt";
        private readonly bool _enabled;
        private StreamWriter _writer;

        public SolroviaDrawingLog(bool enabled)
        {
            _enabled = enabled;
        }

        public void WriteLine(string text)
        {
            if (!_enabled) return;
            if (_writer == null) _writer = File.AppendText(LOG_FILE_NAME);
            _writer.WriteLine(text);
        }

        public void CloseLogFile()
        {
            if (_writer != null) _writer.Close();
            _writer = null;
        }
    }
}
