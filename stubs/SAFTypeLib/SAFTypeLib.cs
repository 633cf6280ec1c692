// Stand-in for the host's type library (SAFTypeLib), which can't be had here: the interfaces and
// enums that SAFSQLServerNET implements or calls, with only the members it names.
using System;
using System.Collections;

namespace SAFTypeLib
{
    public enum DBTypeEnum
    {
        SQLServer
    }

    public enum SQLExecuteEnum
    {
    }

    public enum SAFLanguageEnum
    {
        LANG_ENGLISH,
        LANG_ESTONIAN
    }

    public enum SAFServerAttributeEnum
    {
        DefaultLanguage
    }

    public enum SAFServerErrorEnum
    {
    }

    // No action has the value 0: CommitLog takes the zero value for "no action yet".
    public enum LogActionEnum
    {
        Open = 1,
        Close,
        Add,
        Edit,
        Delete
    }

    [Flags]
    public enum AccessTypeEnum
    {
        ATREAD = 1,
        ATUPDATE = 2,
        ATAPPEND = 4,
        ATDELETE = 8,
        ATUPDATE_CREATE = ATREAD | ATUPDATE | ATAPPEND | ATDELETE
    }

    public enum ISAFConnectAttributeEnum
    {
        Version,
        Password,
        User,
        ServerName,
        DatabaseName,
        NestedTransactionCount,
        Links,
        DefaultLanguage,
        AccessMetaData,
        ExclusiveOpen,
        OleConnectionString,
        NativeConnectionString,
        Capabilities,
        Callback,
        ErrorLogContext,
        ErrorLogFile
    }

    public enum SAFDataType
    {
        EUNDEFINED,
        SAFBoolean,
        SAFInt8,
        SAFInt16,
        SAFInt32,
        SAFInt64,
        SAFScaled,
        SAFScaledExt,
        SAFMoney,
        SAFMoneyExt,
        SAFFloat,
        SAFCounter,
        SAFDate,
        SAFDateTime,
        SAFTimestampAsUInt64,
        SAFUniqueID,
        SAFNChar,
        SAFNVarchar,
        SAFNVarcharLong,
        SAFBinary,
        SAFBinaryVarying,
        SAFBinaryVaryingLong
    }

    public enum IndexTypeEnum
    {
        SAFNoIndex
    }

    public enum LinkAttributeEnum
    {
    }

    public enum ISAFFieldAttributeEnum
    {
        isafFldAutoNumber,
        isafFldReadOnly,
        isafFldNoCopy,
        isafFldMandatory,
        isafFldAutoDefault,
        isafFldRefreshAfterInsert,
        isafFldUniqueIndex,
        isafFldDisabled,
        isafFldShowTime,
        isafFldNoAuthCheck,
        isafFldLockable,
        isafFldHidden,
        isafFldPrimaryKey,
        isafFldNoUpdate,
        isafFldNoInsert,
        isafFldSearchable,
        isafFldTableField,
        isafFldLinkID,
        isafFldNilDefault,
        isafFldSupportsSearchText,
        isafFldDateTime,
        isafFldDatabaseType
    }

    public enum ISAFFieldsAttributeEnum
    {
        isafFldsNoFieldCheck
    }

    // One enum under two sets of names: the parser makes tokens under the eval... names, and
    // EvalToken renders them under the EVALOBJ_... names, each the value of its partner.
    public enum EvalObjEnum
    {
        End,
        evalOpSymbol, evalConstNumber, evalConstStr, evalConstDate,
        evalOpAnd, evalOpOr, evalOpNot, evalFuncExcl,
        evalRelNE, evalRelEQ, evalRelLT, evalRelLE, evalRelGT, evalRelGE,
        evalOpLike, evalOpIs, evalpOpen, evalpClose, evalFuncComma, evalOpIsNull, evalOpIn, evalOpBetween,
        evalArPlus, evalArMinus, evalArConcat, evalOpUnaryMinus, evalArMult, evalArDiv, evalArPow,
        evalOpTrue, evalOpFalse,
        evalFuncIsNull, evalFuncMax, evalFuncIsNumeric, evalFuncToday,
        evalFuncAvg, evalFuncAbs, evalFuncMin, evalFuncCount, evalFuncSum, evalFuncRound, evalFuncCoalesce,
        evalFuncMonth, evalFuncYear, evalFuncDatePart, evalFuncDateAdd,
        evalFuncCStr, evalFuncCLng, evalFuncCDate, evalFuncCCur, evalFuncCDbl, evalFuncCDec, evalFuncInt,
        evalFuncAsc, evalFuncLtrim, evalFuncRtrim, evalFuncMid, evalFuncFormat, evalFuncConvert,
        evalFuncLeft, evalFuncRight, evalFuncDay,

