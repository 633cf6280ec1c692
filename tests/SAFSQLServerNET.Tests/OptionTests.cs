/*
 * Checks SetOption and GetOption on SAFOption, where a row with a null IDSAFUser holds the global
 * value and a row with a user ID holds that user's own value. Reading for a user falls back to the
 * global row unless the last argument asks for the user's row only; values are cached per
 * connection until ResetOptions, and the typed readers parse the stored text.
 */
using Xunit;

namespace SAFSQLServerNET.Tests
{
    public class OptionTests : IClassFixture<TestDatabase>
    {
        private readonly TestDatabase _db;

        public OptionTests(TestDatabase db)
        {
            _db = db;
        }

        [Fact]
        public void GlobalAndUserValuesAreSavedAndRead()
        {
            var connect = _db.Open();
            connect.SetOption(0, "Grid", "Rows", "20");
            // The final true makes this the user's own row; without it the value goes to the
            // global row, as the end of this test shows.
            connect.SetOption(_db.UserID, "Grid", "Color", "red", true);

            Assert.Equal("20", connect.GetOption(0, "Grid", "Rows", "none"));
            Assert.Equal("red", connect.GetOption(_db.UserID, "Grid", "Color", "none"));
            Assert.Equal("20", connect.GetOption(_db.UserID, "Grid", "Rows", "none"));
            // Asking for the user's own row only skips the global fallback and yields the default.
            Assert.Equal("none", connect.GetOption(_db.UserID, "Grid", "Rows", "none", true));
            Assert.Equal(1, _db.Count("SAFOption", "IDSAFUser IS NULL AND Name = 'Rows' AND OptValue = '20'"));
            Assert.Equal(1, _db.Count("SAFOption", "IDSAFUser = @p0 AND Name = 'Color' AND OptValue = 'red'", _db.UserID));

            // With no own row, the user's value goes to the global row.
            connect.SetOption(_db.UserID, "Grid", "Rows", "25");
            Assert.Equal(1, _db.Count("SAFOption", "IDSAFUser IS NULL AND Name = 'Rows' AND OptValue = '25'"));
        }

        [Fact]
        public void AnotherUsersValueGoesStraightToTheTable()
        {
            var other = _db.AddUser("other");
            var connect = _db.Open();
            // For a user other than the connected one, the value is written under that user's ID
            // even without the final flag.
            connect.SetOption(other, "Grid", "Wide", true);
            Assert.Equal("True", connect.GetOption(other, "Grid", "Wide", "none"));
            connect.SetOption(other, "Grid", "Wide", "no");
            Assert.Equal("no", _db.Scalar("SELECT OptValue FROM SAFOption WHERE IDSAFUser = @p0 AND Name = 'Wide'", other));
        }

        [Fact]
        public void TrueAndFalseAreStoredAsBitsAndReadTyped()
        {
            var connect = _db.Open();
            connect.SetOption(0, "Flags", "On", true);
            connect.SetOption(0, "Flags", "Off", "False");

            // Booleans are stored as "1" and "0", whether given as a bool or as the text False.
            Assert.Equal("1", _db.Scalar("SELECT OptValue FROM SAFOption WHERE Name = 'On'"));
            Assert.Equal("0", _db.Scalar("SELECT OptValue FROM SAFOption WHERE Name = 'Off'"));
            Assert.True(connect.BoolOption(0, "Flags", "On", 0));
            Assert.False(connect.BoolOption(0, "Flags", "Off", 1));
            Assert.Equal(1, connect.IntOption(0, "Flags", "On", 0));
            Assert.Equal("default", connect.StringOption(0, "Flags", "Missing", "default"));
        }

        [Fact]
        public void CachedValueStandsUntilResetOptions()
        {
            var connect = _db.Open();
            connect.SetOption(0, "Cache", "Value", "first");
            // The second connection writes to the table, but the first still answers from its
            // cache until ResetOptions clears it.
            _db.Open().SetOption(0, "Cache", "Value", "second");

            Assert.Equal("first", connect.GetOption(0, "Cache", "Value", "none"));
            Assert.Equal(true, connect.Execute("ResetOptions", null));
            Assert.Equal("second", connect.GetOption(0, "Cache", "Value", "none"));
        }

        [Fact]
        public void UserOptionsHaveTheirOwnTable()
        {
            var connect = _db.Open();
            // SetUserOption writes to SAFUserOption only; SAFOption gets no row.
            connect.SetUserOption(_db.UserID, "Window", "Width", "640", true);
            Assert.Equal("640", connect.GetUserOption(_db.UserID, "Window", "Width", "none"));
            Assert.Equal(1, _db.Count("SAFUserOption", "IDSAFUser = @p0 AND Name = 'Width'", _db.UserID));
            Assert.Equal(0, _db.Count("SAFOption", "Name = 'Width'"));
        }
    }
}
