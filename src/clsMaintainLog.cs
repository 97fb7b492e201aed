/*
 * Appends formatted log entries to dated text files under a folder named for the application in
 * the base directory, and forwards exceptions to the database logger. WriteApplicationLog and
 * WriteTraceLog work the same way: pick a file with CheckLastFileGenerated, open it with shared
 * access, build one text block, write it under a static lock and close the file in finally.
 * CheckLastFileGenerated rolls to the next numbered file once the current one passes a size
 * threshold. If file writing throws, the exception goes to the Windows Application event log under
 * the application name, and failures there are ignored. WriteDBLog hands an exception to
 * ClsLogInDB.
 */
using System;
using System.IO;
using System.Diagnostics;
namespace LOGS
{
    public class ClsMaintainLog
    {
        /// <summary>
        /// Static, so the lock is shared by every instance in the process; it covers moving to the
        /// file's end, the write and the flush, not opening the file.
        /// </summary>
        static readonly object objlck = new object();

        public void WriteApplicationLog(string ApplicationName, string LogClass, string LogMethod, string ErrorDescription)
        {
            FileStream fs = null;
            StreamWriter sr = null;

            try
            {
                // The file name is "<base>\<ApplicationName>\<dd-MM-yyyy>CCHLog<n>.txt", so each
                // calendar day starts a new series at n = 1.
                string DatePrefix = DateTime.Now.ToString("dd-MM-yyyy");

                string CurrentFolder = System.AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationName;

                // The file is picked before the folder exists; for a new folder no file is found,
                // so index 1 is returned.
                string latestFile = CheckLastFileGenerated(CurrentFolder + "\\" + DatePrefix + "CCHLog", 1);
                if (!Directory.Exists(CurrentFolder))
                {
                    Directory.CreateDirectory(CurrentFolder);
                }



                // The existence check and the open are separate steps, so two writers can both
                // take this branch; OpenOrCreate keeps the second from truncating the first one's
                // text.
                if (!File.Exists(latestFile))
                {
                    // FileShare.ReadWrite lets other threads or processes open the same file
                    // concurrently; OpenOrCreate keeps what a parallel first writer already wrote.
                    fs = new FileStream(latestFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
                else
                {
                    // FileMode.Append allows only FileAccess.Write, which is why this branch
                    // differs in access from the one above.
                    fs = new FileStream(latestFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                }
                sr = new StreamWriter(fs);

                string data = string.Empty;

                data = "============================================================================================================================\r\n";

                data = data + " Date-Time          :" + DateTime.Now.ToString() + "\r\n";

                data = data + "----------------------------------------------------------------------------------------------------------------------------\r\n";

                data = data + " Class Name         :" + LogClass + "\r\n";
                data = data + " Method             :" + LogMethod + "\r\n";

                // A null or empty description writes a fixed placeholder line in place of the
                // description.
                if (string.IsNullOrEmpty(ErrorDescription))
                    data = data + " ErrorFilePath            : No Error Message \r\n";
                else
                    data = data + " Error Description  :" + ErrorDescription + "\r\n";

                data = data + "----------------------------------------------------------------------------------------------------------------------------\r\n";

                // Other writers share the file, so it may have grown since it was opened; seeking
                // to the end under the lock puts this block after their text. Without the seek, an
                // OpenOrCreate stream would start writing at offset 0, over existing entries.
                lock (objlck)
                {
                    fs.Seek(0, SeekOrigin.End);
                    sr.WriteLine(data);
                    // Flushing inside the lock writes the whole block to the file before another
                    // thread can seek and write.
                    sr.Flush();
                }


            }
            catch (System.Exception ex)
            {
                try
                {
                    string sSource;
                    string sLog;
                    string sEvent;

                    sSource = ApplicationName;
                    sLog = "Application";
                    sEvent = ex.Message + " - " + ex.StackTrace;

                    // SourceExists and CreateEventSource can throw when permissions are limited;
                    // the empty catch below then drops the error.
                    if (!EventLog.SourceExists(sSource))
                    {
                        EventLog.CreateEventSource(sSource, sLog);
                    }
                    EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Error);
                }
                catch
                {

                }
            }
            finally
            {
                // Closing the writer also closes the stream beneath it, so the later fs.Close
                // finds it already closed.
                if (sr != null)
                    sr.Close();
                if (fs != null)
                    fs.Close();
            }
        }
        /// <summary>
        /// Uses the same steps as WriteApplicationLog, with the "ActivityTrace" name stem and one
        /// combined class and method field.
        /// </summary>
        public void WriteTraceLog(string ApplicationName, string LogClass_LogMethod, string LogDescription)
        {
            FileStream fs = null;
            StreamWriter sr = null;

            try
            {
                string DatePrefix = DateTime.Now.ToString("dd-MM-yyyy");

                string CurrentFolder = System.AppDomain.CurrentDomain.BaseDirectory + "\\" + ApplicationName;

                // Uses the same numbered rollover as the application log, but in a separate series
                // of files.
                string latestFile = CheckLastFileGenerated(CurrentFolder + "\\" + DatePrefix + "ActivityTrace", 1);
                if (!Directory.Exists(CurrentFolder))
                {
                    Directory.CreateDirectory(CurrentFolder);
                }



                if (!File.Exists(latestFile))
                {
                    fs = new FileStream(latestFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                }
                else
                {
                    fs = new FileStream(latestFile, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                }
                sr = new StreamWriter(fs);

                string data = string.Empty;

                data = "============================================================================================================================\r\n";

                data = data + " Date-Time          :" + DateTime.Now.ToString() + "\r\n";

                data = data + "----------------------------------------------------------------------------------------------------------------------------\r\n";

                data = data + " Class Name\\Method         :" + LogClass_LogMethod + "\r\n";

                if (string.IsNullOrEmpty(LogDescription))
                    data = data + " ErrorFilePath            : No Error Message \r\n";
                else
                    data = data + " Error Description  :" + LogDescription + "\r\n";

                data = data + "----------------------------------------------------------------------------------------------------------------------------\r\n";

                lock (objlck)
                {
                    fs.Seek(0, SeekOrigin.End);
                    sr.WriteLine(data);
                    sr.Flush();
                }



            }
            catch (System.Exception ex)
            {
                try
                {
                    string sSource;
                    string sLog;
                    string sEvent;

                    sSource = ApplicationName;
                    sLog = "Application";
                    sEvent = ex.Message + " - " + ex.StackTrace;

                    if (!EventLog.SourceExists(sSource))
                    {
                        EventLog.CreateEventSource(sSource, sLog);
                    }
                    EventLog.WriteEntry(sSource, sEvent, EventLogEntryType.Error);
                }
                catch
                {

                }
            }
            finally
            {
                if (sr != null)
                    sr.Close();
                if (fs != null)
                    fs.Close();
            }
        }
        /// <summary>
        /// Returns Path + i + ".txt" for the first index from i upward whose file is missing or
        /// within the threshold. Example: if ...1.txt exists and is over the threshold, i becomes
        /// 2; if ...2.txt does not exist, ...2.txt is returned.
        /// </summary>
        public string CheckLastFileGenerated(string Path, int i)
        {
            try
            {
                if (File.Exists(Path + i + ".txt"))
                {
                    FileInfo fileIn = new FileInfo(Path + i + ".txt");
                    // The divisor is bytes per GiB, so this is the size in gigabytes.
                    double GBsize = (fileIn.Length) / (1024.0 * 1024.0 * 1024.0);
                    // The size must be strictly greater than the threshold to roll over; a file
                    // exactly at the threshold is still used.
                    if (GBsize > Convert.ToDouble("0.000977"))
                    {
                        i++;
                        return CheckLastFileGenerated(Path, i);
                    }
                    else
                        return Path + i + ".txt";
                }
                else
                    return Path + i + ".txt";
            }
            catch (Exception)
            {
                // If the file's size can't be read, the current index is used rather than moving
                // on to the next one.
                return Path + i + ".txt";
            }
        }
        /// <summary>
        /// ex must not be null: its members are read here with no check, and ClsLogInDB only
        /// catches errors raised inside LogInDB.
        /// </summary>
        public void WriteDBLog(string ApplicationID, Exception ex)
        {
            ClsLogInDB objDBlog = new ClsLogInDB();
            objDBlog.LogInDB(ApplicationID, ex.Message, ex.ToString());
            
        }
    }
}
