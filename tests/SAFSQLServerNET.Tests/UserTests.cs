/*
 * Tests the SAFUser object from a connection opened on a shared TestDatabase: user ID lookup
 * ignoring case and trailing space, access bits after DENY and GRANT, and table filters kept as
 * SAFOption rows.
 */
using SAFTypeLib;
using Xunit;

namespace SAFSQLServerNET.Tests
{
    /// <summary>
    /// xUnit shares one TestDatabase across these tests, so permissions changed by one test stay
    /// for the others.
    /// </summary>
    public class UserTests : IClassFixture<TestDatabase>
    {
        private readonly TestDatabase _db;

        public UserTests(TestDatabase db)
        {
            _db = db;
        }

        [Fact]
        public void UserIDIsFoundWhateverTheCase()
        {
            var user = _db.Open().SAFUser;
            Assert.Equal(_db.UserID, user.get_UserID("SAF"));
            // Differs from the stored name in case and by a trailing space.
            Assert.Equal(_db.UserID, user.get_UserID("Saf "));
        }

        [Fact]
        public void TableAccessClearsTheBitOfEachDeniedActionAndFreesItsConnection()
        {
            _db.Execute("DENY INSERT, DELETE ON SAFLocks TO saf");
            _db.Execute("GRANT SELECT ON SAFLocks TO saf");
            var connect = _db.Open();
            // One pooled connection, which a reader left open would keep.
            connect.ConnStringBuilder.MaxPoolSize = 1;
            // A connection still held by an earlier call makes the next open fail within two
            // seconds.
            connect.ConnStringBuilder.ConnectTimeout = 2;
            var user = connect.SAFUser;
            // Only INSERT and DELETE are denied, so read and update bits remain.
            Assert.Equal(AccessTypeEnum.ATREAD | AccessTypeEnum.ATUPDATE, user.get_TableAccess("", "SAFLocks"));
            Assert.Equal(AccessTypeEnum.ATREAD | AccessTypeEnum.ATUPDATE, user.get_TableAccess("saf", "SAFLocks"));
            Assert.Equal(AccessTypeEnum.ATUPDATE_CREATE, user.get_TableAccess("saf", "SAFOption"));
        }

        [Fact]
        public void TableFilterIsSavedAndRead()
        {
            var user = _db.Open().SAFUser;
            user.set_TableFilter(0, "DCustomer", "Code = 'A'");
            Assert.Equal("Code = 'A'", user.get_TableFilter(0, "DCustomer"));
            // One TABLE_FILTERS row for this user shows where the filter is stored.
            Assert.Equal(1, _db.Count("SAFOption", "Category = 'TABLE_FILTERS' AND IDSAFUser = @p0", _db.UserID));
        }
    }
}
