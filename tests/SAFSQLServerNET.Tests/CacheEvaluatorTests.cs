/*
 * Checks that CacheEvaluator turns an infix filter into SQL Server condition text, and that a
 * malformed filter throws with the same message the evaluator keeps in ErrMsg. Every test goes
 * through Sql or Error, so each case builds a fresh evaluator and only the text in and the text
 * out matter.
 */
using System;
using Xunit;

namespace SAFSQLServerNET.Tests
{
    public class CacheEvaluatorTests
    {
        // As a caller in the library would: an infix parse, then the SQL Server text.
        private static string Sql(string filter)
        {
            var evaluator = new CacheEvaluator();
            evaluator.ParseExpression(ref filter, false);
            return evaluator.MakeExpression();
        }

        private static string Error(string filter)
        {
            var evaluator = new CacheEvaluator();
            // The thrown message must equal ErrMsg, so code that catches the exception and code
            // that reads the property see the same text.
            var error = Assert.Throws<Exception>(() => evaluator.ParseExpression(ref filter, false));
            Assert.Equal(evaluator.ErrMsg, error.Message);
            return error.Message;
        }

        [Fact]
        public void FilterIsWrittenAsSqlServerText()
        {
            // Traced: '*' and '?' become '%' and '_', the decimal comma in 1,5 becomes 1.5, string
            // and #date# literals become N'...' literals with the date in sortable form at
            // midnight, spaces around operators are dropped, and NOT, IS NULL and function calls
            // gain a leading space.
            Assert.Equal("Name LIKE N'Ab%c_' AND (Price>=1.5 OR  NOT Qty=0) AND Day1<N'2020-01-31T00:00:00' AND Code IN (N'A',N'B') AND Note IS  NULL AND  Year(Day1)=2020",
                Sql("Name LIKE 'Ab*c?' AND (Price >= 1,5 OR NOT Qty = 0) AND Day1 < #2020-01-31# AND Code IN ('A', 'B') AND Note IS NULL AND Year(Day1) = 2020"));
        }

        [Fact]
        public void NamesAtTheEndOfTheTextAreRead()
        {
            // Each right-hand name is the last token of its text, so it must still be emitted;
            // short or word-like names such as n or Date stay plain column names.
            Assert.Equal("Price=Cost", Sql("Price = Cost"));
            Assert.Equal("A=Tax", Sql("A = Tax"));
            Assert.Equal("a IN (1,2) AND b=1", Sql("a IN (1,2) AND b = 1"));
            Assert.Equal("x=n", Sql("x = n"));
            Assert.Equal("x=Date", Sql("x = Date"));
        }

        [Fact]
        public void IsNullFunctionIsRead()
        {
            Assert.Equal(" ISNULL(Qty,0)>1", Sql("ISNULL(Qty, 0) > 1"));
        }

        [Fact]
        public void CommaIsFollowedByAnotherItem()
        {
            Assert.Equal("Code IN (N'A',N'B')", Sql("Code IN ('A', 'B')"));
            Assert.Equal("Qty IN (1,5)", Sql("Qty IN (1,5)"));
        }

        [Fact]
        public void RoundCoalesceAndDateAddCloseTheirBracket()
        {
            Assert.Equal(" ROUND(Price,2)=3", Sql("ROUND(Price, 2) = 3"));
            Assert.Equal(" COALESCE(a,b)=N'x'", Sql("COALESCE(a, b) = 'x'"));
            Assert.Equal(" DateAdd(day,1,Day1)>Day2", Sql("DATEADD(day, 1, Day1) > Day2"));
        }

        [Fact]
        public void ExponentBecomesPower()
        {
            // ^ binds tighter than *, so 2 ^ 3 * a becomes POWER(2,3)*a rather than 2 raised to
            // 3*a.
            Assert.Equal("POWER(2,3)*a>1", Sql("2 ^ 3 * a > 1"));
            // Chained ^ groups from the left: the inner POWER takes (a+1) and ABS(b), and its
            // result is raised to -2; the brackets around a+1 are kept.
            Assert.Equal("POWER(POWER((a+1), ABS(b)),-2)=c", Sql("(a + 1) ^ ABS(b) ^ -2 = c"));
        }

        [Fact]
        public void DoubledQuoteIsOneQuoteInTheLiteral()
        {
            Assert.Equal("Code=N'A''B'", Sql("Code = 'A''B'"));
        }

        [Fact]
        public void NowIsTodaysDate()
        {
            Assert.Equal("Day1=N'" + DateTime.Today.ToString("s") + "'", Sql("Day1 = NOW()"));
        }

        [Fact]
        public void DatePlusOrMinusANumberBecomesDateAdd()
        {
            // A date literal plus n becomes DateAdd(day,n,date) and minus n becomes
            // DateAdd(day,-n,date), on either side of the comparison.
            Assert.Equal(" DateAdd(day,3,N'2020-01-31T00:00:00')<Day1", Sql("#2020-01-31# + 3 < Day1"));
            Assert.Equal("Day1> DateAdd(day,-2,N'2020-01-31T00:00:00')", Sql("Day1 > #2020-01-31# - 2"));
        }

        [Fact]
        public void ParserRejectsWhatIsNotAnExpression()
        {
            Assert.Equal("Operand expected", Error("a ="));
            Assert.Equal("Operator expected", Error("a b"));
            Assert.Equal("Closing parenthesis expected", Error("(a = 1"));
            Assert.Equal("Closing parenthesis without matching open parenthesis", Error("a = 1)"));
            Assert.Equal("Invalid string constant", Error("a = 'x"));
            Assert.Equal("Invalid date constant", Error("a = #2020-01-31"));
        }
    }
}
