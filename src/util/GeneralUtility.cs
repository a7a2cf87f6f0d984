/*
 * Appends one line of text to a named log file in a Log folder beside the application's
 * executable, creating the folder when it is missing. Failures inside the write are swallowed so
 * that logging does not stop the caller.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace com.dalrodor.modbus.util
{

    public class GeneralUtility
    {
        /// <summary>
        /// Shared by every call in the process, so lines from different threads are written one
        /// whole line at a time.
        /// </summary>
        private static readonly object locker = new object();  

        public static void TraceService(string strFileName, string strContent)
        {
            string strCurrentPath = Application.StartupPath + "\\Log";
            FileStream fileStreamError = null;
            StreamWriter streamWriterError;
            try
            {
                if (!Directory.Exists(strCurrentPath))
                {
                    Directory.CreateDirectory(strCurrentPath);
                }

                strCurrentPath = strCurrentPath + "\\" + strFileName;
                lock (locker)
                {
                    // OpenOrCreate keeps existing content, and the seek to the end turns the write
                    // into an append.
                    fileStreamError = new FileStream(strCurrentPath, FileMode.OpenOrCreate, FileAccess.Write);
                    streamWriterError = new StreamWriter(fileStreamError);
                    streamWriterError.BaseStream.Seek(0, SeekOrigin.End);
                    streamWriterError.WriteLine(strContent);
                    streamWriterError.Flush();
                    streamWriterError.Close();
                }
            }
            catch (Exception)
            {
                // Bypass all the exception occured while writing in the file...
            }
            finally
            {
                // Closes the file when an exception stopped the writer before its own Close, and a
                // second Close on an already closed stream does nothing.
                if (fileStreamError != null)
                    fileStreamError.Close();
            }
        }

    }

}
