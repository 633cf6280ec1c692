// Part of the SQL Server stand-in (stubs/SqlServer): the SQL side. Each database is a SQLite
// file; the catalog (sys.databases, procedures, permissions) is one more, attached as "sys". SQL
// goes on to SQLite as it is, and only the T-SQL that the library, its schema and its tests send
// is turned into SQLite's terms here.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    internal sealed class Session
    {
        public int Spid;
        public Login Login;
        public string Database;
        public volatile string Command = "AWAITING COMMAND";
        public DateTime LastBatch = DateTime.Now;
        public SqliteConnection Connection;
    }

    internal sealed class Engine
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly string[] StatementWords = { "DROP", "CREATE", "INSERT", "UPDATE", "DELETE", "EXEC", "EXECUTE", "ALTER", "SELECT", "GRANT", "DENY" };

        private readonly object _lock = new object();
        private readonly string _dataDirectory;
        private readonly string _version;

        public readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();

        public Engine(string dataDirectory, string version)
        {
            _dataDirectory = dataDirectory;
            _version = version;
            Directory.CreateDirectory(dataDirectory);
            using (var catalog = Open(CatalogPath))
                Run(catalog, @"CREATE TABLE IF NOT EXISTS databases (name TEXT COLLATE NOCASE PRIMARY KEY, compatibility_level INT, snapshot_isolation_state INT);
                               CREATE TABLE IF NOT EXISTS procedures (db TEXT COLLATE NOCASE, name TEXT COLLATE NOCASE, parameters TEXT, body TEXT);
                               CREATE TABLE IF NOT EXISTS permissions (db TEXT COLLATE NOCASE, object TEXT COLLATE NOCASE, grantee TEXT COLLATE NOCASE, action TEXT, protecttype TEXT);
                               INSERT OR IGNORE INTO databases VALUES ('master', 130, 0);");
        }

        private string CatalogPath => Path.Combine(_dataDirectory, "sys.db");

        private string DatabasePath(string name) => Path.Combine(_dataDirectory, name.ToLowerInvariant() + ".db");

        private static SqliteConnection Open(string path)
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, Pooling = false }.ToString());
            connection.Open();
            return connection;
        }

        private static SqliteCommand Command(SqliteConnection connection, string sql, (string, object)[] parameters)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value ?? DBNull.Value);
            return command;
        }

        private static int Run(SqliteConnection connection, string sql, params (string, object)[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
                return command.ExecuteNonQuery();
        }

        private static object Scalar(SqliteConnection connection, string sql, params (string, object)[] parameters)
        {
            using (var command = Command(connection, sql, parameters))
                return command.ExecuteScalar();
        }

        public bool DatabaseExists(string name)
        {
            lock (_lock)
                using (var catalog = Open(CatalogPath))
                    return Scalar(catalog, "SELECT 1 FROM databases WHERE name = $name", ("$name", name)) != null;
        }

        public void Attach(Session session)
        {
            lock (_lock)
            {
                var connection = Open(DatabasePath(session.Database));
                Run(connection, "ATTACH DATABASE $path AS sys", ("$path", CatalogPath));
                connection.CreateFunction("server_version", () => _version);
                connection.CreateFunction("SUser_SName", () => session.Login.UserName);
                // GETDATE here returns text in the form yyyy-MM-dd HH:mm:ss.fff, while SQL
                // Server's GETDATE returns a datetime value.
                connection.CreateFunction("GETDATE", () => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                // OBJECT_ID here takes one argument and looks only in main.sqlite_master, giving
                // the rowid or null. Stored procedures are kept in sys.procedures, so they get
                // null here, unlike SQL Server, which gives them an object id.
                connection.CreateFunction("OBJECT_ID", (string name) => ObjectId(connection, name));
                session.Connection = connection;
            }
        }

        private static long? ObjectId(SqliteConnection connection, string name)
        {
            name = Regex.Replace(name ?? "", @"^(\[?dbo\]?\.)", "", Options).Trim('[', ']');
            return (long?)Scalar(connection, "SELECT rowid FROM main.sqlite_master WHERE name = $name COLLATE NOCASE", ("$name", name));
        }

        // Runs one request's SQL text with its parameters; each element of the answer is a result set
        // (or null) and the count of rows that it touched.
        public List<(ResultSet, long)> Execute(Session session, string sql, Dictionary<string, object> parameters)
        {
            var results = new List<(ResultSet, long)>();
            sql = sql.Trim().TrimEnd(';').Trim();
            Match m;
            if ((m = Regex.Match(sql, @"^WAITFOR\s+DELAY\s+'(\d+):(\d+):(\d+)'$", Options)).Success)
            {
                // WAITFOR DELAY is matched here only as whole hh:mm:ss, without the fractional
                // seconds SQL Server accepts.
                Thread.Sleep(new TimeSpan(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)));
                results.Add((null, 0));
                return results;
            }
            lock (_lock)
                Statement(session, sql, parameters, results);
            return results;
        }

        public List<(ResultSet, long)> Call(Session session, RpcRequest request)
        {
            var results = new List<(ResultSet, long)>();
            if (request.Name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                // The parameter declaration string in the second position is skipped, so the bound
                // values are not checked against declared types as SQL Server does.
                var parameters = request.Parameters.Skip(2).ToDictionary(p => p.Key, p => p.Value, StringComparer.OrdinalIgnoreCase);
                return Execute(session, (string)request.Parameters[0].Value, parameters);
            }
            lock (_lock)
                Procedure(session, request.Name, request.Parameters, results);
            return results;
        }

        private void Statement(Session session, string sql, Dictionary<string, object> parameters, List<(ResultSet, long)> results)
        {
            var connection = session.Connection;
            Match m;
            if ((m = Regex.Match(sql, @"^\{\s*call\s+(\w+)\s*\((.*)\)\s*\}$", Options)).Success)
                Procedure(session, m.Groups[1].Value, Arguments(m.Groups[2].Value, parameters), results);
            else if ((m = Regex.Match(sql, @"^EXEC(?:UTE)?\s+(?:dbo\.)?(\w+)\s*(.*)$", Options)).Success)
                Procedure(session, m.Groups[1].Value, Arguments(m.Groups[2].Value, parameters), results);
            else if ((m = Regex.Match(sql, @"^IF\s+(.*)$", Options)).Success)
            {
                // Unlike SQL Server, IF here takes no ELSE and no BEGIN...END block. Its condition
                // is run through SQLite without the request's parameters.
                var split = StatementStart(m.Groups[1].Value);
                var condition = Convert.ToInt64(Scalar(connection, "SELECT CASE WHEN " + Translate(m.Groups[1].Value.Substring(0, split)) + " THEN 1 ELSE 0 END"));
                if (condition == 1)
                    Statement(session, m.Groups[1].Value.Substring(split).Trim(), parameters, results);
                else
                    results.Add((null, 0));
            }
            else if ((m = Regex.Match(sql, @"^CREATE\s+DATABASE\s+\[?(\w+)\]?$", Options)).Success)
            {
                if (Scalar(connection, "SELECT 1 FROM sys.databases WHERE name = $name", ("$name", m.Groups[1].Value)) != null)
                    throw new SqlError(1801, $"Database '{m.Groups[1].Value}' already exists. Choose a different database name.");
                Open(DatabasePath(m.Groups[1].Value)).Dispose();
                Run(connection, "INSERT INTO sys.databases VALUES ($name, 130, 0)", ("$name", m.Groups[1].Value));
                results.Add((null, 0));
            }
            else if ((m = Regex.Match(sql, @"^ALTER\s+DATABASE\s+\[?(\w+)\]?\s+SET\s+ALLOW_SNAPSHOT_ISOLATION\s+(ON|OFF)$", Options)).Success)
                results.Add((null, Run(connection, "UPDATE sys.databases SET snapshot_isolation_state = $state WHERE name = $name",
                    ("$state", m.Groups[2].Value.Equals("ON", StringComparison.OrdinalIgnoreCase) ? 1 : 0), ("$name", m.Groups[1].Value))));
            else if ((m = Regex.Match(sql, @"^CREATE\s+PROC(?:EDURE)?\s+(?:dbo\.)?(\w+)(.*?)\bAS\b(.*)$", Options)).Success)
            {
                var names = Regex.Matches(m.Groups[2].Value, @"@\w+").Cast<Match>().Select(p => p.Value);
                // A procedure with the same name is replaced without error here, while SQL
                // Server's CREATE PROCEDURE fails when the object exists. Only the parameter names
                // are stored, so types and defaults are lost.
                Run(connection, "DELETE FROM sys.procedures WHERE db = $db AND name = $name", ("$db", session.Database), ("$name", m.Groups[1].Value));
                Run(connection, "INSERT INTO sys.procedures VALUES ($db, $name, $parameters, $body)",
                    ("$db", session.Database), ("$name", m.Groups[1].Value), ("$parameters", string.Join(",", names)), ("$body", m.Groups[3].Value.Trim()));
                results.Add((null, 0));
            }
            else if ((m = Regex.Match(sql, @"^CREATE\s+TRIGGER\s+(?:dbo\.)?(\w+)\s+ON\s+(?:dbo\.)?(\w+)\s+(?:AFTER|FOR)\s+(INSERT|UPDATE|DELETE)\s+AS\s+(.*)$", Options)).Success)
                Query(connection, $"CREATE TRIGGER {m.Groups[1].Value} AFTER {m.Groups[3].Value} ON {m.Groups[2].Value} BEGIN {Translate(m.Groups[4].Value).TrimEnd(';', ' ')}; END", parameters, results);
            else if ((m = Regex.Match(sql, @"^(GRANT|DENY)\s+(.+?)\s+ON\s+(?:OBJECT::)?(?:dbo\.)?\[?(\w+)\]?\s+TO\s+\[?([^\]\s]+)\]?$", Options)).Success)
            {
                // GRANT and DENY are only recorded in sys.permissions; within this engine, only
                // sp_helprotect reads them back.
                foreach (var action in m.Groups[2].Value.Split(',').Select(a => CultureInfo.InvariantCulture.TextInfo.ToTitleCase(a.Trim().ToLowerInvariant())))
                {
                    Run(connection, "DELETE FROM sys.permissions WHERE db = $db AND object = $object AND grantee = $grantee AND action = $action",
                        ("$db", session.Database), ("$object", m.Groups[3].Value), ("$grantee", m.Groups[4].Value), ("$action", action));
                    Run(connection, "INSERT INTO sys.permissions VALUES ($db, $object, $grantee, $action, $type)",
                        ("$db", session.Database), ("$object", m.Groups[3].Value), ("$grantee", m.Groups[4].Value), ("$action", action),
                        ("$type", m.Groups[1].Value.Equals("DENY", StringComparison.OrdinalIgnoreCase) ? "Deny" : "Grant"));
                }
                results.Add((null, 0));
            }
            else
            {
                if ((m = Regex.Match(sql, @"^SELECT\s+TOP\s*\(?\s*(\d+)\s*\)?\s+(.*)$", Options)).Success)
                    sql = "SELECT " + m.Groups[2].Value + " LIMIT " + m.Groups[1].Value;
                Query(connection, Translate(sql), parameters, results);
            }
        }

        // Where the statement of "IF <condition> <statement>" begins: the first statement word
        // outside brackets and quotes.
        private static int StatementStart(string text)
        {
            var depth = 0;
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c == '\'')
                    i = text.IndexOf('\'', i + 1);
                else if (c == '(')
                    depth++;
                else if (c == ')')
                    depth--;
                else if (depth == 0 && i > 0 && char.IsLetter(c) && !char.IsLetterOrDigit(text[i - 1]) && text[i - 1] != '_' &&
                         StatementWords.Any(w => Regex.IsMatch(text.Substring(i), "^" + w + @"\b", RegexOptions.IgnoreCase)))
                    return i;
                if (i < 0)
                    break;
            }
            throw new SqlError(156, "Incorrect syntax near the keyword 'IF'.");
        }

        // The arguments of "EXEC name a, b" or "{call name(a, b)}": literals, numbers, NULL or
        // parameters of the request.
        private static List<KeyValuePair<string, object>> Arguments(string text, Dictionary<string, object> parameters)
        {
            var arguments = new List<KeyValuePair<string, object>>();
            foreach (Match m in Regex.Matches(text, @"\s*(?:(@\w+)\s*=\s*)?(N?'(?:[^']|'')*'|@\w+|[-\d.]+|NULL)\s*(?:,|$)", Options))
            {
                var value = m.Groups[2].Value;
                object argument;
                if (value.StartsWith("@"))
                    argument = parameters.TryGetValue(value, out var bound) ? bound : null;
                else if (value.EndsWith("'"))
                    argument = value.Substring(value.IndexOf('\'') + 1, value.Length - value.IndexOf('\'') - 2).Replace("''", "'");
                else if (value.Equals("NULL", StringComparison.OrdinalIgnoreCase))
                    argument = null;
                else
                    argument = decimal.Parse(value, CultureInfo.InvariantCulture);
                arguments.Add(new KeyValuePair<string, object>(m.Groups[1].Value, argument));
            }
            return arguments;
        }

        private void Procedure(Session session, string name, List<KeyValuePair<string, object>> arguments, List<(ResultSet, long)> results)
        {
            var connection = session.Connection;
            object Argument(int i) => i < arguments.Count ? arguments[i].Value : null;
            switch (name.ToLowerInvariant())
            {
                case "sp_who2":
                    results.Add((Who(), 0));
                    return;
                case "sp_dbcmptlevel":
                    results.Add((null, Run(connection, "UPDATE sys.databases SET compatibility_level = $level WHERE name = $name",
                        ("$level", Convert.ToInt32(Argument(1))), ("$name", Argument(0)))));
                    return;
                // Owner and Grantor are always 'dbo' here, and rows are filtered only by object
                // and grantee.
                case "sp_helprotect":
                    Query(connection, @"SELECT 'dbo' AS Owner, object AS Object, grantee AS Grantee, 'dbo' AS Grantor, protecttype AS ProtectType, action AS Action
                                        FROM sys.permissions WHERE db = $db AND object = $object AND ($grantee IS NULL OR grantee = $grantee)",
                        new Dictionary<string, object> { ["$db"] = session.Database, ["$object"] = Argument(0), ["$grantee"] = Argument(1) }, results);
                    return;
            }
            string declared = null, body = null;
            using (var command = Command(connection, "SELECT parameters, body FROM sys.procedures WHERE db = $db AND name = $name",
                       new (string, object)[] { ("$db", session.Database), ("$name", name) }))
            using (var reader = command.ExecuteReader())
                if (reader.Read())
                {
                    declared = reader.GetString(0);
                    body = reader.GetString(1);
                }
            if (body == null)
                throw new SqlError(2812, $"Could not find stored procedure '{name}'.");
            var names = declared.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            var values = names.ToDictionary(n => n, n => (object)null, StringComparer.OrdinalIgnoreCase);
            // Parameters that get no argument stay null here, where SQL Server fails with error
            // 201 for a missing parameter that has no default.
            for (var i = 0; i < arguments.Count; i++)
                values[string.IsNullOrEmpty(arguments[i].Key) ? names[i] : arguments[i].Key] = arguments[i].Value;
            Statement(session, body, values, results);
        }

        private ResultSet Who()
        {
            var set = new ResultSet();
            // The column list stops at ProgramName, without the trailing SPID and REQUESTID
            // columns of SQL Server's sp_who2. BlkBy, CPUTime and DiskIO always hold fixed values.
            foreach (var name in new[] { "SPID", "Status", "Login", "HostName", "BlkBy", "DBName", "Command", "CPUTime", "DiskIO", "LastBatch", "ProgramName" })
                set.Columns.Add(new Column { Name = name, Kind = name == "SPID" || name == "CPUTime" || name == "DiskIO" ? ColumnKind.Int : ColumnKind.Text });
            lock (Sessions)
                foreach (var s in Sessions.Values.OrderBy(s => s.Spid))
                {
                    var command = s.Command;
                    set.Rows.Add(new object[]
                    {
                        s.Spid, command == "AWAITING COMMAND" ? "sleeping" : "RUNNABLE", s.Login.UserName, s.Login.HostName, "  .", s.Database,
                        command, 0, 0, s.LastBatch.ToString("MM/dd HH:mm:ss", CultureInfo.InvariantCulture), s.Login.AppName
                    });
                }
            return set;
        }

        // Runs SQL in SQLite's terms and collects each statement's result set and row count.
        private static void Query(SqliteConnection connection, string sql, Dictionary<string, object> parameters, List<(ResultSet, long)> results)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                foreach (var parameter in parameters)
                    if (Regex.IsMatch(sql, Regex.Escape(parameter.Key) + @"\b", RegexOptions.IgnoreCase))
                        command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                try
                {
                    using (var reader = command.ExecuteReader())
                    {
                        do
                        {
                            if (reader.FieldCount == 0)
                                continue;
                            var set = new ResultSet();
                            var declared = new string[reader.FieldCount];
                            for (var i = 0; i < reader.FieldCount; i++)
                            {
                                set.Columns.Add(new Column { Name = reader.GetName(i) });
                                try
                                {
                                    declared[i] = reader.GetDataTypeName(i);
                                }
                                catch (Exception)
                                {
                                    declared[i] = "";
                                }
                            }
                            while (reader.Read())
                            {
                                var row = new object[reader.FieldCount];
                                for (var i = 0; i < row.Length; i++)
                                    row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                                set.Rows.Add(row);
                            }
                            for (var i = 0; i < set.Columns.Count; i++)
                                Type(set, i, declared[i]);
                            results.Add((set, set.Rows.Count));
                        } while (reader.NextResult());
                        var affected = Math.Max(reader.RecordsAffected, 0);
                        if (results.Count == 0 || affected > 0)
                            results.Add((null, affected));
                    }
                }
                catch (SqliteException e)
                {
                    var match = Regex.Match(e.Message, @"no such (?:table|view): ([\w.]+)");
                    // Every SQLite error other than a missing table or view becomes error 102,
                    // whatever its cause. SQL Server uses distinct numbers, such as 2627 for a
                    // duplicate key.
                    throw match.Success ? new SqlError(208, $"Invalid object name '{match.Groups[1].Value}'.") : new SqlError(102, e.Message);
                }
            }
        }

        // Gives a column its TDS type from its declared type, or else from its values, and converts
        // the values to it; values that don't fit make it text.
        private static void Type(ResultSet set, int column, string declared)
        {
            declared = (declared ?? "").ToUpperInvariant();
            var values = set.Rows.Select(r => r[column]).Where(v => v != null).ToList();
            // Column types differ from SQL Server: MONEY comes out as float rather than an exact
            // type, BIT as int, and binary values as Base64 text.
            ColumnKind kind;
            if (declared.Contains("INT") || declared.Contains("BIT") || declared == "" && values.Count > 0 && values.All(v => v is long))
                kind = values.All(v => long.TryParse(Convert.ToString(v, CultureInfo.InvariantCulture), out var n) && n >= int.MinValue && n <= int.MaxValue)
                    ? ColumnKind.Int : ColumnKind.BigInt;
            else if (declared.Contains("DATE") || declared.Contains("TIME"))
                kind = ColumnKind.DateTime;
            else if (declared.Contains("FLOAT") || declared.Contains("REAL") || declared.Contains("DOUBLE") || declared.Contains("MONEY") || declared == "" && values.Count > 0 && values.All(v => v is double))
                kind = ColumnKind.Float;
            else
                kind = ColumnKind.Text;
            try
            {
                foreach (var row in set.Rows.Where(r => r[column] != null))
                {
                    var value = row[column];
                    switch (kind)
                    {
                        case ColumnKind.Int:
                            row[column] = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                            break;
                        case ColumnKind.BigInt:
                            row[column] = Convert.ToInt64(value, CultureInfo.InvariantCulture);
                            break;
                        case ColumnKind.Float:
                            row[column] = Convert.ToDouble(value, CultureInfo.InvariantCulture);
                            break;
                        case ColumnKind.DateTime:
                            row[column] = value is DateTime ? value : DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                            break;
                    }
                }
            }
            catch (FormatException)
            {
                kind = ColumnKind.Text;
            }
            if (kind == ColumnKind.Text)
                foreach (var row in set.Rows.Where(r => r[column] != null))
                    row[column] = row[column] is byte[] bytes ? Convert.ToBase64String(bytes) : Convert.ToString(row[column], CultureInfo.InvariantCulture);
            if (kind == ColumnKind.Text && set.Rows.Any(r => r[column] is string s && s.Length > 4000))
                kind = ColumnKind.LongText;
            set.Columns[column].Kind = kind;
        }

        // Turns the T-SQL of the SQL text outside its string literals into SQLite's terms.
        private static string Translate(string sql)
        {
            var result = new StringBuilder();
            var i = 0;
            while (i < sql.Length)
            {
                var quote = sql.IndexOf('\'', i);
                var code = quote < 0 ? sql.Substring(i) : sql.Substring(i, quote - i);
                if (quote >= 0)
                    code = Regex.Replace(code, @"(?<![\w@#$])N$", "", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bdbo\.", "", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bisnull\s*\(", "ifnull(", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"@@VERSION\b", "server_version()", RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bINFORMATION_SCHEMA\.TABLES\b",
                    "(SELECT name AS TABLE_NAME, CASE type WHEN 'table' THEN 'BASE TABLE' ELSE 'VIEW' END AS TABLE_TYPE FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite%')",
                    RegexOptions.IgnoreCase);
                code = Regex.Replace(code, @"\bINFORMATION_SCHEMA\.VIEWS\b",
                    "(SELECT name AS TABLE_NAME FROM main.sqlite_master WHERE type = 'view')", RegexOptions.IgnoreCase);
                // An int IDENTITY column becomes INTEGER PRIMARY KEY AUTOINCREMENT, so it is made
                // the primary key even where none is declared. Any seed and increment are ignored,
                // unlike SQL Server.
                code = Regex.Replace(code, @"\bint\s+IDENTITY\s*(\(\s*\d+\s*,\s*\d+\s*\))?(\s+NOT\s+NULL)?(\s+PRIMARY\s+KEY)?",
                    "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                result.Append(code);
                if (quote < 0)
                    break;
                var end = quote + 1;
                while (end < sql.Length && (sql[end] != '\'' || end + 1 < sql.Length && sql[end + 1] == '\''))
                    end += sql[end] == '\'' ? 2 : 1;
                end = Math.Min(end, sql.Length - 1);
                result.Append(sql, quote, end - quote + 1);
                i = end + 1;
            }
            return result.ToString();
        }
    }
}
