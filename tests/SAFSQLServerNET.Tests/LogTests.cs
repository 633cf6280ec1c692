/*
 * Checks how SAFSQLConnect writes SAFLog rows: WriteLog outside a block writes one row at once,
 * while BeginLog starts a block whose WriteLog calls are collected and then written as a single
 * row by CommitLog or dropped by RollbackLog. The host's table infos mark DInvoice as a document
 * and DArticle as a register, and the two commit tests show how each kind fills the row.
 */
using System;
using System.Collections.Generic;
using Mellaria.SAF.Common;
using Mellaria.SAF.Server;
using Mellaria.SAF.ServFunctions;
using SAFTypeLib;
using Xunit;

namespace SAFSQLServerNET.Tests
{
    public class LogTests : IClassFixture<TestDatabase>
    {
        private readonly TestDatabase _db;
        private readonly SAFSQLConnect _connect;

        public LogTests(TestDatabase db)
        {
            _db = db;
            var tableInfos = new SAFParams();
            // The key path is a string array, so each flag is stored under the table name and then
            // the flag name.
            SAFServFunctions.set_ParamsValue(tableInfos, new[] { "DInvoice", "isDocument" }, true);
            SAFServFunctions.set_ParamsValue(tableInfos, new[] { "DArticle", "isRegister" }, true);
            _connect = db.Open(TestDatabase.Host(tableInfos: tableInfos));
        }

        private static SAFParams Params(string key, object value)
        {
            var parameters = new SAFParams();
            parameters.set_Value(key, value);
            return parameters;
        }

        /// <summary>
        /// Assert.Single fails unless exactly one log row has the type, so a block must not also
        /// write a row for each WriteLog call.
        /// </summary>
        private object[] Row(string safType)
        {
            var rows = _db.Rows("SELECT Action, RecID, Description, Name, DocDate FROM SAFLog WHERE SAFType = @p0", safType);
            return Assert.Single(rows);
        }

        [Fact]
        public void WriteLogOutsideABlockWritesOneRow()
        {
            // The trailing space of the description is trimmed, and the date passed as a whole OLE
            // date number is stored as DocDate.
            _connect.WriteLog(LogActionEnum.Delete, "DCustomer", 5, "removed ", "C-5", (int)new DateTime(2021, 3, 4).ToOADate());
            Assert.Equal(new object[] { (int)LogActionEnum.Delete, 5, "removed", "C-5", new DateTime(2021, 3, 4) }, Row("DCustomer"));
        }

        [Fact]
        public void CommitLogWritesOneRowForTheBlock()
        {
            _connect.Execute("BeginLog", Params("SAFType", "DInvoice"));
            _connect.WriteLog(LogActionEnum.Add, "DInvoice", 0, "added");
            _connect.WriteLog(LogActionEnum.Edit, "DInvoice", 7, "edited");
            _connect.WriteLog(LogActionEnum.Edit, "dinvoice", 7, " again");
            _connect.WriteLog(LogActionEnum.Add, "DInvoiceRow", 3, "row");
            var commit = Params("DocData", new SAFDocument(new Dictionary<string, object> { ["ID"] = 9, ["DocDate"] = new DateTime(2021, 3, 4), ["SourceDocNo"] = "INV-1" }));
            commit.set_Value("Description", "note");
            _connect.Execute("CommitLog", commit);

            // RecID 7 comes from the invoice's own entries, not from the document's ID 9 or the
            // row's 3; texts are joined with CRLF, the repeated Edit of record 7 given with a
            // lower-case type is appended to its line, the DInvoiceRow text joins the block, the
            // Description parameter comes last, and the name and date come from SourceDocNo and
            // DocDate.
            Assert.Equal(new object[] { (int)LogActionEnum.Add, 7, "added\r\nedited again\r\nrow\r\nnote", "INV-1", new DateTime(2021, 3, 4) }, Row("DINVOICE"));
            Assert.Equal(0, _db.Count("SAFLog", "SAFType = 'DInvoiceRow'"));
        }

        [Fact]
        public void CommitLogOfARegisterTakesTheIDAndCodeFromTheDocument()
        {
            _connect.Execute("BeginLog", Params("SAFType", "DArticle"));
            _connect.WriteLog(LogActionEnum.Edit, "DArticle", 0, "price");
            // For the register, RecID and name come from the document's ID and Code although
            // WriteLog passed 0, and a document without DocDate leaves the date the assertion
            // expects.
            _connect.Execute("CommitLog", Params("DocData", new SAFDocument(new Dictionary<string, object> { ["ID"] = 4, ["Code"] = "A-1" })));

            Assert.Equal(new object[] { (int)LogActionEnum.Edit, 4, "price", "A-1", new DateTime(1899, 12, 30) }, Row("DARTICLE"));
        }

        [Fact]
        public void CommitLogWithNothingCollectedLogsAnUpdate()
        {
            _connect.Execute("BeginLog", Params("SAFType", "DPrice"));
            _connect.Execute("CommitLog", null);
            // A block with no entries still writes one row whose description is the upper-cased
            // type followed by "updated".
            Assert.Equal("DPRICE updated", Row("DPRICE")[2]);
            // After the block is committed, a second CommitLog has no open block and returns
            // false.
            Assert.Equal(false, _connect.Execute("CommitLog", null));
        }

        [Fact]
        public void RollbackLogWritesNothing()
        {
            _connect.Execute("BeginLog", Params("SAFType", "DTemp"));
            _connect.WriteLog(LogActionEnum.Add, "DTemp", 1, "temporary");
            // Rolling back ends the block, so the CommitLog after it writes no row.
            _connect.Execute("RollbackLog", null);
            _connect.Execute("CommitLog", null);
            Assert.Equal(0, _db.Count("SAFLog", "SAFType LIKE 'DTemp'"));
        }
    }
}