        EVALOBJ_NAME = evalOpSymbol,
        EVALOBJ_NUMBER = evalConstNumber,
        EVALOBJ_STRING = evalConstStr,
        EVALOBJ_DATE = evalConstDate,
        EVALOBJ_LOG_AND = evalOpAnd,
        EVALOBJ_LOG_OR = evalOpOr,
        EVALOBJ_LOG_NOT = evalOpNot,
        EVALOBJ_LOG_EXCL = evalFuncExcl,
        EVALOBJ_REL_NEQ = evalRelNE,
        EVALOBJ_REL_EQ = evalRelEQ,
        EVALOBJ_REL_LT = evalRelLT,
        EVALOBJ_REL_LE = evalRelLE,
        EVALOBJ_REL_GT = evalRelGT,
        EVALOBJ_REL_GE = evalRelGE,
        EVALOBJ_REL_BEGINS = evalOpLike,
        EVALOBJ_LIKE = evalOpIs,
        EVALOBJ_SYM_OPENPAREN = evalpOpen,
        EVALOBJ_SYM_CLOSEPAREN = evalpClose,
        EVALOBJ_SYM_COMMA = evalFuncComma,
        EVALOBJ_EMPTY_SET = evalOpIsNull,
        EVALOBJ_IN = evalOpIn,
        EVALOBJ_REL_INTERVAL = evalOpBetween,
        EVALOBJ_GENARITH_PLUS = evalArPlus,
        EVALOBJ_GENARITH_MINUS = evalArMinus,
        EVALOBJ_CONCAT_PLUS = evalArConcat,
        EVALOBJ_CONCAT_MINUS = evalOpUnaryMinus,
        EVALOBJ_ARITH_TIMES = evalArMult,
        EVALOBJ_ARITH_DIVIDE = evalArDiv,
        EVALOBJ_ARITH_EXPON = evalArPow,
        EVALOBJ_SQL_TRUE = evalOpTrue,
        EVALOBJ_SQL_FALSE = evalOpFalse,
        EVALOBJ_F_ISNULL = evalFuncIsNull,
        EVALOBJ_F_MAX = evalFuncMax,
        EVALOBJ_F_ISNUM = evalFuncIsNumeric,
        EVALOBJ_F_NOW = evalFuncToday,
        EVALOBJ_F_AVG = evalFuncAvg,
        EVALOBJ_F_ABS = evalFuncAbs,
        EVALOBJ_F_MIN = evalFuncMin,
        EVALOBJ_F_COUNT = evalFuncCount,
        EVALOBJ_F_SUM = evalFuncSum,
        EVALOBJ_F_ROUND = evalFuncRound,
        EVALOBJ_F_COALESCE = evalFuncCoalesce,
        EVALOBJ_F_MONTH = evalFuncMonth,
        EVALOBJ_F_YEAR = evalFuncYear,
        EVALOBJ_F_DATEPART = evalFuncDatePart,
        EVALOBJ_F_DATEADD = evalFuncDateAdd,
        EVALOBJ_F_CSTR = evalFuncCStr,
        EVALOBJ_F_CLNG = evalFuncCLng,
        EVALOBJ_F_CDATE = evalFuncCDate,
        EVALOBJ_F_CCUR = evalFuncCCur,
        EVALOBJ_F_CDBL = evalFuncCDbl,
        EVALOBJ_F_CDEC = evalFuncCDec,
        EVALOBJ_F_INT = evalFuncInt,
        EVALOBJ_F_ASC = evalFuncAsc,
        EVALOBJ_F_LTRIM = evalFuncLtrim,
        EVALOBJ_F_RTRIM = evalFuncRtrim,
        EVALOBJ_F_MID = evalFuncMid,
        EVALOBJ_F_FORMAT = evalFuncFormat,
        EVALOBJ_F_CONVERT = evalFuncConvert,
        EVALOBJ_F_LEFT = evalFuncLeft,
        EVALOBJ_F_RIGHT = evalFuncRight,
        EVALOBJ_F_DAY = evalFuncDay
    }

