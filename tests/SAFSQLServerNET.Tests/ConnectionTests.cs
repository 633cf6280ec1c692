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

        [Fact]
        public void SAFInitOpensAndLogsAndSAFCloseLogsAndFreesOnlyTheUsersLocks()
        {
            _db.Execute("INSERT INTO SAFLocks (IDSAFUser, SAFType) VALUES (@p0, 'DCustomer')", _db.UserID);
            _db.Execute("INSERT INTO SAFLocks (IDSAFUser, SAFType) VALUES (@p0, 'DCustomer')", _db.UserID + 100);
            var connect = new SAFSQLConnect { Parent = TestDatabase.Host() };

            Assert.True(connect.SAFInit(_db.DataSource, TestDatabase.Login, TestDatabase.Password));
            Assert.Equal(_db.UserID, connect.UserID);
            Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM SAFLog WHERE Action = @p0 AND UserID = @p1", (int)LogActionEnum.Open, _db.UserID));

            Assert.True(connect.SAFClose());
            Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM SAFLog WHERE Action = @p0 AND UserID = @p1", (int)LogActionEnum.Close, _db.UserID));
            Assert.Equal(0, _db.Scalar("SELECT COUNT(*) FROM SAFLocks WHERE IDSAFUser = @p0", _db.UserID));
            Assert.Equal(1, _db.Scalar("SELECT COUNT(*) FROM SAFLocks WHERE IDSAFUser = @p0", _db.UserID + 100));
        }
    }
}
