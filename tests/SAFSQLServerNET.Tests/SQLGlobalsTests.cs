/*
 * Checks that SQLGlobals.ErrMessage picks the English or Estonian text for a message key by the
 * static DefaultLang.
 */
using SAFTypeLib;
using Xunit;

namespace SAFSQLServerNET.Tests
{
    public class SQLGlobalsTests
    {
        [Fact]
        public void ErrMessageIsEnglishOrEstonianByDefaultLang()
        {
            try
            {
                SQLGlobals.DefaultLang = SAFLanguageEnum.LANG_ENGLISH;
                Assert.Equal("Unknown field.", SQLGlobals.ErrMessage("FieldNotFound"));
                SQLGlobals.DefaultLang = SAFLanguageEnum.LANG_ESTONIAN;
                Assert.Equal("Tundmatu väli.", SQLGlobals.ErrMessage("FieldNotFound"));
            }
            finally
            {
                // DefaultLang is static, so it is restored to English for the other tests that
                // expect English messages.
                SQLGlobals.DefaultLang = SAFLanguageEnum.LANG_ENGLISH;
            }
        }
    }
}
