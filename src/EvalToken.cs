/*
 * Renders one token of a parsed expression as a fragment of SQL Server text, so that a caller can
 * join the fragments of a token sequence into a query clause. Each token holds a kind plus raw
 * text, a decimal and a date, and ObjStr picks the rendering from the kind alone. Names pass
 * through as written, string and date literals are quoted, and operators and keywords map to fixed
 * SQL words. Function tokens emit only the function name and its opening parenthesis, because the
 * closing parenthesis arrives as a separate token. Any kind without a case raises an
 * SAFSQLException.
 */
using Mellaria.SAF.Common;
using Mellaria.SAF.Server;
using System;
using System.Globalization;
using Mellaria.SAF.ServFunctions;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    /// <summary>
    /// One expression token: a kind plus the value fields that ObjStr reads for that kind.
    /// </summary>
    class EvalToken
    {
        /// <summary>
        /// Chooses which switch case in ObjStr renders this token, and therefore which of the value
        /// fields below matters.
        /// </summary>
        public EvalObjEnum ObjType;
        /// <summary>
        /// Raw text, used for names, string literals and date text that still has to be parsed.
        /// </summary>
        public string ObjVal;
        /// <summary>
        /// Read only for number tokens.
        /// </summary>
        public decimal DecVal;
        /// <summary>
        /// Read only for date tokens, and only when its year is after 1900.
        /// </summary>
        public DateTime DateVal;

        public EvalToken()
        {
        }

        /// <summary>
        /// DecVal and DateVal keep their defaults here (zero and year 1). A date token built this
        /// way therefore always falls through to parsing ObjVal in ObjStr.
        /// </summary>
        public EvalToken(EvalObjEnum type, string value = "")
        {
            ObjType = type;
            ObjVal = value;
        }

        public override string ToString()
        {
            // Lets a token be concatenated straight into a query string with the same text that
            // ObjStr gives.
            return ObjStr;
        }

        /// <summary>
        /// Doubles every single quote so that the text stays one SQL literal, for example O'Neil
        /// becomes O''Neil. A null input is returned as null.
        /// </summary>
        private static string EscapeLiteral(string value)
        {
            return value == null ? value : value.Replace("'", "''");
        }

        public string ObjStr
        {
            get
            {
                switch (ObjType)
                {
                    case EvalObjEnum.EVALOBJ_NAME:
                        return ObjVal;
                    case EvalObjEnum.EVALOBJ_NUMBER:
                        // The decimal is formatted by SQLDouble. ObjVal is ignored for numbers.
                        return SAFServFunctions.SQLDouble(DecVal);
                    case EvalObjEnum.EVALOBJ_STRING:
                        string s = ObjVal;
                        // Only strings of three or more characters are checked for prefixes, which
                        // keeps the three-character Substring in range. Shorter strings, even "<<"
                        // alone, always get the N prefix.
                        if (s.Length > 2)
                        {
                            // Text starting with "<<", "###" or "@@@" is quoted as a plain
                            // literal, for example '<<abc'. Any other text becomes a Unicode
                            // literal, as in N'abc'.
                            if (s.Substring(0, 2) == "<<")
                                return "'" + EscapeLiteral(s) + "'";
                            if (s.Substring(0, 3) == "###" || s.Substring(0, 3) == "@@@")
                                return "'" + EscapeLiteral(s) + "'";
                        }
                        return "N'" + EscapeLiteral(s) + "'";
                    case EvalObjEnum.EVALOBJ_DATE:
                        // An unset DateVal has year 1, so this test separates a real date from one
                        // that must come from ObjVal. The "s" format gives text such as
                        // 2020-04-13T00:00:00.
                        if (DateVal.Year > 1900) 
                            return "N'" + DateVal.ToString("s") + "'"; // ISO 8601
                        DateTime parsed;
                        // The formats are tried in order, so ambiguous text reads as month first.
                        // "03/04/2020" becomes March 4, while "13/04/2020" fails the first format
                        // and becomes 13 April through the second.
                        if (DateTime.TryParseExact(ObjVal, "MM/dd/yyyy", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out parsed) ||
                            DateTime.TryParseExact(ObjVal, "dd/MM/yyyy", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out parsed) ||
                            DateTime.TryParseExact(ObjVal, "dd/MM/yy", CultureInfo.InvariantCulture,
                                        DateTimeStyles.None, out parsed))
                            return "N'" + parsed.ToString("s") + "'"; // ISO 8601
                        return "N'" + EscapeLiteral(ObjVal) + "'"; // Dates here aren't cast properly; Might cause failure. 
                    // The logical words are padded with spaces so that they never run into a
                    // neighbouring name or literal.
                    case EvalObjEnum.EVALOBJ_LOG_AND:
                        return " AND ";
                    case EvalObjEnum.EVALOBJ_LOG_OR:
                        return " OR ";
                    case EvalObjEnum.EVALOBJ_LOG_NOT:
                        return " NOT ";
                    case EvalObjEnum.EVALOBJ_LOG_EXCL:
                        return " EXCL ";
                    case EvalObjEnum.EVALOBJ_REL_NEQ:
                        return "<>";
                    case EvalObjEnum.EVALOBJ_REL_EQ:
                        return "=";
                    case EvalObjEnum.EVALOBJ_REL_LT:
                        return "<";
                    case EvalObjEnum.EVALOBJ_REL_LE:
                        return "<=";
                    case EvalObjEnum.EVALOBJ_REL_GT:
                        return ">";
                    case EvalObjEnum.EVALOBJ_REL_GE:
                        return ">=";
                    case EvalObjEnum.EVALOBJ_REL_BEGINS:
                        return " LIKE ";
                    case EvalObjEnum.EVALOBJ_SYM_OPENPAREN:
                        return "(";
                    case EvalObjEnum.EVALOBJ_SYM_CLOSEPAREN:
                        return ")";
                    // The leading space separates NULL from a preceding IS, which comes from the
                    // EVALOBJ_LIKE case.
                    case EvalObjEnum.EVALOBJ_EMPTY_SET:
                        return " NULL";
                    case EvalObjEnum.EVALOBJ_IN:
                        return " IN ";
                    case EvalObjEnum.EVALOBJ_LIKE:
                        return " IS ";
                    // These function cases open a call and leave the argument list, separated by
                    // comma tokens, to the tokens that follow.
                    case EvalObjEnum.EVALOBJ_F_AVG:
                        return " AVG(";
                    case EvalObjEnum.EVALOBJ_F_ABS:
                        return " ABS(";
                    case EvalObjEnum.EVALOBJ_F_MIN:
                        return " MIN(";
                    case EvalObjEnum.EVALOBJ_F_MAX:
                        return " MAX(";
                    case EvalObjEnum.EVALOBJ_F_COUNT:
                        return " COUNT(";
                    case EvalObjEnum.EVALOBJ_F_SUM:
                        return " SUM(";
                    case EvalObjEnum.EVALOBJ_REL_INTERVAL:
                        return " BETWEEN ";
                    // The general and concatenation variants of plus and minus both render as the
                    // same symbol.
                    case EvalObjEnum.EVALOBJ_GENARITH_PLUS:
                        return "+";
                    case EvalObjEnum.EVALOBJ_GENARITH_MINUS:
                        return "-";
                    case EvalObjEnum.EVALOBJ_CONCAT_PLUS:
                        return "+";
                    case EvalObjEnum.EVALOBJ_CONCAT_MINUS:
                        return "-";
                    case EvalObjEnum.EVALOBJ_ARITH_TIMES:
                        return "*";
                    case EvalObjEnum.EVALOBJ_ARITH_DIVIDE:
                        return "/";
                    case EvalObjEnum.EVALOBJ_ARITH_EXPON:
                        return "^";
                    case EvalObjEnum.EVALOBJ_SYM_COMMA:
                        return ",";
                    case EvalObjEnum.EVALOBJ_F_ISNULL:
                        return " ISNULL(";
                    case EvalObjEnum.EVALOBJ_F_ROUND:
                        return " ROUND(";
                    case EvalObjEnum.EVALOBJ_F_COALESCE:
                        return " COALESCE(";
                    // Boolean constants are written as the numbers 0 and 1.
                    case EvalObjEnum.EVALOBJ_SQL_FALSE:
                        return " 0";
                    case EvalObjEnum.EVALOBJ_SQL_TRUE:
                        return " 1";
                    case EvalObjEnum.EVALOBJ_F_MONTH:
                        return " Month(";
                    case EvalObjEnum.EVALOBJ_F_YEAR:
                        return " Year(";
                    case EvalObjEnum.EVALOBJ_F_DATEPART:
                        return " DatePart(";
                    case EvalObjEnum.EVALOBJ_F_DATEADD:
                        return " DateAdd(";
                    case EvalObjEnum.EVALOBJ_F_CSTR:
                        return " CStr(";
                    case EvalObjEnum.EVALOBJ_F_CLNG:
                        return " CLng(";
                    case EvalObjEnum.EVALOBJ_F_CDATE:
                        return " CDate(";
                    case EvalObjEnum.EVALOBJ_F_CCUR:
                        return " CCur(";
                    case EvalObjEnum.EVALOBJ_F_CDBL:
                        return " CDbl(";
                    case EvalObjEnum.EVALOBJ_F_CDEC:
                        return " CDec(";
                    case EvalObjEnum.EVALOBJ_F_INT:
                        return " Int(";
                    case EvalObjEnum.EVALOBJ_F_ASC:
                        return " Asc(";
                    case EvalObjEnum.EVALOBJ_F_ISNUM:
                        return " IsNumeric(";
                    case EvalObjEnum.EVALOBJ_F_LTRIM:
                        return " LTrim(";
                    case EvalObjEnum.EVALOBJ_F_RTRIM:
                        return " RTrim(";
                    case EvalObjEnum.EVALOBJ_F_NOW:
                        return " Now(";
                    case EvalObjEnum.EVALOBJ_F_MID:
                        return " Mid(";
                    case EvalObjEnum.EVALOBJ_F_FORMAT:
                        return " Format(";
                    case EvalObjEnum.EVALOBJ_F_CONVERT:
                        return " Convert(";
                    case EvalObjEnum.EVALOBJ_F_LEFT:
                        return " Left(";
                    case EvalObjEnum.EVALOBJ_F_RIGHT:
                        return " Right(";
                    case EvalObjEnum.EVALOBJ_F_DAY:
                        return " Day(";
                    default:
                        // Any token kind that has no case here stops the whole rendering with this
                        // exception, instead of producing partial SQL.
                        throw new SAFSQLException(unchecked((SAFServerErrorEnum)0x8004026A),
                            "Bad token in MakeExpression()");
                }
            }
        }
    }
}
