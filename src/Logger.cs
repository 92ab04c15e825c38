/*
 * Static wrappers over six named log4net loggers (debug, error, try-error, query, warn, delete).
 * Each one-line method pushes an NDC label for the length of a single write, so the label appears
 * only on that entry. Several methods share one logger and differ only by that label: Error,
 * ErrorPay and ErrorControll all write to the "Error" logger. The debug helpers choose by a flag
 * string between System.Diagnostics.Debug output and the "Debug" logger.
 */
using System;
using System.Data;
using System.Web;
using log4net.Config;
using log4net;

namespace GARVEDOR.Base
{
    public class Logger
    {
        /// <summary>
        /// Each logger is looked up by name, so where its entries end up depends on the log4net
        /// configuration for that name.
        /// </summary>
        private static readonly ILog debugLog = LogManager.GetLogger("Debug");
        private static readonly ILog errorLog = LogManager.GetLogger("Error");
        private static readonly ILog tryErrorLog = LogManager.GetLogger("TryError");
        private static readonly ILog queryLog = LogManager.GetLogger("Query");
        private static readonly ILog warnLog = LogManager.GetLogger("Warn");
        private static readonly ILog deleteLog = LogManager.GetLogger("Delete");

        /// <summary>
        /// Dumps a table as "COLUMN { A, B }" then one line per row, e.g. "ROW[0] { 1, x }"; flag
        /// "debug" goes to Diagnostics output, "log" to the Debug logger, and any other flag builds
        /// the strings but writes nothing. A null dt throws at dt.Rows.
        /// </summary>
        public static void Debug(DataTable dt, string flag)
        {
            // 대상 String 설정
            String info = "데이타 테이블 디버깅";
            int count = 0;
            string strColumn = "";

            // 카운트 설정
            count = dt.Rows.Count;

            foreach (DataColumn tab in dt.Columns)
            {
                strColumn += tab.ColumnName + ", ";
            }
            // Cuts the trailing ", "; with zero columns the string stays empty and the line reads
            // "COLUMN {  }".
            if (strColumn.Length > 0) strColumn = strColumn.Substring(0, strColumn.Length - 2);
            strColumn = "COLUMN { " + strColumn + " }";
            if (flag == "debug")
            {
                // 디버깅
                System.Diagnostics.Debug.WriteLine("");
                System.Diagnostics.Debug.WriteLine(info);
                System.Diagnostics.Debug.WriteLine("");

                // ROW COUNT 
                System.Diagnostics.Debug.WriteLine("ROW COUNT : " + count.ToString());

                // Column 명 
                System.Diagnostics.Debug.WriteLine(strColumn);
            }
            else if (flag == "log")
            {
                // Logging
                Logger.Debug("");
                Logger.Debug(info);
                Logger.Debug("");

                // ROW COUNT 
                Logger.Debug("ROW COUNT : " + count.ToString());

                // Column 명 
                Logger.Debug(strColumn);
            }

            // ROW 정보 Looping
            int rowCount = 0;
            foreach (DataRow row in dt.Rows)
            {
                string strRow = "";
                for (int i = 0; i < row.ItemArray.Length; i++)
                {
                    // A DBNull cell prints as an empty string, but a null item would throw here.
                    strRow += row.ItemArray[i].ToString() + ", ";
                }
                if (strRow.Length > 0) strRow = strRow.Substring(0, strRow.Length - 2);
                strRow = "ROW[" + rowCount.ToString() + "] { " + strRow + " }";

                if (flag == "debug")
                {
                    System.Diagnostics.Debug.WriteLine(strRow);
                }
                else if (flag == "log")
                {
                    Logger.Debug(strRow);
                }

                rowCount++;
            }
        }

        public static void Delete(String msg)
        {
            // Deletions are written at Fatal level.
            using (log4net.NDC.Push("Deleting")) deleteLog.Fatal(msg);
        }

        public static void Warn(String msg)
        {
            using (log4net.NDC.Push("Warning")) warnLog.Warn(msg);
        }

        public static void Warn(object msg)
        {
            // A null msg throws NullReferenceException on ToString.
            using (log4net.NDC.Push("Warning")) warnLog.Warn(msg.ToString());
        }

        /// <summary>
        /// Error
        /// </summary>
        /// <param name="msg"></param>
        public static void Error(object msg, Exception e)
        {
            using (log4net.NDC.Push("Error")) errorLog.Error(msg.ToString(), e);
        }

        /// <summary>
        /// TryError
        /// </summary>
        /// <param name="msg"></param>
        public static void TryError(object msg, Exception e)
        {
            // TryError has its own logger, separate from errorLog, and takes the messages that
            // catch blocks log.
            using (log4net.NDC.Push("TryError")) tryErrorLog.Error(msg.ToString(), e);
        }

        /// <summary>
        /// PayError
        /// </summary>
        /// <param name="msg"></param>
        public static void ErrorPay(object msg, Exception e)
        {
            // Same logger as Error; only the NDC label "ErrorPay" marks these entries.
            using (log4net.NDC.Push("ErrorPay")) errorLog.Error(msg.ToString(), e);
        }

        /// <summary>
        /// ControllError
        /// </summary>
        /// <param name="msg"></param>
        public static void ErrorControll(object msg, Exception e)
        {
            using (log4net.NDC.Push("ErrorControll")) errorLog.Error(msg.ToString(), e);
        }

        /// <summary>
        /// Error
        /// </summary>
        /// <param name="msg"></param>
        public static void Error(String msg)
        {
            using (log4net.NDC.Push("Error")) errorLog.Error(msg);
        }

        public static void Query(String str, string flag)
        {
            Query("", str, flag);
        }

        /// <summary>
        /// flag is not used; key becomes the NDC label, and the two-argument overload passes an
        /// empty key.
        /// </summary>
        public static void Query(String key, String str, String flag)
        {
            using (log4net.NDC.Push(key)) queryLog.Info(str);
        }

        public static void Query(object msg)
        {
            // Both single-argument Query overloads write under the same label.
            using (log4net.NDC.Push("Executed Qeury")) queryLog.Info(msg.ToString());
        }

        public static void Query(String msg)
        {
            using (log4net.NDC.Push("Executed Qeury")) queryLog.Info(msg);
        }

        /// <summary>
        /// With "debug", only info and str are written and key is left out; with "log", key, info
        /// and str go out as three separate Debug entries.
        /// </summary>
        public static void Debug(String key, String str, String flag)
        {
            // 대상 String 설정
            String info = "String 디버깅";
            if (flag == "debug")
            {
                // 디버깅
                System.Diagnostics.Debug.WriteLine("");
                System.Diagnostics.Debug.WriteLine(info);
                System.Diagnostics.Debug.WriteLine(str);
            }
            else if (flag == "log")
            {
                Logger.Debug(key);
                Logger.Debug(info);
                Logger.Debug(str);
            }
        }

        public static void Debug(String key, object msg)
        {
            // key and msg become two separate entries under the same "Debug" label.
            using (log4net.NDC.Push("Debug"))
            {
                debugLog.Debug(key);
                debugLog.Debug(msg.ToString());
            }
        }

        public static void Debug(String key, String msg)
        {
            using (log4net.NDC.Push("Debug"))
            {
                debugLog.Debug(key);
                debugLog.Debug(msg);
            }
        }

        public static void Debug(String msg)
        {
            using (log4net.NDC.Push("Debug")) debugLog.Debug(msg);
        }
    }
}
