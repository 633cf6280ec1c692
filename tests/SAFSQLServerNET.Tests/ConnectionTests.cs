/*
 * Exercises SAFSQLConnect against the class's shared test database: SAFInit opens as a SAFUser
 * login and writes an Open log row, SAFClose writes a Close row and frees locks, and failures
 * surface as COMException whose message follows the host's language. Rows one test adds stay for
 * the others unless that test deletes them, as the lock test does in its finally block.
 */
using System;
using System.Data.SqlClient;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using SAFTypeLib;
using Xunit;

namespace SAFSQLServerNET.Tests
{
    public class ConnectionTests : IClassFixture<TestDatabase>
    {
        private readonly TestDatabase _db;

        public ConnectionTests(TestDatabase db)
        {
            _db = db;
        }

        private static COMException OpenError(Func<SAFSQLConnect> open)
        {
            return Assert.Throws<COMException>(() => open());
        }

        [Fact]
        public void SAFInitOpensAndLogsAndSAFCloseLogsAndFreesOnlyTheUsersLocks()
        {
            // The stored LastUpdate option is what the Open and Close log rows carry as DocDate,
            // which the later counts filter on.
            _db.Execute("INSERT INTO SAFOption (IDSAFUser, Category, Name, OptValue) VALUES (NULL, 'Database', 'LastUpdate', '43831')");
            _db.Execute("INSERT INTO SAFLocks (IDSAFUser, SAFType) VALUES (@p0, 'DCustomer')", _db.UserID);
            // A lock held by a different user ID must survive SAFClose, which frees only the
            // connecting user's locks.
            _db.Execute("INSERT INTO SAFLocks (IDSAFUser, SAFType) VALUES (@p0, 'DCustomer')", _db.UserID + 100);
            // Counted before opening, since other tests in the class may already have written log
            // rows with this date.
            var logRows = _db.Count("SAFLog", "DocDate = @p0", new DateTime(2020, 1, 1));
            var connect = new SAFSQLConnect { Parent = TestDatabase.Host() };

            Assert.True(connect.SAFInit(_db.DataSource, TestDatabase.Login, TestDatabase.Password));
            Assert.Equal(_db.UserID, connect.UserID);
            Assert.Equal(logRows + 1, _db.Count("SAFLog", "Action = @p0 AND UserID = @p1 AND DocDate = @p2", (int)LogActionEnum.Open, _db.UserID, new DateTime(2020, 1, 1)));

            Assert.True(connect.SAFClose());
            Assert.Equal(1, _db.Count("SAFLog", "Action = @p0 AND DocDate = @p1", (int)LogActionEnum.Close, new DateTime(2020, 1, 1)));
            Assert.Equal(0, _db.Count("SAFLocks", "IDSAFUser = @p0", _db.UserID));
            Assert.Equal(1, _db.Count("SAFLocks", "IDSAFUser = @p0", _db.UserID + 100));
        }

        [Fact]
        public void UserThatSAFUserLacksOrAWrongPasswordIsAnInvalidUser()
        {
            var error = OpenError(() => _db.Open(login: "stranger", password: "Secret2"));
            Assert.Equal("stranger: could not be found in the SAFUser table", error.Message);
            Assert.Equal(-2147220889, error.ErrorCode);
            // A known login with a wrong password gets the same not-found message as an unknown
            // login.
            Assert.Equal("saf: could not be found in the SAFUser table", OpenError(() => _db.Open(password: "wrong")).Message);
        }

        [Fact]
        public void ErrorsComeInTheHostsLanguage()
        {
            // A host created with Estonian makes SAFInit report the same failure in Estonian.
            var error = OpenError(() => _db.Open(TestDatabase.Host(SAFLanguageEnum.LANG_ESTONIAN), "stranger", "Secret2"));
            Assert.Equal("stranger: ei leitud SAFUser tabelist", error.Message);
        }

