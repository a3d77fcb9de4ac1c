using System;
using System.IO;

namespace NorleRio
{
    /// <summary>
    /// A plain log file: every message flushed is appended as one line with its time.
    /// </summary>
    public class MessLog
    {
        private string fFileName;

        public MessLog(string fileName)
        {
            fFileName = fileName;
        }

        public void Flush(string mess)
        {
            // Write the message out at once, so nothing is lost when the program stops
            File.AppendAllText(fFileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + mess + Environment.NewLine);
        }
    }
}
