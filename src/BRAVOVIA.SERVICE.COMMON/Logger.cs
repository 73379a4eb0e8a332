/*
 * Appends timestamped lines to one log file per service type and per day, in a Log folder beside
 * the executable. It also supplies helpers that turn database values into strings and ints. Every
 * Logger writes under one static lock, so lines from different threads of this process don't mix.
 * Any failure while writing is swallowed.
 */
using System;
using System.IO;

namespace BRAVOVIA.SERVICE.COMMON
{
    public enum ServiceType
    {
        EMAIL,
        SendEmail,
        ProcessMulti,
        Email
    }

    /// <summary>
    /// Ghi log theo loại dịch vụ và theo ngày vào thư mục Log cạnh file exe
    /// </summary>
    public class Logger
    {
        private static readonly object objLock = new object();
        private readonly ServiceType serviceType;
        private readonly bool isWriteLog;

        public Logger(ServiceType serviceType, bool isWriteLog)
        {
            this.serviceType = serviceType;
            this.isWriteLog = isWriteLog;
        }

        /// <summary>
        /// Info lines depend on isWriteLog; the error methods below always write.
        /// </summary>
        public void WriteLog(string content)
        {
            if (isWriteLog)
            {
                Write("INFO", content);
            }
        }

        public void WriteErrorLog(string content)
        {
            Write("ERROR", content);
        }

        public void WriteErrorLog(Exception ex)
        {
            Write("ERROR", ex.ToString());
        }

        private void Write(string level, string content)
        {
            try
            {
                string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
                // Gives names like SendEmail_yyyyMMdd.log, so a new file starts each day; EMAIL
                // and Email differ only in case and share one file on a case-insensitive file
                // system.
                string fileName = Path.Combine(folder, serviceType.ToString() + "_" + DateTime.Now.ToString("yyyyMMdd") + ".log");
                lock (objLock)
                {
                    Directory.CreateDirectory(folder);
                    File.AppendAllText(fileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + content + Environment.NewLine);
                }
            }
            catch
            {
            }
        }
    }

    public static class Checking
    {
        public static string CheckNullString(object value)
        {
            if (value == null || value == DBNull.Value)
            {
                return "";
            }
            return value.ToString();
        }

        public static int CheckNullInt(object value)
        {
            int result;
            // null, DBNull, "abc" and "12.5" all give 0, while "12" gives 12.
            return int.TryParse(CheckNullString(value), out result) ? result : 0;
        }
    }
}