    public interface ISAFParams
    {
        // The value stored under the key, whatever its case; null when there is none.
        object get_Value(string key);

        void set_Value(string key, object value);
    }

    public interface ISAFObject
    {
        bool EOF { get; }

        bool BOF { get; }

        object get_Field(string name);
    }

    public interface ISAFCallback
    {
    }

    public interface ISAFServer
    {
        object get_Attributes(SAFServerAttributeEnum index);

        ISAFParams TableInfos { get; }

        ISAFParams newISAFParams();

        DateTime StructureModificationDate { get; }
    }

    public interface ISAFProperty
    {
        string Name { get; set; }

        string ParentName { get; set; }

        string Value { get; set; }

        SAFDataType FType { get; set; }
    }

    public interface ISAFField
    {
        ISAFField Clone(string name);

        ISAFProperty LinkProperty { get; set; }

        SAFDataType FType { get; set; }

        int Size { get; set; }

        IndexTypeEnum IndexType { get; set; }

        object get_Attributes(ISAFFieldAttributeEnum index);

        void set_Attributes(ISAFFieldAttributeEnum index, object value);

        string DefaultValue { get; set; }

        LinkAttributeEnum LinkAttributes { get; set; }

        string LinkObject { get; set; }

        string LinkQuery { get; set; }

        string LinkOrder { get; set; }

        ISAFObject ISAFObject { get; set; }

        string Name { get; set; }
    }

    public interface _ISAFFields
    {
        object get_Attributes(ISAFFieldsAttributeEnum index);
    }

    public interface ISAFFields : _ISAFFields, IEnumerable
    {
        ISAFField this[object index] { get; }

        ISAFField Add(ref ISAFField field);

        bool Clear();

        ISAFFields Clone();

        int Count();

        bool Delete(object index);

        bool Exists(string index);

        ISAFField newField();

        void set_Attributes(ISAFFieldsAttributeEnum index, object value);
    }

    public interface ISAFUser
    {
        bool Add(string pName, string pInfo, object pTableAccess, bool pAdmin = false, bool pGroup = false);

        bool Delete(string pName);

        bool ConnectUser(string name);

        object Execute(string pName, ISAFParams pParams);

        string Name { get; }

        ISAFObject get_User(string pName = "");

        int get_UserID(string name = "");

        AccessTypeEnum get_TableAccess(string userName, string tableName);

        void set_TableAccess(string pUserName, string pTableName, AccessTypeEnum access);

        string get_TableFilter(int userID, string tableType);

        void set_TableFilter(int userID, string tableType, string value);

        object get_Groups(string pUserName);

        void set_Groups(string pUserName, object groups);

        void set_Info(string userName, string info);
    }

    public interface ISAFConnect
    {
        DBTypeEnum DBType { get; }

        ISAFServer Parent { get; set; }

        ISAFUser SAFUser { get; }

        bool SAFInit(string dataSource, string user = "", string info = "", bool exclusiveOpen = false, DBTypeEnum dbType = DBTypeEnum.SQLServer);

        bool SAFClose();

        ISAFObject GetISAFObjectImpl();

        bool ExecuteSQL(string sqlString, SQLExecuteEnum options);

        bool WriteLog(LogActionEnum action, string safType, int recID, string description = "", string name = "", int docDate = 0);

        bool SetOption(int optionUserID, string category, string name, object optValue, bool userOnly = false);

        object GetOption(int optionUserID, string category, string name, object defValue, bool userOnly = false);

        bool SetUserOption(int optionUserID, string category, string name, object optValue, bool userOnly = false);

        object GetUserOption(int optionUserID, string category, string name, object defValue, bool userOnly = false);
    }

    public interface _ISAFConnect
    {
        object Execute(string name, ISAFParams pParams);

        object get_Attributes(ISAFConnectAttributeEnum index);

        void set_Attributes(ISAFConnectAttributeEnum index, object value);

        void let_Attributes(ISAFConnectAttributeEnum index, object value);
    }
}
