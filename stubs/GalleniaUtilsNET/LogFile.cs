// Replacement for the maker's GalleniaUtilsNET library, which can't be had here: a log file that
// text is appended to, with only the members that SelfUpdater calls.
using System;
using System.IO;

namespace GalleniaUtilsNET
{
    public class LogFile
    {
        private string  fileName;

        /// <summary>
        /// Creates the file's folder when it is missing.
        /// </summary>
        public LogFile(string fileName)
        {
            this.fileName = fileName;
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
        }

        /// <summary>
        /// Appends the formatted text as it is (callers bring their own line ends), after the date
        /// and time when addDateTime is true.
        /// </summary>
        public void Log(bool addDateTime, string format, params object[] args)
        {
            string  text = string.Format(format, args);

            if (addDateTime)
                text = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text;

            File.AppendAllText(fileName, text);
        }

        public void Log(string format, params object[] args)
        {
            Log(true, format, args);
        }
    }
}
