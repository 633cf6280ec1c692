/*
 * Builds one fresh database per test class fixture and gives tests small helpers over it. The
 * constructor creates the database under a random name, runs Schema.sql batch by batch and adds
 * the login to SAFUser. Open connects a SAFSQLConnect through a host, while Execute, Scalar, Count
 * and Rows each open a short-lived SqlConnection per call with @p0, @p1 and so on bound in order.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mellaria.SAF.Common;
using Mellaria.SAF.Server;
using SAFTypeLib;

namespace SAFSQLServerNET.Tests
{
    /// <summary>
    ///     A database made from the shipped schema on the SQL Server stand-in that tests/run.sh
    ///     starts (its port in SAFSQL_PORT), with the login "saf" in SAFUser. One for each test class.
    /// </summary>
    public sealed class TestDatabase
    {
        public const string Login = "saf", Password = "Secret1";
        /// <summary>
        /// The port comes from SAFSQL_PORT when set; "localhost,port" is the SqlClient form for a
        /// TCP port.
        /// </summary>
        public static readonly string Server = "localhost," + (Environment.GetEnvironmentVariable("SAFSQL_PORT") ?? "14330");
        /// <summary>
        /// A random twelve-hex-digit suffix keeps each fixture's database apart from the others on
        /// the same server.
        /// </summary>
        public readonly string Name = "test" + Guid.NewGuid().ToString("N").Substring(0, 12);
        public readonly int UserID;

        public TestDatabase()
        {
            ExecuteIn("master", "CREATE DATABASE " + Name);
            var schema = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Schema.sql"));
            // GO separates batches for client tools and is not T-SQL, so the schema is split on
            // lines holding only GO, blank pieces are skipped, and each batch runs on its own
            // connection.
            foreach (var batch in Regex.Split(schema, @"^GO\s*$", RegexOptions.Multiline).Where(b => b.Trim().Length > 0))
                ExecuteIn(Name, batch);
            UserID = AddUser(Login);
        }

        /// <summary>
        /// SAFInit takes the server and database joined by a backslash, which is also what the
        /// native connection string attribute returns.
        /// </summary>
        public string DataSource => Server + "\\" + Name;

        public int AddUser(string name)
        {
            Execute("INSERT INTO SAFUser (Name) VALUES (@p0)", name);
            // The new user's ID is read back by name.
            return Convert.ToInt32(Scalar("SELECT ID FROM SAFUser WHERE Name = @p0", name));
        }

        public static SAFServer Host(SAFLanguageEnum language = SAFLanguageEnum.LANG_ENGLISH, ISAFParams tableInfos = null, DateTime? structureDate = null)
        {
            // Unless given, the host uses English, empty table infos and a fixed structure date.
            return new SAFServer(language, tableInfos ?? new SAFParams(), structureDate ?? new DateTime(1899, 12, 30));
        }

        // Opens the database as the host does: Parent first, then SAFInit.
        public SAFSQLConnect Open(ISAFServer host = null, string login = Login, string password = Password, bool exclusive = false)
        {
            var connect = new SAFSQLConnect { Parent = host ?? Host() };
            connect.SAFInit(DataSource, login, password, exclusive);
            return connect;
        }

        public SqlConnection Connect(string application = "SAFSQLServerNET.Tests")
        {
            return Connect(Name, application);
        }

        private static SqlConnection Connect(string database, string application)
        {
            // ApplicationName is set per connection, so a test can open a session that shows up
            // under another program name.
            var connection = new SqlConnection(new SqlConnectionStringBuilder
            {
                DataSource = Server, InitialCatalog = database, UserID = Login, Password = Password,
                Encrypt = true, TrustServerCertificate = false, ApplicationName = application
            }.ConnectionString);
            connection.Open();
            return connection;
        }

        private static SqlCommand Command(SqlConnection connection, string sql, object[] values)
        {
            var command = new SqlCommand(sql, connection);
            for (var i = 0; i < values.Length; i++)
                command.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            return command;
        }

        private static void ExecuteIn(string database, string sql)
        {
            using (var connection = Connect(database, "SAFSQLServerNET.Tests"))
                Command(connection, sql, new object[0]).ExecuteNonQuery();
        }

        public void Execute(string sql, params object[] values)
        {
            using (var connection = Connect())
                Command(connection, sql, values).ExecuteNonQuery();
        }

        public object Scalar(string sql, params object[] values)
        {
            using (var connection = Connect())
                return Command(connection, sql, values).ExecuteScalar();
        }

        public int Count(string table, string where, params object[] values)
        {
            // The table and the condition are pasted into the SQL text; only the values are bound
            // as parameters.
            return Convert.ToInt32(Scalar($"SELECT COUNT(*) FROM {table} WHERE {where}", values));
        }

        public List<object[]> Rows(string sql, params object[] values)
        {
            var rows = new List<object[]>();
            using (var connection = Connect())
            using (var reader = Command(connection, sql, values).ExecuteReader())
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    // GetValues copies the current row's columns into the array, with database
                    // nulls as DBNull.Value.
                    reader.GetValues(row);
                    rows.Add(row);
                }
            return rows;
        }
    }
}
