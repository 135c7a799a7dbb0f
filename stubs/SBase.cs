// Stand-in for the maker's SBase library: the SQL helpers and the log that the data layer calls.
using System;
using DatabaseHandlers;

namespace SBase
{
    public static class Utils
    {
        public enum LogType
        {
            MenuSales
        }

        public static int CountRows(string pTable, string pWhere)
        {
            return Convert.ToInt32(Rows.Scalar("SELECT COUNT(*) FROM " + pTable + " " + pWhere));
        }

        public static bool RowsExist(string pTable, string pColumn, string pWhere)
        {
            return Rows.Scalar("SELECT COUNT(" + pColumn + ") FROM " + pTable + " " + pWhere) is long lCount && lCount > 0;
        }

        /// <summary>
        /// The id as SQL: the number when positive, else NULL.
        /// </summary>
        public static string SQLSetIdStr(this int pID)
        {
            return pID > 0 ? pID.ToString() : "NULL";
        }

        public static string SQLSetIdParm(this int pID)
        {
            return SQLSetIdStr(pID);
        }

        /// <summary>
        /// The text as a quoted SQL literal with its quotes doubled; PostgreSQL text is Unicode, so
        /// pUnicode changes nothing.
        /// </summary>
        public static string SQLString(this string pText, bool pUnicode)
        {
            return "'" + (pText ?? "").Replace("'", "''") + "'";
        }

        public static void WriteLog(string pText, LogType pLogType)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("s") + " " + pLogType + ": " + pText);
        }
    }
}
