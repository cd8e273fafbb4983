/*
 * Appends lines to a text file and rolls over to a numbered sibling file once a line count is
 * exceeded. Open must run before WriteLine, since the writer stays null until then. Every file
 * opened, the first included, raises LogFileCreated with its path.
 */
using System;
using System.IO;

namespace QuareFen.Logging
{
    internal class FileLogger
    {
        private string filePathWithoutExtension;
        private string fileExtension;

        private Stream stream;
        private StreamWriter writer;
        private uint linesLimit;
        private uint printedLinesInFile;
        private int fileIdx = 0;

        public FileLogger(uint linesLimit = 10000)
        {
            this.linesLimit = linesLimit;
        }

        public event LogFileCreatedDelegate LogFileCreated;

        public void Open(string filePath)
        {
            // Splitting off the extension lets rollover files become run_1.log, run_2.log and so
            // on next to run.log.
            filePathWithoutExtension = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath));
            fileExtension = Path.GetExtension(filePath);
            OpenFile(filePath);
        }

        public void WriteLine(string message)
        {
            // Writes after Close reach the disposed writer, and the exception is swallowed, so the
            // line is dropped.
            try
            {
                writer.WriteLine(message);
                ++printedLinesInFile;
                // The check follows the write, so with a limit of 10000 a file holds 10001 lines
                // before the switch.
                if (printedLinesInFile > linesLimit)
                {
                    OpenNewLogFile();
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        public void Close()
        {
            writer?.Flush();
            stream?.Flush();
            writer?.Close();
            stream?.Close();
        }

        private void OpenFile(string filePath)
        {
            // Releases the previous file before the next one is opened; FileMode.Append then adds
            // to a file of the same name rather than truncating it.
            Close();

            stream = new FileStream(filePath, FileMode.Append);
            writer = new StreamWriter(stream);
            writer.AutoFlush = true;
            printedLinesInFile = 0;

            LogFileCreated?.Invoke(this, filePath);
        }

        private void OpenNewLogFile()
        {
            ++fileIdx;
            var filePath = filePathWithoutExtension + "_" + fileIdx.ToString() + fileExtension;
            OpenFile(filePath);
        }
    }
}
