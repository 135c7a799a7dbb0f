/*
 * Gives every test class a freshly rebuilt PostgreSQL schema and small helpers for seeding rows
 * and reading single values back. xUnit builds a new instance of the test class for each test, so
 * the constructor's rebuild runs before every test. Parallel runs are switched off because all
 * tests share one database and each rebuild drops everything. Helpers take positional $1..
 * parameters, and Add returns the first column of the inserted row as the new key.
 */
using Npgsql;
using SdlUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StandalonePOS.Tests
{
    /// <summary>
    /// Each test starts on a fresh database made from stubs/tsql.sql and src/Database/schema.sql.
    /// </summary>
    public abstract class Db
    {
        private static readonly string Root = FindRoot();
        /// <summary>
        /// The POS_DB environment variable, when set, replaces the default connection, which goes
        /// over the local Unix socket.
        /// </summary>
        protected static readonly string Connection = Environment.GetEnvironmentVariable("POS_DB") ?? "Host=/var/run/postgresql;Database=pos";

        protected Db()
        {
            // Dropping the public schema with CASCADE removes every table and dependent object, so
            // no rows or definitions from an earlier test survive. The first script runs before
            // the main schema.
            string sql = "DROP SCHEMA public CASCADE; CREATE SCHEMA public;\n" +
                         File.ReadAllText(Path.Combine(Root, "stubs", "tsql.sql")) + "\n" +
                         File.ReadAllText(Path.Combine(Root, "src", "Database", "schema.sql"));
            Run(sql);
            using var conn = new NpgsqlConnection(Connection);
            conn.Open();
            // Npgsql caches the database's type catalogue, and the drop and rebuild replaced its
            // entries, so the cache is loaded again.
            conn.ReloadTypes();
            // This static cache outlives each test instance, so it is cleared here; otherwise
            // terminal data from an earlier test would carry over.
            SdlCache.Terminals = null;
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "StandalonePOS.slnx"))) dir = dir.Parent;
            return dir.FullName;
        }

        /// <summary>Runs SQL with $1.. parameters and gives the first column of the first row.</summary>
        protected static object Run(string sql, params object[] args)
        {
            using var conn = new NpgsqlConnection(Connection);
            conn.Open();
            using var cmd = new NpgsqlCommand(sql, conn);
            // A null argument is sent as DBNull.Value so that it becomes SQL NULL.
            foreach (var a in args) cmd.Parameters.Add(new NpgsqlParameter { Value = a ?? DBNull.Value });
            var value = cmd.ExecuteScalar();
            // A NULL first column is handed back as plain null.
            return value is DBNull ? null : value;
        }

        /// <summary>Inserts a row from the object's properties and gives its first column (the key).</summary>
        protected static int Add(string table, object row)
        {
            var props = row.GetType().GetProperties();
            // For Add("SdlUsers", new { Firstname, Lastname }) this builds "INSERT INTO SdlUsers
            // (Firstname,Lastname) VALUES ($1,$2) RETURNING *". Columns left out take the schema's
            // defaults.
            string sql = $"INSERT INTO {table} ({string.Join(",", props.Select(p => p.Name))}) VALUES ({string.Join(",", props.Select((p, i) => "$" + (i + 1)))}) RETURNING *";
            return Convert.ToInt32(Run(sql, props.Select(p => p.GetValue(row)).ToArray()));
        }

        protected static int User(string first = "Ann", string last = "Lee") =>
            Add("SdlUsers", new { Firstname = first, Lastname = last, LoginPassword = "pw", AuthApps = 1 });

        protected static int Tab(string name = "T1", int userID = 1, bool closed = false) =>
            Add("SdPosTabs", new { Name = name, UserID = userID, Covers = 2, Closed = closed, DateCreated = DateTime.Now });

        /// <summary>
        /// UnitPrice is amount divided by qty, so 40 with qty 2 gives 20, and qty 0 keeps the whole
        /// amount. A product of 0 or less is stored as NULL.
        /// </summary>
        protected static int Line(int tab, decimal amount, int product = 0, bool printed = false, short qty = 1) =>
            Add("SdTransactions", new { PosTabID = tab, Comments = "Line", Amount = amount, UnitPrice = qty == 0 ? amount : amount / qty, Quantity = qty, ProductID = product > 0 ? (object)product : null, IsPOSPrinted = printed, DateCreated = DateTime.Now });
    }
}
