/*
 * Writes timestamped log lines to the console and to Log\log.txt under the application's base
 * directory. Creating an instance starts a fresh file and deletes any earlier one, so construction
 * must come before the log methods append to it. Both log methods open, append to and close the
 * file on each call. LogAlways skips the file write while its busy flag is set and catches I/O
 * errors; LogLine has no such guard, so its I/O errors reach the caller.
 */
using System;
using System.Text;
using System.IO;

namespace RaceDirector.Classes
{
    public class Logging
    {
        private static string LogFilename = "log.txt";
        /// <summary>
        /// Static, so the path is built once from the base directory; the constructor and both log
        /// methods share it.
        /// </summary>
        private static string LogFilePath = AppDomain.CurrentDomain.BaseDirectory + "\\Log\\" + LogFilename;
        private string oldLine;
        private bool busy = false;

        public Logging()
        {
            if (!System.IO.Directory.Exists(AppDomain.CurrentDomain.BaseDirectory + "\\Log\\"))
            {
                System.IO.Directory.CreateDirectory(AppDomain.CurrentDomain.BaseDirectory + "\\Log\\");
            }
            // Deleting first means each run's log holds only that run's lines.
            if (System.IO.File.Exists(LogFilePath))
            {
                System.IO.File.Delete(LogFilePath);
            }
            

            using (System.IO.FileStream fs = System.IO.File.Create(LogFilePath))
            {
                // The file starts with a one-line header before any timestamped entries are
                // appended.
                Byte[] Tekst = new UTF8Encoding(true).GetBytes("Start Device updater Log file\n");
                fs.Write(Tekst, 0, Tekst.Length);
                fs.Close();
            }

        }

        public void LogAlways(string line)
        {
            Console.WriteLine(line);
            string time = GetTimestamp(DateTime.Now);
            string line1 = time + " - " + line;
            // While one call is writing, the flag makes a concurrent call skip the file and reach
            // only the console.
            if (busy == false)
            {
                busy = true;
                try
                {
                    using (StreamWriter writer = new StreamWriter(LogFilePath, true))
                    {
                        writer.WriteLine(line1);
                        writer.Close();
                        writer.Dispose();
                    }
                }
                catch (System.IO.IOException er)
                {
                    // An IOException drops only this line from the file; the console copy was
                    // already written.
                    Console.WriteLine("CATCHBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSYBUSY");
                }
            }
            busy = false;
        }


        public void LogLine(string line)
        {
            Console.WriteLine(line);
            string time = GetTimestamp(DateTime.Now);
            string line1 = time + " - " + line;
            // The true argument appends instead of overwriting the file the constructor created.
            using (StreamWriter writer = new StreamWriter(LogFilePath, true))
            {
                writer.WriteLine(line1);
                writer.Close();
                writer.Dispose();
            }
        }

        public static string GetTimestamp(DateTime value)
        {
            // HH gives a 24-hour clock and the value has whole-second precision.
            return value.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