        [Fact]
        public void DatabaseLockedByAnotherUserIsNotOpened()
        {
            // A Database lock row owned by another user ID blocks the open; the finally deletes it
            // so later tests in the shared database can still open.
            _db.Execute("INSERT INTO SAFLocks (IDSAFUser, SAFType) VALUES (@p0, 'Database')", _db.UserID + 200);
            try
            {
                Assert.Equal("File is locked.", OpenError(() => _db.Open()).Message);
            }
            finally
            {
                _db.Execute("DELETE FROM SAFLocks WHERE IDSAFUser = @p0", _db.UserID + 200);
            }
        }

        [Fact]
        public void StructureOlderThanTheHostsIsNotOpened()
        {
            // A host with this structure date is refused until the LastStrucChange option is
            // stored, after which the same host opens.
            var host = TestDatabase.Host(structureDate: new DateTime(2020, 1, 1));
            Assert.Equal("This application is not from the level it was opened. Please open it again", OpenError(() => _db.Open(host)).Message);
            _db.Execute("INSERT INTO SAFOption (IDSAFUser, Category, Name, OptValue) VALUES (NULL, 'Database', 'LastStrucChange', '43831')");
            Assert.Equal(_db.UserID, _db.Open(host).UserID);
        }

        [Fact]
        public void CompatibilityLevelBelow90IsRaisedTo90()
        {
            // Level 80 is set first so that Open has to raise it; the query then reads 90.
            _db.Execute("EXEC sp_dbcmptlevel @p0, 80", _db.Name);
            _db.Open();
            Assert.Equal(90, _db.Scalar("SELECT compatibility_level FROM sys.databases WHERE name = @p0", _db.Name));
        }

        [Fact]
        public void ExclusiveOpenNeedsTheDatabaseAlone()
        {
            using (var other = _db.Connect("Other program"))
            {
                // A second connection under another application name runs a six-second WAITFOR so
                // a different session is busy; the 500 ms sleep lets that batch start before the
                // exclusive open is tried.
                var busy = Task.Run(() => new SqlCommand("WAITFOR DELAY '00:00:06'", other).ExecuteNonQuery());
                Thread.Sleep(500);
                Assert.Equal("Exclusively opened database.", OpenError(() => _db.Open(exclusive: true)).Message);
                // Waiting for the batch and disposing the other connection leaves the database to
                // this test, so the next exclusive open succeeds.
                busy.Wait();
            }
            Assert.Equal(_db.UserID, _db.Open(exclusive: true).UserID);
        }

        [Fact]
        public void ConnectionStringsAndLanguageAreAttributes()
        {
            var connect = _db.Open();
            // The string is built from the server, the database name and the login credentials;
            // the doubled braces are C# escapes for literal braces.
            Assert.Equal($"DRIVER={{SQL Server}};SERVER={TestDatabase.Server};DATABASE={_db.Name};UID=saf;PWD=Secret1",
                connect.get_Attributes(ISAFConnectAttributeEnum.OleConnectionString));
            Assert.Equal(_db.DataSource, connect.get_Attributes(ISAFConnectAttributeEnum.NativeConnectionString));

            // The language set here also changes the message thrown by a separately created
            // SAFSQLFields, so the setting reaches beyond this connection and is set back to
            // English at the end.
            connect.set_Attributes(ISAFConnectAttributeEnum.DefaultLanguage, SAFLanguageEnum.LANG_ESTONIAN);
            Assert.Equal(SAFLanguageEnum.LANG_ESTONIAN, connect.get_Attributes(ISAFConnectAttributeEnum.DefaultLanguage));
            Assert.Equal("Code: Tundmatu väli.", Assert.Throws<COMException>(() => new SAFSQLFields()["Code"]).Message);
            connect.set_Attributes(ISAFConnectAttributeEnum.DefaultLanguage, SAFLanguageEnum.LANG_ENGLISH);
        }

        [Fact]
        public void ObjectImplementationStandsOnNoRecord()
        {
            // Without SAFInit the object implementation stands on no record: EOF and BOF are both
            // true, and reading a field throws Unknown field.
            var record = new SAFSQLConnect { Parent = TestDatabase.Host() }.GetISAFObjectImpl();
            Assert.True(record.EOF && record.BOF);
            Assert.Equal("ID: Unknown field.", Assert.Throws<COMException>(() => record.get_Field("ID")).Message);
        }
    }
}
