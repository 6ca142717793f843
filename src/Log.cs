/*
 * Appends one timestamped line per call to ZalmeTra.log in the executable's folder. Writers share
 * one lock, and the rest of the program calls it to record arguments, progress and errors.
 */
using System;
using System.IO;
using System.Reflection;

namespace ZalmeTra
{
    public class Log
    {
        /// <summary>
        /// Shared by all callers, so concurrent writes from one process reach the file one at a
        /// time.
        /// </summary>
        static object lockObj = new object();
        public static void Write2Log(string msg)
        {
            lock (lockObj)
            {
                // Any exception while writing is swallowed, so logging never throws into the
                // caller and a failed write just loses that line.
                try
                {
                    msg = DateTime.Now.ToString() + " " + msg;
                    string sLogFile = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\ZalmeTra.log";
                    if (File.Exists(sLogFile) == false)
                    {
                        using (StreamWriter outputFile = new StreamWriter(new FileStream(sLogFile, FileMode.Create, FileAccess.Write)))
                        {
                            outputFile.WriteLine(msg);
                        }
                    }
                    else
                    {
                        using (StreamWriter outputFile = new StreamWriter(new FileStream(sLogFile, FileMode.Open, FileAccess.Write)))
                        {
                            outputFile.BaseStream.Seek(0, SeekOrigin.End);
                            outputFile.WriteLine(msg);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
