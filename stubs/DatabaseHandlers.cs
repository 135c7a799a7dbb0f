// Stand-in for the maker's DatabaseHandlers library: an IDatabase over one Npgsql connection.
// PostgreSQL stands in for SQL Server; the environment variable POS_DB (an Npgsql connection string)
// names the database. CreateCommand rewrites only what PostgreSQL's grammar cannot take.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using DatabaseHandlers.DatabaseInterface;
using Npgsql;

namespace DatabaseHandlers.DatabaseInterface
{
    public interface IDatabase : IDisposable
    {
        void CreateCommand(string pSql, object pTransaction = null);
        void AddParameter(string pName, DbType pType, object pValue, ParameterDirection pDirection);
        void SetCommandTimeout(int pSeconds);
        int ExecuteNonQuery();
        DbDataReader ExecuteReader();
        DbDataAdapter CreateAdapter();
        int SQLGetId(DbDataReader pReader, int pIndex);
        string SQLGetString(DbDataReader pReader, int pIndex);
        decimal SQLGetDecimal(DbDataReader pReader, int pIndex);
        bool SQLGetBoolean(DbDataReader pReader, int pIndex);
        DateTime SQLGetDateTime(DbDataReader pReader, int pIndex);
    }
}

namespace DatabaseHandlers
{
    public static class DatabaseHandler
    {
        internal static string ConnectionString
        {
            get { return Environment.GetEnvironmentVariable("POS_DB") ?? "Host=/var/run/postgresql;Database=pos"; }
        }

        public static IDatabase GetDatabaseHandler(string pName = "")
        {
            return new PostgresDatabase();
        }

        public static string SQLBoolean(bool pValue)
        {
            return pValue ? "TRUE" : "FALSE";
        }

        /// <summary>
        /// Drops the (NOLOCK) hint, turns SELECT TOP n into LIMIT n, and puts ';' before each
        /// top-level SELECT that starts a new statement of a batch.
        /// </summary>
        internal static string ToPostgres(string pSql)
        {
            string lSql = pSql.Replace("(NOLOCK)", "");
            List<string> lStatements = new List<string>();
            StringBuilder lCurrent = new StringBuilder();
            int lDepth = 0;
            bool lQuoted = false;

            for (int i = 0; i < lSql.Length; i++)
            {
                char c = lSql[i];
                if (c == '\'') lQuoted = !lQuoted;
                else if (!lQuoted && c == '(') lDepth++;
                else if (!lQuoted && c == ')') lDepth--;
                else if (!lQuoted && lDepth == 0 && string.Compare(lSql, i, "SELECT", 0, 6, StringComparison.OrdinalIgnoreCase) == 0
                         && (i == 0 || !char.IsLetterOrDigit(lSql[i - 1])) && (i + 6 == lSql.Length || !char.IsLetterOrDigit(lSql[i + 6]))
                         && lCurrent.ToString().Trim().Length > 0)
                {
                    lStatements.Add(lCurrent.ToString());
                    lCurrent.Clear();
                }
                lCurrent.Append(c);
            }
            lStatements.Add(lCurrent.ToString());

            for (int i = 0; i < lStatements.Count; i++)
            {
                Match lTop = Regex.Match(lStatements[i], @"^\s*SELECT\s+TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
                if (lTop.Success)
                {
                    lStatements[i] = "SELECT " + lStatements[i].Substring(lTop.Length) + " LIMIT " + lTop.Groups[1].Value;
                }
            }
            return string.Join(";", lStatements);
        }

        /// <summary>
        /// A column value as the member type wants it: NULL gives -1 for ids, "" for text, 0,
        /// false or DateTime.MinValue.
        /// </summary>
        internal static object FromDb(object pValue, Type pType)
        {
            if (pValue == null || pValue is DBNull)
            {
                if (pType == typeof(int)) return -1;
                if (pType == typeof(string)) return "";
                if (pType == typeof(DateTime)) return DateTime.MinValue;
                return Activator.CreateInstance(pType);
            }
            if (pType == typeof(string)) return Convert.ToString(pValue, CultureInfo.InvariantCulture);
            if (pType.IsEnum) return Enum.ToObject(pType, Convert.ToInt32(pValue));
            return Convert.ChangeType(pValue, pType, CultureInfo.InvariantCulture);
        }
    }

    internal class PostgresDatabase : IDatabase
    {
        private readonly NpgsqlConnection mConnection;
        private NpgsqlCommand mCommand;

        public PostgresDatabase()
        {
            mConnection = new NpgsqlConnection(DatabaseHandler.ConnectionString);
            mConnection.Open();
        }

        public void CreateCommand(string pSql, object pTransaction = null)
        {
            mCommand = new NpgsqlCommand(DatabaseHandler.ToPostgres(pSql), mConnection);
        }

        public void AddParameter(string pName, DbType pType, object pValue, ParameterDirection pDirection)
        {
            mCommand.Parameters.Add(new NpgsqlParameter(pName, pValue ?? DBNull.Value) { DbType = pType, Direction = pDirection });
        }

        public void SetCommandTimeout(int pSeconds)
        {
            mCommand.CommandTimeout = pSeconds;
        }

        public int ExecuteNonQuery()
        {
            return mCommand.ExecuteNonQuery();
        }

        public DbDataReader ExecuteReader()
        {
            return mCommand.ExecuteReader();
        }

        public DbDataAdapter CreateAdapter()
        {
            return new NpgsqlDataAdapter(mCommand);
        }

        public int SQLGetId(DbDataReader pReader, int pIndex)
        {
            return (int)DatabaseHandler.FromDb(pReader.GetValue(pIndex), typeof(int));
        }

        public string SQLGetString(DbDataReader pReader, int pIndex)
        {
            return (string)DatabaseHandler.FromDb(pReader.GetValue(pIndex), typeof(string));
        }

        public decimal SQLGetDecimal(DbDataReader pReader, int pIndex)
        {
            return (decimal)DatabaseHandler.FromDb(pReader.GetValue(pIndex), typeof(decimal));
        }

        public bool SQLGetBoolean(DbDataReader pReader, int pIndex)
        {
            return (bool)DatabaseHandler.FromDb(pReader.GetValue(pIndex), typeof(bool));
        }

        public DateTime SQLGetDateTime(DbDataReader pReader, int pIndex)
        {
            return (DateTime)DatabaseHandler.FromDb(pReader.GetValue(pIndex), typeof(DateTime));
        }

        public void Dispose()
        {
            mCommand?.Dispose();
            mConnection.Dispose();
        }
    }
}
