/*
 * Runs SQL text and named commands through an opened connection and checks the effect in the
 * database. BalanceMode follows the balance objects present: none gives Default, a
 * DCurBalanceStore table gives Trigger, and the two views plus the trigger give IndexedView.
 */
using SAFTypeLib;
using Xunit;

namespace SAFSQLServerNET.Tests
{
    public class ExecuteTests : IClassFixture<TestDatabase>
    {
        private readonly TestDatabase _db;

        public ExecuteTests(TestDatabase db)
        {
            _db = db;
        }

        [Fact]
        public void ExecuteSQLRunsAStatement()
        {
            Assert.True(_db.Open().ExecuteSQL("INSERT INTO SAFUser (Name) VALUES (N'added')", default(SQLExecuteEnum)));
            Assert.Equal(1, _db.Count("SAFUser", "Name = 'added'"));
        }

        [Fact]
        public void BalanceModeFollowsTheBalanceStoreAndDropBalanceObjectsKeepsIt()
        {
            var connect = _db.Open();
            Assert.Equal("Default", connect.Execute("BalanceMode", null));
            connect.ExecuteSQL("CREATE TABLE DCurBalanceStore (ID int)", 0);
            Assert.Equal("Trigger", connect.Execute("BalanceMode", null));
            connect.ExecuteSQL("DROP TABLE DCurBalanceStore", 0);
            connect.ExecuteSQL("CREATE VIEW DCurBalanceStore AS SELECT ID FROM SAFUser", 0);
            connect.ExecuteSQL("CREATE VIEW VCurBalanceStoreIn AS SELECT ID FROM SAFUser", 0);
            connect.ExecuteSQL("CREATE TRIGGER SAF_DCurBalance ON SAFLocks AFTER INSERT AS DELETE FROM SAFLocks WHERE ID < 0", 0);
            Assert.Equal("IndexedView", connect.Execute("BalanceMode", null));

            // DropBalanceObjects removes both views and the trigger, yet the mode reported
            // afterwards stays IndexedView.
            connect.Execute("DropBalanceObjects", null);

            Assert.Equal(0, _db.Count("INFORMATION_SCHEMA.VIEWS", "TABLE_NAME IN ('DCurBalanceStore', 'VCurBalanceStoreIn')"));
            Assert.Equal(System.DBNull.Value, _db.Scalar("SELECT OBJECT_ID('dbo.SAF_DCurBalance')"));
            Assert.Equal("IndexedView", connect.Execute("BalanceMode", null));
        }

        [Fact]
        public void BalanceUpdatesFailWithoutSetBalanceMode()
        {
            var connect = _db.Open();
            // With no SetBalanceMode call, both balance update commands return false rather than
            // throwing.
            Assert.Equal(false, connect.Execute("Update_DCurBalance", null));
            Assert.Equal(false, connect.Execute("Update_DCurPosBalance", null));
        }
    }
}
