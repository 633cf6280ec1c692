/*
 * Connects to a SQL Server database named as "server\database", checks the server and the database
 * before admitting a user, and then serves options, logging and named commands over that
 * connection. SAFInit must run first: it builds ConnStringBuilder, which every Execute* helper
 * uses to open and dispose a fresh pooled connection per call, and it sets UserID, which scopes
 * option lookups, locks and log rows. Options from the SAFOption and SAFUserOption tables are
 * cached in two DataViews until the "ResetOptions" command. Add, Edit and Delete log entries are
 * buffered between "BeginLog" and "CommitLog", which merges them into one SAF_Log call; other
 * entries are written at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SAFTypeLib;
using Mellaria.SAF.ServFunctions;

namespace SAFSQLServerNET
{
    public partial class SAFSQLConnect : ISAFConnect, _ISAFConnect
    {
        #region MEMBERS AND PROPERTIES
        /// <summary>
        /// True while SAFInit runs, until the user has been looked up; option reads then return
        /// their default and option writes return false, because no user ID is known yet.
        /// </summary>
        private bool _initActive;
        private string _appName;
        /// <summary>
        /// Upper-cased SAF type named by "BeginLog"; "CommitLog" merges the buffered entries of
        /// this type into its main log entry.
        /// </summary>
        private string _logSAFType = "";
        /// <summary>
        /// Built by SAFInit; each helper below opens its own connection from its ConnectionString,
        /// so none of them can run before SAFInit.
        /// </summary>
        internal SqlConnectionStringBuilder ConnStringBuilder;
        /// <summary>
        /// Server part of the data source, "(local)" on a fresh instance when none was given.
        /// </summary>
        private string _serverName;
        private string _databaseName;
        private string _user;
        private string _info;
        /// <summary>
        /// Only decides whether SAFInit demands exclusive use; the ExclusiveOpen attribute reports
        /// 0 whatever this holds.
        /// </summary>
        private bool _exclusiveOpen;
        private SQLVersion _sqlVersion;
        private SAFSQLUser _safUser;
        /// <summary>
        /// Set when SAFInit chose integrated security; it picks the form of the OLE connection
        /// string.
        /// </summary>
        private bool _windowsAuthentication;
        private bool _useReferentialIntegrity;
        /// <summary>
        /// Set by SAFInit from the database's snapshot isolation state.
        /// </summary>
        private bool _useSerializableTransactions;
        private bool _useSequentialFind;
        /// <summary>
        /// Mode remembered by "DropBalanceObjects"; "BalanceMode" falls back to it when no
        /// DCurBalanceStore object exists.
        /// </summary>
        private string _balanceMode = "Default";
        private SAFLanguageEnum _defaultLanguage;
        private int _nestedTransactionCount;
        /// <summary>
        /// Created on the first read of the Links attribute, with keys compared case-insensitively.
        /// </summary>
        private Dictionary<string, object> _cachedLinks;
        private string _sqlBuffer;
        private ISAFCallback _callback;
        private string _errorLogFile;                 // name of the error log text file
        private string _errorLogContext;              // name of the current procedure for error log
        private string _verInfo;
        /// <summary>
        /// Cached option rows of the current user plus the global rows with no user; loaded on
        /// first use and dropped by "ResetOptions".
        /// </summary>
        private DataView _safOption;
        /// <summary>
        /// The same kind of cache for the SAFUserOption table.
        /// </summary>
        private DataView _safUserOption;
        private ISAFServer _parent;
        /// <summary>
        /// Buffered log entries keyed by upper-cased SAF type and action, so repeated calls for the
        /// same pair merge into one entry.
        /// </summary>
        private Dictionary<Tuple<string, LogActionEnum>, LogInfoType> _logInfo;

        private enum SQLVersion
        {

            SQL2000,
            SQL2005,
            SQL2008,
            SQL2012,
            SQL2014,
            SQL2016,
            SQLAzure
        }

        /// <summary>
        /// One buffered log entry; being a struct, a copy read from _logInfo has to be stored back
        /// after it is changed.
        /// </summary>
        private struct LogInfoType
        {
            public LogActionEnum Action;
            public string SAFType;
            public int RecID;
            public string Desc;
            public DateTime DocDate;
            public string Name;
        }

        public DBTypeEnum DBType
        {
            get { return DBTypeEnum.SQLServer; }
        }

        public ISAFServer Parent
        {
            // ISAFServer parent object
            get { return _parent; }
            set
            {
                _parent = value;
                // Setting the parent also takes its default language into this connection and into
                // SQLGlobals.DefaultLang, so the value set must not be null.
                SQLGlobals.DefaultLang = _defaultLanguage = (SAFLanguageEnum)_parent.get_Attributes(SAFServerAttributeEnum.DefaultLanguage);
            }
        }

        /// <summary>
        /// Set by SAFInit from the SAFUser table; 0 means no matching user, and SAFInit then fails.
        /// </summary>
        public int UserID { get; private set; }             // to be used by the connection to log the SAFUser

        public ISAFUser SAFUser
        {
            get { return _safUser; }
        }

        /// <summary>
        /// True from "BeginLog" until "CommitLog" or "RollbackLog"; while set, WriteLog buffers
        /// Add, Edit and Delete entries instead of writing them.
        /// </summary>
        internal bool LogActive { get; private set; }

        #endregion

        #region INITIALIZATION AND DESTRUCTION

        // One console listener for all instances, added by the first.
        private static readonly TextWriterTraceListener Listener = new TextWriterTraceListener(Console.Out);

        public SAFSQLConnect()
        {
            // Debug.Listeners is process-wide, so the check keeps later instances from adding the
            // shared listener again and doubling each debug line.
            if (!Debug.Listeners.Contains(Listener))
                Debug.Listeners.Add(Listener);
        }

        # endregion

        #region PRIVATE METHODS AND PROPERTIES

        private string GetVerInfo()
        {
            // returns a string in "verMajor.verMinor.verRelease.verBuild" format.

            try
            {
                // The version is read from the file once and cached; if reading fails nothing is
                // cached and "" is returned, so the next call tries again.
                if (string.IsNullOrWhiteSpace(_verInfo))
                    _verInfo = FileVersionInfo.GetVersionInfo(AppDomain.CurrentDomain.BaseDirectory + "\\SAFSQLServerNET.dll").FileVersion;
                return _verInfo;
            }
            catch
            {
                return "";
            }
        }

        private DateTime GetVerDate()
        {
            // gets the update date for the database structure

            try
            {
                // LastUpdate is read as a whole-day OLE date number for the global user 0; a
                // missing option gives the default 0, i.e. 1899-12-30, which is also what a
                // failure returns.
                return DateTime.FromOADate(IntOption(0, "Database", "LastUpdate", 0));
            }
            catch (Exception)
            {
                return new DateTime(1899, 12, 30);
            }
        }

        internal void SQLBufferCommit()
        {
        }

        internal bool BoolOption(int optionUserID, string category, string name, object defValue, bool userOnly = false, bool isUserOption = false)
        {
            // get a bool option value

            string opt = isUserOption ? Convert.ToString(GetUserOption(optionUserID, category, name, defValue, userOnly)) : Convert.ToString(GetOption(optionUserID, category, name, defValue, userOnly));

            // Any value except blank, "0" or "False" in any case counts as true: "1", "-1" or
            // "yes" give true, "false" gives false. The default goes through the same test, so a
            // default of 1 means true.
            return !string.IsNullOrWhiteSpace(opt) && (!opt.Equals("0", StringComparison.Ordinal) && !opt.Equals("False", StringComparison.OrdinalIgnoreCase));
        }

        internal string StringOption(int optionUserID, string category, string name, object defValue, bool userOnly = false, bool isUserOption = false)
        {
            // get a string option value

            return !isUserOption ? Convert.ToString(GetOption(optionUserID, category, name, defValue, userOnly)) : Convert.ToString(GetUserOption(optionUserID, category, name, defValue, userOnly));
        }

        /// <summary>
        /// Convert.ToInt32 throws on text that is not a number, such as "abc"; a null value,
        /// possible only through a null default, gives 0.
        /// </summary>
        internal int IntOption(int optionUserID, string category, string name, object defValue, bool userOnly = false, bool isUserOption = false)
        {

            // get an int option value

            return !isUserOption ? Convert.ToInt32(GetOption(optionUserID, category, name, defValue, userOnly)) : Convert.ToInt32(GetUserOption(optionUserID, category, name, defValue, userOnly));
        }

        /// <summary>
        /// Every parameter is sent as NVarChar text; Convert.ToString turns null into "" and a
        /// number such as 1 into "1", so stored values end up as strings.
        /// </summary>
        private static SqlParameter TextParameter(string parameterName, object value)
        {
            return new SqlParameter(parameterName, SqlDbType.NVarChar) { Value = Convert.ToString(value) };
        }

        /// <summary>
        /// Runs one statement on a connection of its own and returns the affected row count; no two
        /// calls through here share a transaction.
        /// </summary>
        internal int ExecuteNonQuery(string query, params SqlParameter[] parameters)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(ConnStringBuilder.ConnectionString);
                cmd = new SqlCommand(query, conn);
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                conn.Open();
                return cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                    cmd?.Dispose();
                }
            }
        }

        /// <summary>
        /// Convert.ToInt32 gives 0 when the query returns no row, and throws when the first value
        /// is a database NULL.
        /// </summary>
        internal int ExecuteScalarInt(string query, params SqlParameter[] parameters)
        {
            return Convert.ToInt32(ExecuteScalar(query, parameters));
        }

        /// <summary>
        /// No row and a database NULL both come back as "".
        /// </summary>
        internal string ExecuteScalarString(string query)
        {
            return Convert.ToString(ExecuteScalar(query));
        }

        /// <summary>
        /// Returns the first column of the first row, null when there is no row and DBNull.Value
        /// when that value is NULL; the option code tells "no row" from "NULL value" this way.
        /// </summary>
        internal object ExecuteScalar(string query, params SqlParameter[] parameters)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(ConnStringBuilder.ConnectionString);
                cmd = new SqlCommand(query, conn);
                if (parameters != null)
                    cmd.Parameters.AddRange(parameters);
                conn.Open();
                return cmd.ExecuteScalar();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                    cmd?.Dispose();
                }
            }
        }

        /// <summary>
        /// On success the caller owns the open reader; with the default CloseConnection flag,
        /// closing that reader also closes its connection.
        /// </summary>
        internal SqlDataReader ExecuteReader(string query, CommandBehavior flags = CommandBehavior.SingleResult | CommandBehavior.CloseConnection)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(ConnStringBuilder.ConnectionString);
                cmd = new SqlCommand(query, conn);
                conn.Open();
                return cmd.ExecuteReader(flags);
            }
            catch (Exception)
            {
                // With no reader to close them, the connection and command are disposed here.
                conn?.Dispose();
                cmd?.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Fills a new table over an already open connection of its own, which is disposed before
        /// the caller gets the table.
        /// </summary>
        internal DataTable ExecuteDataTable(string query)
        {
            SqlConnection conn = null;
            SqlDataAdapter da = null;
            DataTable dt = null;
            try
            {
                conn = new SqlConnection(ConnStringBuilder.ConnectionString);
                conn.Open();
                da = new SqlDataAdapter(query, conn);
                dt = new DataTable();
                da.Fill(dt);
                return dt;
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                    da?.Dispose();
                    dt?.Dispose();
                }
            }
        }

        internal DataView ExecuteDataView(string query)
        {
            SqlConnection conn = null;
            SqlDataAdapter da = null;
            DataTable dt = null;
            try
            {
                conn = new SqlConnection(ConnStringBuilder.ConnectionString);
                conn.Open();
                da = new SqlDataAdapter(query, conn);
                dt = new DataTable();
                da.Fill(dt);
                // The view wraps the filled table, so callers can set RowFilter, add rows and
                // reach the table through it.
                return new DataView(dt);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                    da?.Dispose();
                    dt?.Dispose();
                }
            }
        }

        /// <summary>
        /// The query text is the procedure name; parameters must not be null, since it goes to
        /// AddRange unchecked.
        /// </summary>
        internal void ExecuteStoredProcedure(string query, SqlParameter[] parameters)
        {
            SqlConnection conn = null;
            SqlCommand cmd = null;
            try
            {
                conn = new SqlConnection(ConnStringBuilder.ConnectionString);
                cmd = new SqlCommand(query, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (conn != null)
                {
                    conn.Dispose();
                    cmd?.Dispose();
                }
            }
        }
        
        #endregion

        #region ISAFCONNECT INTERFACE IMPLEMENTATION

        /// <summary>
        /// dataSource is "server\database" or just "database"; user and info are a SQL login and
        /// its password, or an empty or "DOMAIN\name" user for Windows authentication. Returns true
        /// or throws, mostly as COMException.
        /// </summary>
        public bool SAFInit(string dataSource, string user = "", string info = "", bool exclusiveOpen = false, DBTypeEnum dbType = DBTypeEnum.SQLServer)
        {
            SqlConnection connection = null;
            try
            {
                // Set first so that option reads made while the user is looked up give defaults
                // before UserID is known.
                _initActive = true;

                _useReferentialIntegrity = true;
                // Keeps an application name already set and falls back to "SAF 7.0" only when none
                // is.
                _appName = string.IsNullOrEmpty(_appName) ? "SAF 7.0" : _appName;
                _user = user;
                _info = info;
                _exclusiveOpen = exclusiveOpen;

                // The split is at the last backslash, so "SRV\INST\Sales" gives server "SRV\INST"
                // and database "Sales"; with no backslash the whole text is the database.
                if (dataSource.IndexOf("\\", StringComparison.Ordinal) >= 0)
                {
                    _serverName = dataSource.Trim().Substring(0, dataSource.LastIndexOf("\\", StringComparison.Ordinal));
                    _databaseName = dataSource.Trim().Substring(dataSource.LastIndexOf("\\", StringComparison.Ordinal) + 1);
                }
                else
                    _databaseName = dataSource.Trim();

                // On a fresh instance a data source without a server part connects to "(local)".
                if (string.IsNullOrEmpty(_serverName))
                    _serverName = "(local)";

                // Encrypt with TrustServerCertificate false requires a server certificate the
                // client can validate; MinPoolSize 1 keeps one pooled connection ready for the
                // per-call connections below.
                ConnStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = _serverName,
                    InitialCatalog = _databaseName,
                    ApplicationName = _appName,
                    CurrentLanguage = "us_english",
                    Encrypt = true,
                    TrustServerCertificate = false,
                    MinPoolSize = 1
                };

                // An empty user or one with a backslash, e.g. "DOMAIN\name", switches to
                // integrated security and info is not used; a plain name such as "sa" logs in as a
                // SQL user with info as its password.
                if (string.IsNullOrEmpty(_user) || _user.IndexOf("\\", StringComparison.Ordinal) >= 0)
                {
                    ConnStringBuilder.IntegratedSecurity = true;
                    _windowsAuthentication = true;
                }
                else
                {
                    ConnStringBuilder.UserID = _user;
                    ConnStringBuilder.Password = _info;
                }

                // Read back from the builder so the stored names are the values actually used to
                // connect.
                _serverName = ConnStringBuilder.DataSource;
                _databaseName = ConnStringBuilder.InitialCatalog;

                // Opened and closed once only to prove that server, database and credentials work;
                // failures arrive as SqlException in the catch below.
                connection = new SqlConnection(ConnStringBuilder.ConnectionString);
                connection.Open();
                connection.Close();

                // With Windows authentication the server's login name replaces the user text, so
                // the SAFUser lookup below uses the name the server knows.
                if (ConnStringBuilder.IntegratedSecurity)
                    _user = ExecuteScalarString("SELECT SUser_SName() AS Name");

                #region SQL Server Details

                // The version text is matched by substring, so on a fresh instance a release name
                // not listed below stays at SQL2000.
                var sqlVersion = ExecuteScalarString("SELECT @@VERSION AS SQLVersion");

                // dont allow to connect if the database version is SQL Server 6.5 or 7.0

                if (sqlVersion.IndexOf("7.00.", StringComparison.Ordinal) >= 0 || sqlVersion.IndexOf("6.50.", StringComparison.Ordinal) >= 0)
                    throw new COMException(SQLGlobals.ErrMessage("UnsupportedDatabaseVersion"), -2147220992); // Unsupported database version; can be upgraded to SQL Server version 8.00 compatibility mode.

                // "SQL Server  2000" with two spaces is tested as well as the single-space form;
                // the checks run in order and the first match wins.
                if (sqlVersion.IndexOf("SQL Server  2000", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    sqlVersion.IndexOf("SQL Server 2000", StringComparison.OrdinalIgnoreCase) >= 0)
                    _sqlVersion = SQLVersion.SQL2000;

                else if (sqlVersion.IndexOf("SQL Server 2005", StringComparison.OrdinalIgnoreCase) >= 0)
                    _sqlVersion = SQLVersion.SQL2005;

                else if (sqlVersion.IndexOf("SQL Server 2008", StringComparison.OrdinalIgnoreCase) >= 0)
                    _sqlVersion = SQLVersion.SQL2008;

                else if (sqlVersion.IndexOf("SQL Server 2012", StringComparison.OrdinalIgnoreCase) >= 0)
                    _sqlVersion = SQLVersion.SQL2012;

                else if (sqlVersion.IndexOf("SQL Server 2014", StringComparison.OrdinalIgnoreCase) >= 0)
                    _sqlVersion = SQLVersion.SQL2014;

                else if (sqlVersion.IndexOf("SQL Server 2016", StringComparison.OrdinalIgnoreCase) >= 0)
                    _sqlVersion = SQLVersion.SQL2016;

                else if (sqlVersion.IndexOf("SQL Azure", StringComparison.OrdinalIgnoreCase) >= 0)
                    _sqlVersion = SQLVersion.SQLAzure;

                // we need compatibility level 9.0 (2005) for the filtered indexes and other options

                if (_sqlVersion != SQLVersion.SQL2000)
                {
                    // Skipped for SQL2000 and so for unrecognised versions too; the database name
                    // goes in as a parameter.
                    int compatibility = ExecuteScalarInt(@"SELECT COMPATIBILITY_LEVEL
                                                FROM sys.databases
                                                WHERE name = @name", TextParameter("@name", _databaseName));
                    // A level below 90 is raised to exactly 90; 90 or higher is left as it is.
                    if (compatibility < 90)
                        ExecuteNonQuery("EXEC sp_dbcmptlevel @name, 90", TextParameter("@name", _databaseName));
                }

                #endregion

                // Exclusive use is checked before the user lookup; the command returns a boxed
                // bool.
                if (_exclusiveOpen && !(bool)Execute("ExclusiveOpenPossible", null))
                    throw new COMException(SQLGlobals.ErrMessage("ExclusiveOpenNeeded"), -2147220987); // The option to Open exclusively was set, but the database is already open.

                // The user object gets this connection as its back reference before it looks up
                // the login name.
                _safUser = new SAFSQLUser() { SAFConnect = this };
                _safUser.ConnectUser(_user);

                UserID = _safUser.UserID("");

                // Cleared before the option reads below, which need UserID to pick the user's
                // rows.
                _initActive = false;

                // A 0 ID means no SAFUser row matched the login name.
                if (UserID == 0)
                {
                    // If the SAFUser is not located and a password was not passed, the user is denied access
                    throw new COMException(_user.Trim() + ": " + SQLGlobals.ErrMessage("InvalidUser"), -2147220889); // could not be found in the SAFUser table
                }

                // The default 1 turns referential integrity on when no option row exists; the
                // user's own row wins over the global one.
                _useReferentialIntegrity = BoolOption(UserID, "Database", "UseReferentialIntegrity", 1);

                //load the transaction isolation option from the database
                var transactionIsolation = ExecuteScalarInt(@"SELECT snapshot_isolation_state FROM sys.databases WHERE name = @name", TextParameter("@name", _databaseName));
                // In sys.databases, snapshot_isolation_state 1 is ON and 3 is in transition to ON;
                // 0 and 2 leave the flag as it was.
                if (transactionIsolation == 1 || transactionIsolation == 3)
                    _useSerializableTransactions = true;

                // Same rule as above: an absent option means on.
                _useSequentialFind = BoolOption(UserID, "Database", "UseSequentialFind", 1);

                // Compare Structure dates

                var localModDate = DateTime.FromOADate(IntOption(0, "Database", "LastStrucChange", 0));
                // LastStrucChange is a whole-day OLE date for the global user 0; when the parent's
                // structure date is later, the session is refused, and without a parent the check
                // is skipped.
                if (_parent != null && (_parent.StructureModificationDate > localModDate))
                    throw new COMException(SQLGlobals.ErrMessage("OldDatabaseStructure"), -2147220885); // This application is not from the level it was opened. Please open it again

                //check if the database is locked

                if (ExecuteScalar("SELECT TOP 1 ID FROM SAFLocks WHERE IDSAFUser <> " + UserID + " AND SAFType = 'Database'") != null)
                    throw new COMException(SQLGlobals.ErrMessage("DatabaseLocked"), -2147220784); // database locked

                // log the opening of the database
                WriteLog(LogActionEnum.Open, "", 0, "SAF version: " + GetVerInfo(), "", (int)GetVerDate().ToOADate());

                // Before this, the lock query refused the open if any 'Database' row in SAFLocks
                // belongs to another user, and the open entry went straight to SAF_Log because
                // LogActive is still false.
                return true;
            }
            catch (SqlException ex)
            {
                // Only two server errors, matched by number and by English message text, become
                // COMException; every other SqlException is rethrown as is, and COMExceptions
                // thrown in the try are not SqlExceptions, so they pass through untouched.
                if (ex.Number == 53 && ex.Message.IndexOf("The server was not found", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new COMException(SQLGlobals.ErrMessage("DatabaseNotFound"), -2147220880); // Database not found.
                if (ex.Number == 18456 && ex.Message.IndexOf("Login failed for user", StringComparison.OrdinalIgnoreCase) >= 0)
                    throw new COMException(_user.Trim() + ": " + SQLGlobals.ErrMessage("InvalidUser"), -2147220889); // could not be found in the SAFUser table
                throw;
            }
            finally
            {
                // Disposes the test connection also when its Open call threw.
                connection?.Dispose();
            }
        }

        /// <summary>
        /// Errors while removing this user's locks or logging the close are swallowed, so closing
        /// reports true in every case.
        /// </summary>
        public bool SAFClose()
        {
            // close the database


            try
            {
                // delete any record locks held by the user
                ExecuteNonQuery("DELETE FROM SAFLocks WHERE IDSAFUser = " + UserID);

                WriteLog(LogActionEnum.Close, "", 0, "SAF version: " + GetVerInfo(), "", (int)GetVerDate().ToOADate());
                // ClearAllPools empties every SqlClient pool in the process, not only this
                // database's.
                SqlConnection.ClearAllPools();
            }
            catch
            {
                // ignored
            }

            return true;

        }

        /// <summary>
        /// Each call returns a new object.
        /// </summary>
        public ISAFObject GetISAFObjectImpl()
        {
            return new SAFSQLObjImpl();
        }

        /// <summary>
        /// A "General network error" is tried up to three times, one second apart; any other
        /// SqlException, or the third network error, stops the loop and is thrown.
        /// </summary>
        public bool ExecuteSQL(string sqlString, SQLExecuteEnum options)
        {
            var tries = 0;
            while (true)
            {
                try
                {
                    ExecuteNonQuery(sqlString);
                }
                catch (SqlException ex)
                {
                    // The increment runs before the compare: the first and second network errors
                    // wait one second and retry, the third is thrown.
                    if (ex.Message.IndexOf("General network error", StringComparison.OrdinalIgnoreCase) >= 0 && ++tries < 3)
                    {
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }
                    throw;
                }
                // Reached only after ExecuteNonQuery succeeded.
                break;
            }

            return true;
        }

        /// <summary>
        /// safType, description and name must not be null, since they are upper-cased or trimmed
        /// without checks. Returns true in every case that does not throw.
        /// </summary>
        public bool WriteLog(LogActionEnum action, string safType, int recID, string description = "", string name = "", int docDate = 0)
        {
            // Created on first use; SAFInit's open entry creates it, which "BeginLog" needs before
            // it clears it.
            if (_logInfo == null)
                _logInfo = new Dictionary<Tuple<string, LogActionEnum>, LogInfoType>();

            // Only Add, Delete and Edit are buffered, and only while logging is active; any other
            // action, or any action outside a log, falls through to an immediate write.
            if (LogActive)
            {
                // repeated AEdit, AAdd, ADelete will not create a separate log table
                switch (action)
                {
                    case LogActionEnum.Add:
                    case LogActionEnum.Delete:
                    case LogActionEnum.Edit:

                        LogInfoType logInfo;
                        // Keys are upper-cased, so "DCustomer" and "DCUSTOMER" merge into one
                        // entry per action.
                        if (!_logInfo.TryGetValue(Tuple.Create(safType.ToUpperInvariant(), action), out logInfo))
                            logInfo = new LogInfoType
                            {
                                SAFType = safType.ToUpperInvariant(),
                                Action = action
                            };

                        // Descriptions are appended to each other with no separator, while record
                        // ID, date and name keep only the latest call's values. A docDate of 0
                        // gives no date.
                        logInfo.Desc += description;                                    // concatenate the messages saving the previous message
                        logInfo.RecID = recID;
                        logInfo.DocDate = docDate == 0 ? DateTime.MinValue : DateTime.FromOADate(docDate);
                        logInfo.Name = name;

                        // The entry is a struct copy, so it is stored back; without this the
                        // changes above would be lost.
                        _logInfo[Tuple.Create(logInfo.SAFType, logInfo.Action)] = logInfo;
                        return true;
                }
            }

            // log the delete document separately anyway. in case of error, the document will be deleted but the SAFdosource log is needed
            // if the delete method is called 

            if (!safType.Equals("ISAFObject", StringComparison.OrdinalIgnoreCase))
            {
                // Entries typed "ISAFObject" in any case skip this write, while buffered entries
                // get no such filter. A docDate of 0 is sent as 1899-12-30, the OLE date zero,
                // unlike the buffered path, which keeps DateTime.MinValue.
                List<SqlParameter> spParameters = new List<SqlParameter>
                {
                    new SqlParameter {ParameterName = "@UserID", SqlDbType = SqlDbType.Int, Value = UserID},
                    new SqlParameter {ParameterName = "@Action", SqlDbType = SqlDbType.Int, Value = action},
                    new SqlParameter {ParameterName = "@Description", SqlDbType = SqlDbType.NText, Value = description.Trim()},
                    new SqlParameter {ParameterName = "@SAFType", SqlDbType = SqlDbType.NVarChar, Size = 255, Value = safType.Trim()},
                    new SqlParameter {ParameterName = "@RecID", SqlDbType = SqlDbType.Int, Value = recID},
                    new SqlParameter {ParameterName = "@Name", SqlDbType = SqlDbType.NVarChar, Size = 255, Value = name.Trim()},
                    new SqlParameter {ParameterName = "@DocDate", SqlDbType = SqlDbType.DateTime, Value = DateTime.FromOADate(docDate)}
                };

                ExecuteStoredProcedure("SAF_Log", spParameters.ToArray());
            }

            return true;
        }

        /// <summary>
        /// SetUserOption and GetUserOption below run the same code against the SAFUserOption table
        /// and its own cache.
        /// </summary>
        public bool SetOption(int optionUserID, string category, string name, object optValue, bool userOnly = false)
        {
            // save an option value
            return SetUniversalOption(ref _safOption, "SAFOption", optionUserID, category, name, optValue, userOnly);
        }

        public object GetOption(int optionUserID, string category, string name, object defValue, bool userOnly = false)
        {
            //Returns an option for a specific user. If the option is not found for that user, the option for user 0 is returned. defValue is the value to be returned in case the option is not found, either for the specific user or the default user.
            return GetUniversalOption(ref _safOption, "SAFOption", optionUserID, category, name, defValue, userOnly);
        }

        public bool SetUserOption(int optionUserID, string category, string name, object optValue, bool userOnly = false)
        {
            // save an user option value
            return SetUniversalOption(ref _safUserOption, "SAFUserOption", optionUserID, category, name, optValue, userOnly);
        }

        public object GetUserOption(int optionUserID, string category, string name, object defValue, bool userOnly = false)
        {
            //Returns an user option for a specific user. If the option is not found for that user, the option for user 0 is returned. defValue is the value to be returned in case the option is not found, either for the specific user or the default user.
            return GetUniversalOption(ref _safUserOption, "SAFUserOption", optionUserID, category, name, defValue, userOnly);
        }

        /// <summary>
        /// Returns the stored value object, not a string. With UserID 5, GetOption(5, "Database",
        /// "X", 1) gives user 5's row if its value is not blank, else the global row, else 1.
        /// </summary>
        private object GetUniversalOption(ref DataView safOption, string table, int optionUserID, string category, string name, object defValue, bool userOnly = false)
        {
            // if we don't know the username, then we don't have the IDSAFUser to fetch the options from / save them to

            if (_initActive)
                return defValue;

            // Another user's value is read straight from the table and not cached; when that user
            // has no row or a NULL value, the cache, which holds no rows of that user, leads to
            // the global row or the default.
            if (optionUserID != 0 && optionUserID != UserID)
            {
                var res = ExecuteScalar("SELECT OptValue FROM " + table + " WHERE Category = @category AND Name = @name AND IDSAFUser = " + optionUserID,
                    TextParameter("@category", category), TextParameter("@name", name));
                if (res != null && !(res is DBNull))
                    return res;
            }

            // The view is loaded into the cache field that is passed in, and kept until
            // ResetOptions.
            if (safOption == null)
                safOption = ExecuteDataView("SELECT * FROM " + table + " WHERE isnull(IDSAFUser, " + UserID + ") = " + UserID);

            // User 0 matches only the rows with no user.
            safOption.RowFilter = "Category='" + category + "' AND Name='" + name + "' AND " + (optionUserID == 0 ? "Isnull(IDSAFUser, 0) = 0" : "IDSAFUser = " + optionUserID);

            // userOnly stops the fallback to the global row, so a user without a row of their own
            // then gets defValue.
            if (!userOnly && optionUserID != 0 && safOption.Count == 0)
                safOption.RowFilter = "Category='" + category + "' AND Name='" + name + "' AND Isnull(IDSAFUser,0) = 0";

            // An empty, whitespace or NULL stored value counts as missing and returns defValue.
            return safOption.Count == 0 || string.IsNullOrWhiteSpace(Convert.ToString(safOption[0]["OptValue"])) ? defValue : safOption[0]["OptValue"];
        }

        /// <summary>
        /// Writes for the current user and for global rows go to the cache and to the table, so
        /// later reads see them without a reload.
        /// </summary>
        private bool SetUniversalOption(ref DataView safOption, string table, int optionUserID, string category, string name, object optValue, bool userOnly = false)
        {
            // if we don't know the username, then we don't have the IDSAFUser to fetch the options from / save them to

            if (_initActive)
                return false;

            // For another user the table is written directly and the cache left alone: INSERT when
            // no row exists, UPDATE when one does, even one with a NULL value. The True/False
            // conversion comes after this branch, so such text is stored as given.
            if (optionUserID != 0 && optionUserID != UserID)
            {
                var res = ExecuteScalar("SELECT OptValue FROM " + table + " WHERE Category = @category AND Name = @name AND IDSAFUser = " + optionUserID,
                    TextParameter("@category", category), TextParameter("@name", name));
                if (res == null)
                    ExecuteNonQuery("INSERT INTO " + table + " (IDSAFUser, Category, Name, OptValue) VALUES (" + optionUserID + ", @category, @name, @optValue)",
                        TextParameter("@category", category), TextParameter("@name", name), TextParameter("@optValue", optValue));
                else ExecuteNonQuery("UPDATE " + table + " SET OptValue = @optValue WHERE Category = @category AND Name = @name AND IDSAFUser = " + optionUserID,
                        TextParameter("@category", category), TextParameter("@name", name), TextParameter("@optValue", optValue));
                return true;
            }

            // Further down, "True" and "False" in any case become 1 and 0, which TextParameter
            // stores as "1" and "0".
            if (safOption == null)
                safOption = ExecuteDataView("SELECT * FROM " + table + " WHERE isnull(IDSAFUser, " + UserID + ") = " + UserID);

            // allow boolean strings, but convert to bit
            if (optValue.ToString().Equals("True", StringComparison.OrdinalIgnoreCase))
                optValue = 1;
            else if (optValue.ToString().Equals("False", StringComparison.OrdinalIgnoreCase))
                optValue = 0;

            safOption.RowFilter = "Category='" + category + "' AND Name='" + name + "' AND " + (optionUserID == 0 ? "Isnull(IDSAFUser, 0) = 0" : "IDSAFUser = " + optionUserID);

            // With userOnly false, a user who has no row of their own is moved to the global row,
            // so the update below changes the value for everyone; userOnly true makes a per-user
            // row instead.
            if (!userOnly && optionUserID != 0 && safOption.Count == 0)
                safOption.RowFilter = "Category='" + category + "' AND Name='" + name + "' AND Isnull(IDSAFUser,0) = 0";

            // A new row is added to the cache and inserted with IDSAFUser NULL for user 0, or with
            // the user's ID otherwise.
            if (safOption.Count == 0 && optValue != null)
            {
                var newRow = safOption.AddNew();
                newRow["Category"] = category;
                newRow["Name"] = name;
                newRow["OptValue"] = optValue.ToString();
                if (optionUserID != 0)
                    newRow["IDSAFUser"] = optionUserID;
                newRow.EndEdit();

                ExecuteNonQuery("INSERT INTO " + table + " (IDSAFUser, Category, Name, OptValue) VALUES (" + (optionUserID == 0 ? "NULL" : optionUserID.ToString()) + ", @category, @name, @optValue)",
                    TextParameter("@category", category), TextParameter("@name", name), TextParameter("@optValue", optValue));
            }
            else
            {
                safOption[0].BeginEdit();
                safOption[0]["OptValue"] = optValue;
                safOption[0].EndEdit();

                // The cached row and the table row are updated separately; if this UPDATE fails,
                // the cache keeps the new value. The UPDATE targets the row that was changed,
                // which is the global row when the user has none.
                ExecuteNonQuery("UPDATE " + table + " SET OptValue = @optValue WHERE Category = @category AND Name = @name AND IDSAFUser " + (safOption[0]["IDSAFUser"] is DBNull ? "IS NULL" : "= " + safOption[0]["IDSAFUser"]),
                    TextParameter("@category", category), TextParameter("@name", name), TextParameter("@optValue", optValue));
            }

            // The view is only a cache: AcceptChanges marks its rows unchanged, since the table
            // was already written by explicit SQL.
            safOption.Table.AcceptChanges();
            return true;
        }

        #endregion

        #region _ISAFCONNECT INTERFACE IMPLEMENTATION

        /// <summary>
        /// Dispatches a named command; unknown names, "BeginLog", "RollbackLog",
        /// "DropBalanceObjects" and a completed "CommitLog" all return null.
        /// </summary>
        public object Execute(string name, ISAFParams pParams)
        {
            // Left at 3 when no pass ended the loop early, which the final test turns into false.
            int tries;

            switch (name)
            {
                case "ExclusiveOpenPossible":

                    // on re-tries, wait for 1 second
                    for (tries = 0; tries < 3; tries++)
                    {
                        #region LoggedInUsers
                        using (SqlConnection conn = new SqlConnection(ConnStringBuilder.ConnectionString))
                        {
                            var ourHostLogin = "";
                            var foundCount = 0;

                            // sp_who2 lists every session on the server; each pass counts the
                            // sessions on this database that differ from the first one found.
                            SqlCommand cmd = new SqlCommand("sp_who2", conn);
                            cmd.CommandType = CommandType.StoredProcedure;
                            conn.Open();
                            var sdr = cmd.ExecuteReader();
                            if (sdr.HasRows)
                            {
                                while (sdr.Read())
                                {
                                    // A session is identified by its host, login and program text
                                    // joined together; rows on this database whose command is
                                    // CHECKPOINT, BACKUP LOG or AWAITING COMMAND are ignored.
                                    var hostLogin = sdr["HostName"].ToString().Trim() + sdr["Login"].ToString().Trim() + sdr["ProgramName"].ToString().Trim();
                                    if (sdr["DBName"].ToString().Trim().Equals(_databaseName, StringComparison.OrdinalIgnoreCase) && !sdr["Command"].ToString().Trim().Equals("CHECKPOINT", StringComparison.OrdinalIgnoreCase)
                                        && !sdr["Command"].ToString().Trim().Equals("BACKUP LOG", StringComparison.OrdinalIgnoreCase) && !sdr["Command"].ToString().Trim().Equals("AWAITING COMMAND", StringComparison.OrdinalIgnoreCase)
                                        && !string.IsNullOrWhiteSpace(hostLogin))
                                    {
                                        // The first matching session is taken as this process's
                                        // own; each later one with a different identity counts as
                                        // another. For sessions A, A, B the count is 1 and the
                                        // check runs again.
                                        if (string.IsNullOrWhiteSpace(ourHostLogin))
                                            ourHostLogin = hostLogin;
                                        else
                                        {
                                            if (!ourHostLogin.Equals(hostLogin, StringComparison.OrdinalIgnoreCase))
                                                foundCount++;
                                        }
                                    }
                                }
                                // Only a pass that returned rows can end the loop early; a pass
                                // with no rows sleeps and retries, so three empty passes give
                                // false.
                                if (foundCount == 0)
                                    break;
                            }
                            // Reached after a pass that found other sessions or no rows, one
                            // second before the next try.
                            System.Threading.Thread.Sleep(1000);
                        }
                        #endregion
                    }

                    return tries < 3;

                // Starts buffering: the entries of earlier logs are discarded, and the main SAF
                // type for the coming commit is taken from the SAFType parameter.
                case "BeginLog":

                    LogActive = true;
                    _logSAFType = SQLGlobals.StringParam(pParams, "SAFType").ToUpperInvariant();

                    _logInfo.Clear();

                    break;

                case "CommitLog":

                    // Returns false when no log is active.
                    if (!LogActive)
                        return false;

                    var description = "";
                    var logName = "";
                    var otherDescriptions = "";
                    var logAction = default(LogActionEnum);
                    var logID = 0;
                    var logDocDate = DateTime.MinValue;

                    // Cleared before the final WriteLog, so that entry is written at once instead
                    // of being buffered again.
                    LogActive = false;

                    // sort out the _log dictionary. we can store more than one changes for a SAF type. Example: DCustomer -> AAdd DCustomer + several AEdit DCustomers
                    // if the action is the same, the LogAction will remain as is. Example: AAdd? DCustomer + AAdd DCustomer = AAdd DCustomer
                    // fetch the description (note), name document number and modification date for _logSAFType. multiple items can be added. Example: new customer and new address

                    foreach (LogInfoType li in _logInfo.Values)
                    {
                        // Entries of the main type set the action, record ID, date and name;
                        // entries of other types only add their descriptions. Descriptions are
                        // joined with CRLF.
                        if (li.SAFType.Equals(_logSAFType, StringComparison.OrdinalIgnoreCase))
                        {
                            // A non-Edit action replaces an earlier one, and Edit is taken only
                            // while logAction still holds its default, so Add plus Edit gives Add
                            // in either order.
                            if (li.Action != LogActionEnum.Edit || logAction == default(LogActionEnum))
                                logAction = li.Action;

                            if (!string.IsNullOrWhiteSpace(li.Desc))
                                description = description + (string.IsNullOrWhiteSpace(description) ? "" : "\r\n") + li.Desc.Trim();

                            // For ID, date and name the first non-empty value met wins.
                            if (logID == 0)
                                logID = li.RecID;

                            if (logDocDate == DateTime.MinValue)
                                logDocDate = li.DocDate;

                            if (string.IsNullOrWhiteSpace(logName))
                                logName = li.Name;
                        }
                        else
                        {
                            if (!string.IsNullOrWhiteSpace(li.Desc))
                                otherDescriptions = otherDescriptions + (string.IsNullOrWhiteSpace(otherDescriptions) ? "" : "\r\n") + li.Desc.Trim();
                        }
                    }

                    // by default if log just updates

                    if (logAction == default(LogActionEnum))
                    {
                        // With no action found for the main type the entry becomes an Edit with a
                        // generated description, e.g. "DCUSTOMER updated" for type DCUSTOMER.
                        logAction = LogActionEnum.Edit;
                        description = _logSAFType + " updated";
                    }

                    // params may have a Document included with it.

                    ISAFObject doc = pParams == null ? null : (ISAFObject)SAFServFunctions.get_ParamsValue(pParams, new[] { "DocData" });
                    // A current document in the DocData parameter fills what the buffered entries
                    // left empty; this needs Parent to be set, since the type flags are read from
                    // its TableInfos.
                    if (doc != null && !doc.EOF && !doc.BOF)
                    {
                        if (logID == 0)
                            logID = (int)doc.get_Field("ID");

                        // Document types supply the document date and SourceDocNo as name,
                        // register types their Code as name.
                        if (SQLGlobals.BoolParam(_parent.TableInfos, _logSAFType, "isDocument"))
                        {
                            // if it's DArticleDocument, we don't want to log the modification date or source doc no.

                            if (logDocDate == DateTime.MinValue)
                                logDocDate = (DateTime)doc.get_Field("DocDate");

                            if (string.IsNullOrWhiteSpace(logName))
                                logName = (string)doc.get_Field("SourceDocNo");
                        }

                        else if (SQLGlobals.BoolParam(_parent.TableInfos, _logSAFType, "isRegister") && string.IsNullOrWhiteSpace(logName))
                            logName = (string)doc.get_Field("Code");
                    }

                    // add note and description (out of notes) if available and log the action

                    if (!string.IsNullOrWhiteSpace(otherDescriptions))
                        description = description + (string.IsNullOrWhiteSpace(description) ? "" : "\r\n") + otherDescriptions;

                    // The final description is the main type's texts, then other types' texts,
                    // then the Description parameter.
                    if (!string.IsNullOrWhiteSpace(SQLGlobals.StringParam(pParams, "Description")))
                        description = description + (string.IsNullOrWhiteSpace(description) ? "" : "\r\n") + SQLGlobals.StringParam(pParams, "Description").Trim();

                    // A date still at DateTime.MinValue converts to OLE date 0, which WriteLog
                    // stores as 1899-12-30. The buffered entries stay until the next "BeginLog".
                    WriteLog(logAction, _logSAFType, logID, description.Trim(), logName, (int)logDocDate.ToOADate());

                    break;
                // Buffering stops and the entries are not written; they stay until the next
                // "BeginLog" clears them.
                case "RollbackLog":

                    LogActive = false;
                    break;

                // Disposing and nulling both views makes the next option read reload them from the
                // database.
                case "ResetOptions":
                    //Resets the caching of the options

                    _safOption?.Dispose();
                    _safOption = null;
                    _safUserOption?.Dispose();
                    _safUserOption = null;

                    return true;

                // Recomputes the balances, as Update_DCurBalance does.
                case "Update_DCurPosBalance":
                    return Execute("Update_DCurBalance", null);

                case "Update_DCurBalance":
                    // Recomputes balances by applying the current mode again with Recompute set to
                    // true, and reports whether that succeeded; the "SetBalanceMode" name has no
                    // case here, so Execute returns null for it and this returns false.
                    ISAFParams spmDefault = _parent.newISAFParams();
                    SAFServFunctions.set_ParamsValue(spmDefault, new[] { "Mode" }, Execute("BalanceMode", null));
                    SAFServFunctions.set_ParamsValue(spmDefault, new[] { "Recompute" }, true);
                    return Execute("SetBalanceMode", spmDefault) is true;

                // The mode is read from the kind of object named DCurBalanceStore: a base table
                // means "Trigger", a view "IndexedView"; with neither, the remembered mode is
                // returned, or "Default" when that is empty.
                case "BalanceMode":
                    // check if DCurBalanceStore is a Table or a View
                    DataView tableNames = ExecuteDataView("SELECT TABLE_TYPE FROM INFORMATION_SCHEMA.TABLES WHERE TABLE_NAME = N'DCurBalanceStore'");

                    if (tableNames.Count > 0)
                    {
                        if (tableNames[0]["TABLE_TYPE"].ToString() == "BASE TABLE")
                            return "Trigger";

                        if (tableNames[0]["TABLE_TYPE"].ToString() == "VIEW")
                            return "IndexedView";
                    }

                    if (_balanceMode != "")
                        return _balanceMode;

                    return "Default";

                case "DropBalanceObjects":

                    // The mode is saved before anything is dropped, so "BalanceMode" still reports
                    // it after the DCurBalanceStore view is gone; a DCurBalanceStore base table is
                    // not dropped here.
                    _balanceMode = Execute("BalanceMode", null).ToString();
                    // Each drop is guarded by an existence test, so a missing object is skipped
                    // and the command can run again; each statement runs on its own connection
                    // with no shared transaction, so a failure leaves the earlier drops in place.
                    ExecuteNonQuery("IF OBJECT_ID ('dbo.SAF_DCurBalance') IS NOT NULL DROP TRIGGER dbo.SAF_DCurBalance");
                    ExecuteNonQuery("IF OBJECT_ID ('dbo.SAF_DCurOrderBalance') IS NOT NULL DROP TRIGGER dbo.SAF_DCurOrderBalance");
                    ExecuteNonQuery("IF OBJECT_ID ('dbo.SAF_DCurDRStockReserve') IS NOT NULL DROP TRIGGER dbo.SAF_DCurDRStockReserve");
                    ExecuteNonQuery("IF OBJECT_ID ('dbo.SAF_DCurPosBalance') IS NOT NULL DROP TRIGGER dbo.SAF_DCurPosBalance");

                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurBalanceStoreIn') \r\n" +
                                                                      "DROP VIEW dbo.VCurBalanceStoreIn");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurBalanceStoreOut')\r\n" +
                                                                      "DROP VIEW dbo.VCurBalanceStoreOut");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurBalanceOrdersIn')\r\n" +
                                                                      "DROP VIEW dbo.VCurBalanceOrdersIn");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurBalanceOrdersOut')\r\n" +
                                                                      "DROP VIEW dbo.VCurBalanceOrdersOut");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'DCurBalanceStore')\r\n" +
                                                                      "DROP VIEW dbo.DCurBalanceStore");

                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurDRStockReserveIn')\r\n" +
                                                                      "DROP VIEW dbo.VCurDRStockReserveIn");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurDRStockReserveOut')\r\n" +
                                                                      "DROP VIEW dbo.VCurDRStockReserveOut");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'DCurDRStockReserve')\r\n" +
                                                                      "DROP VIEW dbo.DCurDRStockReserve");

                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurPosBalanceIn')\r\n" +
                                                                      "DROP VIEW dbo.VCurPosBalanceIn");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'VCurPosBalanceOut')\r\n" +
                                                                      "DROP VIEW dbo.VCurPosBalanceOut");
                    ExecuteNonQuery("IF EXISTS (SELECT * FROM INFORMATION_SCHEMA.VIEWS WHERE TABLE_NAME = N'DCurPosBalance')\r\n" +
                                                                       "DROP VIEW dbo.DCurPosBalance");
                    break;
            }
            return null;
        }

        /// <summary>
        /// Unknown attributes, AccessMetaData and ExclusiveOpen all return 0.
        /// </summary>
        public object get_Attributes(ISAFConnectAttributeEnum index)
        {
            switch (index)
            {
                case ISAFConnectAttributeEnum.Version:
                    return "7";
                case ISAFConnectAttributeEnum.Password:
                    return _info;
                case ISAFConnectAttributeEnum.User:
                    return _user;
                case ISAFConnectAttributeEnum.ServerName:
                    return _serverName;
                case ISAFConnectAttributeEnum.DatabaseName:
                    return _databaseName;
                case ISAFConnectAttributeEnum.NestedTransactionCount:
                    return _nestedTransactionCount;
                case ISAFConnectAttributeEnum.Links:
                    // Created on first read and kept, so every caller gets the same dictionary.
                    return _cachedLinks ?? (_cachedLinks = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase));
                case ISAFConnectAttributeEnum.DefaultLanguage:
                    return _defaultLanguage;
                case ISAFConnectAttributeEnum.AccessMetaData:
                default:
                case ISAFConnectAttributeEnum.ExclusiveOpen:
                    return 0;
                case ISAFConnectAttributeEnum.OleConnectionString:
                    // Windows authentication gives an OLE DB provider string with SSPI; otherwise
                    // an ODBC driver string that carries the user and password.
                    return _windowsAuthentication
                               ? "Provider=SQLOLEDB.1;SERVER=" + _serverName + ";DATABASE=" + _databaseName + ";INTEGRATED SECURITY=SSPI"
                               : "DRIVER={SQL Server};SERVER=" + _serverName + ";DATABASE=" + _databaseName + ";UID=" + _user + ";PWD=" + _info;
                case ISAFConnectAttributeEnum.NativeConnectionString:
                    // The same "server\database" form that SAFInit splits, e.g. "(local)\Sales".
                    return _serverName + "\\" + _databaseName;
                case ISAFConnectAttributeEnum.Capabilities:
                    return 0;
                case ISAFConnectAttributeEnum.Callback:
                    return _callback;
            }
        }

        /// <summary>
        /// Forwards to set_Attributes.
        /// </summary>
        public void let_Attributes(ISAFConnectAttributeEnum index, object value)
        {
            set_Attributes(index, value);
        }

        public void set_Attributes(ISAFConnectAttributeEnum index, object value)
        {
            // Only these four attributes can be set; any other index is ignored. The casts throw
            // when value has the wrong type.
            switch (index)
            {
                case ISAFConnectAttributeEnum.ErrorLogContext:
                    _errorLogContext = value.ToString();
                    break;

                case ISAFConnectAttributeEnum.ErrorLogFile:
                    _errorLogFile = value.ToString();
                    break;

                case ISAFConnectAttributeEnum.DefaultLanguage:
                    SQLGlobals.DefaultLang = _defaultLanguage = (SAFLanguageEnum)value;
                    break;

                case ISAFConnectAttributeEnum.Callback:
                    _callback = (ISAFCallback)value;
                    break;
            }
        }

        #endregion

    }
}
