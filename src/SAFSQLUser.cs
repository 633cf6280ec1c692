/*
 * Looks up a user's ID and table rights in SQL Server through a connection object that must be set
 * through SAFConnect before any query runs. ConnectUser stores the trimmed name and caches the ID.
 * UserID with no argument, and the table-filter methods given userID 0, then reuse that cached ID.
 * Table rights come from sp_helprotect, and filters are kept as options under TABLE_FILTERS.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    public class SAFSQLUser: ISAFUser
    {
        /// <summary>
        /// Cached by UserID(name): it is 0 until a lookup runs, and also 0 when no user row
        /// matches.
        /// </summary>
        private int _userID = 0;
        private ISAFConnect _safConnect;
        private SAFSQLConnect _sqlConnect;

        #region Implementation of ISAFUser

        public bool Add(string pName, string pInfo, object pTableAccess, bool pAdmin = false, bool pGroup = false)
        {
            throw new NotImplementedException();
        }

        public bool Delete(string pName)
        {
            throw new NotImplementedException();
        }

        public bool ConnectUser(string name)
        {
            // Name is trimmed here, and UserID trims its own uppercased copy, so both work from
            // the same text.
            Name = name.Trim();
            UserID(name);
            return true;
        }

        public object Execute(string pName, ISAFParams pParams)
        {
            throw new NotImplementedException();
        }

        public string Name { get; private set; }

        public ISAFObject get_User(string pName = "")
        {
            throw new NotImplementedException();
        }

        public int UserID(string name = "")
        {
            // An empty name returns the cached ID without a query, while a whitespace-only name
            // still queries with an empty match string.
            if (name.Length==0)
            {
                return _userID;
            }

            // Matching is case-insensitive because both sides are uppercased; when no row matches,
            // the null scalar falls back to 0, which is then cached.
            return _userID = Convert.ToInt32(_sqlConnect.ExecuteScalar("SELECT ID FROM SAFUser WHERE UPPER(Name) = '"+Quote(name.ToUpper().Trim())+"'") ?? 0);
        }

        public int get_UserID(string name = "")
        {
            return UserID(name);
        }

        public AccessTypeEnum get_TableAccess(string userName, string tableName)
        {
            // Starts from ATUPDATE_CREATE and only ever removes bits, so Grant rows and unlisted
            // actions leave it unchanged; for example, a single Deny row for Insert clears
            // ATAPPEND and keeps the rest.
            AccessTypeEnum access = AccessTypeEnum.ATUPDATE_CREATE;

            try
            {
                // The 'o' argument limits sp_helprotect to object permissions, a blank userName
                // falls back to the connected Name, and CloseConnection closes the connection
                // together with the reader.
                using (SqlDataReader reader =
                    _sqlConnect.ExecuteReader("{call sp_helprotect('" + Quote(tableName) + "','" +
                                              Quote(String.IsNullOrWhiteSpace(userName) ? Name : userName) +
                                              "',NULL,'o')}",
                        CommandBehavior.SingleResult | CommandBehavior.CloseConnection))
                if (reader.HasRows)
                {
                    while (reader.Read())
                    {
                        if (((string) reader["ProtectType"]).Equals("Deny", StringComparison.OrdinalIgnoreCase))
                        {
                            switch (((string)reader["Action"]).ToUpperInvariant())
                            {
                                case "SELECT":
                                    access &= ~AccessTypeEnum.ATREAD;
                                    break;
                                case "UPDATE":
                                    access &= ~AccessTypeEnum.ATUPDATE;
                                    break;
                                case "INSERT":
                                    access &= ~AccessTypeEnum.ATAPPEND;
                                    break;
                                case "DELETE":
                                    access &= ~AccessTypeEnum.ATDELETE;
                                    break;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            // If the call or a read throws, the access value built up to that point is returned.
            return access;
        }

        public void set_TableAccess(string pUserName, string pTableName, AccessTypeEnum access)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// A userID of 0 stands for the connected user's cached ID; reads go through the SQL
        /// connection and writes through the generic interface.
        /// </summary>
        public string get_TableFilter(int userID, string tableType)
            => _sqlConnect.StringOption(userID == 0 ? _userID : userID, "TABLE_FILTERS", tableType, "", false, false);

        public void set_TableFilter(int userID, string tableType, string value)
            => _safConnect.SetOption(userID==0 ? _userID:userID, "TABLE_FILTERS", tableType, value, false);

        public object get_Groups(string pUserName)
        {
            throw new NotImplementedException();
        }

        public void set_Groups(string pUserName, object groups)
        {
            throw new NotImplementedException();
        }

        public ISAFConnect SAFConnect
        {
            set
            {
                _safConnect = value;
                // The cast throws unless the connection is a SAFSQLConnect, and both fields then
                // refer to the same object.
                _sqlConnect = (SAFSQLConnect) _safConnect;
            }
        }

        public void set_Info(string userName, string info)
        {
            throw new NotImplementedException();
        }
        #endregion

        /// <summary>
        /// Doubles single quotes so the text can sit inside SQL string literals; null becomes an
        /// empty string.
        /// </summary>
        private static string Quote(string value)
        {
            return (value ?? "").Replace("'", "''");
        }
    }
}
