// Part of the DatabaseHandlers stand-in: the plain SQL the other stand-ins run, with values as
// parameters ($1, $2, ...), and the copy of a row to and from the members of the same names.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Npgsql;

namespace DatabaseHandlers
{
    internal static class Rows
    {
        private static readonly ConcurrentDictionary<string, string[]> mColumns = new ConcurrentDictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        private static NpgsqlConnection open()
        {
            NpgsqlConnection lConnection = new NpgsqlConnection(DatabaseHandler.ConnectionString);
            lConnection.Open();
            return lConnection;
        }

        private static NpgsqlCommand command(NpgsqlConnection pConnection, string pSql, object[] pArgs)
        {
            NpgsqlCommand lCommand = new NpgsqlCommand(pSql, pConnection);
            foreach (object lArg in pArgs)
            {
                lCommand.Parameters.Add(new NpgsqlParameter { Value = lArg ?? DBNull.Value });
            }
            return lCommand;
        }

        public static int Execute(string pSql, params object[] pArgs)
        {
            using (NpgsqlConnection lConnection = open())
            using (NpgsqlCommand lCommand = command(lConnection, pSql, pArgs))
            {
                return lCommand.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// The first column of the first row, or null when there is no row.
        /// </summary>
        public static object Scalar(string pSql, params object[] pArgs)
        {
            using (NpgsqlConnection lConnection = open())
            using (NpgsqlCommand lCommand = command(lConnection, pSql, pArgs))
            {
                object lValue = lCommand.ExecuteScalar();
                return lValue is DBNull ? null : lValue;
            }
        }

        public static List<int> Ids(string pSql, params object[] pArgs)
        {
            using (NpgsqlConnection lConnection = open())
            using (NpgsqlCommand lCommand = command(lConnection, pSql, pArgs))
            using (NpgsqlDataReader lReader = lCommand.ExecuteReader())
            {
                List<int> lIds = new List<int>();
                while (lReader.Read())
                {
                    lIds.Add((int)DatabaseHandler.FromDb(lReader.GetValue(0), typeof(int)));
                }
                return lIds;
            }
        }

        /// <summary>
        /// Each row as a new T, its columns copied to the members of the same name (an 'm' before
        /// the name counts too).
        /// </summary>
        public static List<T> Load<T>(string pSql, params object[] pArgs) where T : new()
        {
            using (NpgsqlConnection lConnection = open())
            using (NpgsqlCommand lCommand = command(lConnection, pSql, pArgs))
            using (NpgsqlDataReader lReader = lCommand.ExecuteReader())
            {
                List<T> lRows = new List<T>();
                while (lReader.Read())
                {
                    object lRow = new T();
                    fill(lRow, lReader);
                    lRows.Add((T)lRow);
                }
                return lRows;
            }
        }

        /// <summary>
        /// Copies the first row to pRow's members; false when there is no row.
        /// </summary>
        public static bool Fill(object pRow, string pSql, params object[] pArgs)
        {
            using (NpgsqlConnection lConnection = open())
            using (NpgsqlCommand lCommand = command(lConnection, pSql, pArgs))
            using (NpgsqlDataReader lReader = lCommand.ExecuteReader())
            {
                if (!lReader.Read())
                {
                    return false;
                }
                fill(pRow, lReader);
                return true;
            }
        }

        private static void fill(object pRow, NpgsqlDataReader pReader)
        {
            for (int i = 0; i < pReader.FieldCount; i++)
            {
                MemberInfo lMember = member(pRow.GetType(), pReader.GetName(i));
                if (lMember is PropertyInfo lProperty && lProperty.CanWrite)
                {
                    lProperty.SetValue(pRow, DatabaseHandler.FromDb(pReader.GetValue(i), lProperty.PropertyType));
                }
                else if (lMember is FieldInfo lField)
                {
                    lField.SetValue(pRow, DatabaseHandler.FromDb(pReader.GetValue(i), lField.FieldType));
                }
            }
        }

        public static T LoadOne<T>(string pSql, params object[] pArgs) where T : new()
        {
            return Load<T>(pSql, pArgs).FirstOrDefault();
        }

        /// <summary>
        /// Inserts the members of pRow that name a column of pTable, less the key (its first
        /// column), and gives the new key.
        /// </summary>
        public static int Insert(string pTable, object pRow)
        {
            string[] lColumns = columns(pTable).Skip(1).Where(c => member(pRow.GetType(), c) != null).ToArray();
            string lSql = "INSERT INTO " + pTable + " (" + string.Join(",", lColumns) + ") VALUES (" +
                          string.Join(",", lColumns.Select((c, i) => "$" + (i + 1))) + ") RETURNING " + columns(pTable)[0];
            return Convert.ToInt32(Scalar(lSql, lColumns.Select(c => toDb(pRow, c)).ToArray()));
        }

        /// <summary>
        /// Updates the row whose key (the first column of pTable) is pRow's, from pRow's members.
        /// </summary>
        public static int Update(string pTable, object pRow)
        {
            string lKey = columns(pTable)[0];
            string[] lColumns = columns(pTable).Skip(1).Where(c => member(pRow.GetType(), c) != null).ToArray();
            string lSql = "UPDATE " + pTable + " SET " + string.Join(",", lColumns.Select((c, i) => c + "=$" + (i + 1))) +
                          " WHERE " + lKey + "=$" + (lColumns.Length + 1);
            return Execute(lSql, lColumns.Select(c => toDb(pRow, c)).Append(toDb(pRow, lKey)).ToArray());
        }

        private static string[] columns(string pTable)
        {
            return mColumns.GetOrAdd(pTable, t =>
            {
                using (NpgsqlConnection lConnection = open())
                using (NpgsqlCommand lCommand = command(lConnection, "SELECT * FROM " + t + " LIMIT 0", new object[0]))
                using (NpgsqlDataReader lReader = lCommand.ExecuteReader())
                {
                    return Enumerable.Range(0, lReader.FieldCount).Select(i => lReader.GetName(i)).ToArray();
                }
            });
        }

        private static MemberInfo member(Type pType, string pColumn)
        {
            const BindingFlags lFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            return (MemberInfo)pType.GetProperty(pColumn, lFlags) ?? pType.GetField(pColumn, lFlags) ?? pType.GetField("m" + pColumn, lFlags);
        }

        /// <summary>
        /// A member's value for the database: ids of zero or less, DateTime.MinValue and null text
        /// are NULL; enums are their numbers.
        /// </summary>
        private static object toDb(object pRow, string pColumn)
        {
            MemberInfo lMember = member(pRow.GetType(), pColumn);
            object lValue = lMember is PropertyInfo lProperty ? lProperty.GetValue(pRow) : ((FieldInfo)lMember).GetValue(pRow);

            if (lValue is int lId && lId <= 0 && pColumn.EndsWith("id", StringComparison.OrdinalIgnoreCase)) return null;
            if (lValue is DateTime lDate && lDate == DateTime.MinValue) return null;
            if (lValue is Enum) return Convert.ToInt32(lValue);
            return lValue;
        }
    }
}
