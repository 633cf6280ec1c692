/*
 * Holds the description of one column: a set of on/off flags, a few string attributes, a data type
 * and size, and link settings, and translates between that data type and SQL Server column type
 * names. get_Attributes and set_Attributes choose where each attribute lives from the attribute
 * enum, and a few attributes are computed from FType instead of being stored. Writing
 * isafFldDatabaseType sets FType from a type name, and reading it builds a type name from FType
 * and Size. Clone produces a copy with its own flag table and link property.
 */
using System;
using System.Collections.Generic;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    /// <inheritdoc />
    /// <summary>
    ///     Specialized field class when we have no indexes etc
    /// </summary>
    public class SAFSQLField : ISAFField, ICloneable
    {
        // Boolean Attributes
        private Dictionary<ISAFFieldAttributeEnum, bool> _boolAttributes;
        /// <summary>
        /// Created lazily by the LinkProperty getter, so it stays null until the first read or an
        /// explicit set; Clone relies on this to skip copying when none exists.
        /// </summary>
        private ISAFProperty _linkProperty;

        // String Attributes
        private string _copyLinkField = "";
        /// <summary>
        /// Returned by get_Attributes for isafFldLinkID and written by set_Attributes;
        /// _copyLinkField does the same for isafFldTableField.
        /// </summary>
        private string _copyLinkID = "";
        /// <summary>
        /// Kept as given, except for SAFDateTime fields, where the DefaultValue setter rewrites it.
        /// </summary>
        private string _defaultValue = "";

        /// <inheritdoc />
        public SAFSQLField()
        {
            // Only isafFldShowTime starts out true; every other flag is absent from the table and
            // reads as false until it is set.
            _boolAttributes = new Dictionary<ISAFFieldAttributeEnum, bool>
            {
                [ISAFFieldAttributeEnum.isafFldShowTime] = true
            };
            // Size is still 0, so the first read of isafFldDatabaseType on a new field yields
            // "nvarchar(127)".
            IndexType = IndexTypeEnum.SAFNoIndex;
            FType = SAFDataType.SAFNVarchar;
        }

        /// <inheritdoc />
        public ISAFField Clone(string name)
        {
            // The clone gets its own copy of the boolean flags, so set_Attributes on one copy
            // leaves the other alone.
            SAFSQLField c = (SAFSQLField) MemberwiseClone();
            // Only the name changes; type, size, index type, the string attributes and the link
            // settings carry over unchanged.
            c.Name = name;
            c._boolAttributes = new Dictionary<ISAFFieldAttributeEnum, bool>(_boolAttributes);
            // The link property is given its own copy too, if one has already been created.
            if (_linkProperty != null) c.LinkProperty = new SAFSQLProperty(_linkProperty);
            return c;
        }

        /// <inheritdoc />
        public ISAFProperty LinkProperty
        {
            // The getter never returns null: when nothing is stored, including after a null set,
            // it creates and keeps a new SAFSQLProperty.
            get => _linkProperty ?? (_linkProperty = new SAFSQLProperty());
            set => _linkProperty = value;
        }

        /// <inheritdoc />
        public SAFDataType FType { get; set; }

        /// <inheritdoc />
        /// <summary>
        ///     Size of the field, used for character and binary fields
        /// </summary>
        public int Size { get; set; }

        /// <inheritdoc />
        public IndexTypeEnum IndexType { get; set; }

        /// <inheritdoc />
        public object get_Attributes(ISAFFieldAttributeEnum index)
        {
            // Stored flags, stored strings and attributes computed from FType share one switch;
            // any attribute not listed falls through to the empty string at the end.
            switch (index)
            {
                case ISAFFieldAttributeEnum.isafFldAutoNumber:
                case ISAFFieldAttributeEnum.isafFldReadOnly:
                case ISAFFieldAttributeEnum.isafFldNoCopy:
                case ISAFFieldAttributeEnum.isafFldMandatory:
                case ISAFFieldAttributeEnum.isafFldAutoDefault:
                case ISAFFieldAttributeEnum.isafFldRefreshAfterInsert:
                case ISAFFieldAttributeEnum.isafFldUniqueIndex:
                case ISAFFieldAttributeEnum.isafFldDisabled:
                case ISAFFieldAttributeEnum.isafFldShowTime:
                case ISAFFieldAttributeEnum.isafFldNoAuthCheck:
                case ISAFFieldAttributeEnum.isafFldLockable:
                case ISAFFieldAttributeEnum.isafFldHidden:
                case ISAFFieldAttributeEnum.isafFldPrimaryKey:
                case ISAFFieldAttributeEnum.isafFldNoUpdate:
                case ISAFFieldAttributeEnum.isafFldNoInsert:
                case ISAFFieldAttributeEnum.isafFldSearchable:
                    // A flag that was never set reads as false, returned as a boxed bool.
                    return _boolAttributes.TryGetValue(index, out bool flag) && flag;
                case ISAFFieldAttributeEnum.isafFldTableField:
                    return _copyLinkField;
                case ISAFFieldAttributeEnum.isafFldLinkID:
                    return _copyLinkID;
                // Not stored: true only for the numeric types listed, so the result follows any
                // change to FType.
                case ISAFFieldAttributeEnum.isafFldNilDefault:
                {
                    switch (FType)
                    {
                        case SAFDataType.SAFInt32:
                        case SAFDataType.SAFInt16:
                        case SAFDataType.SAFInt8:
                        case SAFDataType.SAFMoney:
                        case SAFDataType.SAFFloat:
                        case SAFDataType.SAFScaled:
                        case SAFDataType.SAFCounter:
                        case SAFDataType.SAFMoneyExt:
                        case SAFDataType.SAFScaledExt:
                        case SAFDataType.SAFInt64:
                            return true;
                        default:
                            return false;
                    }
                }
                // Computed from FType: only the three character types support text search.
                case ISAFFieldAttributeEnum.isafFldSupportsSearchText:
                {
                    switch (FType)
                    {
                        case SAFDataType.SAFNVarchar:
                        case SAFDataType.SAFNChar:
                        case SAFDataType.SAFNVarcharLong:
                            return true;
                        default:
                            return false;
                    }
                }
                // Computed from FType: SAFDate and SAFTimestampAsUInt64 count as date-time here,
                // but the DefaultValue setter normalizes only SAFDateTime.
                case ISAFFieldAttributeEnum.isafFldDateTime:
                {
                    switch (FType)
                    {
                        case SAFDataType.SAFDateTime:
                        case SAFDataType.SAFDate:
                        case SAFDataType.SAFTimestampAsUInt64:
                            return true;
                        default:
                            return false;
                    }
                }
                case ISAFFieldAttributeEnum.isafFldDatabaseType:
                    // Reading this attribute also writes Size: a zero size becomes 127 and stays
                    // so for every type, including types whose name has no size. Example: on a new
                    // field this returns "nvarchar(127)" and Size is 127 afterwards.
                    if (Size == 0) Size = 127;
                    switch (FType)
                    {
                        case SAFDataType.SAFInt16:
                        case SAFDataType.SAFInt32:
                        case SAFDataType.SAFScaled:
                            // SAFScaled maps to int, while SAFScaledExt and the other wide
                            // numerics below share a fixed decimal(19, 5).
                            return "int";
                        case SAFDataType.SAFBinary:
                            return $"binary({Size})";
                        case SAFDataType.SAFBinaryVarying:
                            return $"varbinary({Size})";
                        case SAFDataType.SAFBoolean:
                        case SAFDataType.SAFInt8:
                            return "tinyint";
                        case SAFDataType.SAFNChar:
                            return $"nchar({Size})";
                        case SAFDataType.SAFNVarchar:
                            return $"nvarchar({Size})";
                        case SAFDataType.SAFMoney:
                            return "money";
                        case SAFDataType.SAFDateTime:
                        case SAFDataType.SAFDate:
                            return "datetime";
                        case SAFDataType.SAFTimestampAsUInt64:
                            return "timestamp";
                        case SAFDataType.SAFFloat:
                            return "float";
                        case SAFDataType.SAFMoneyExt:
                        case SAFDataType.SAFScaledExt:
                        case SAFDataType.SAFInt64:
                        case SAFDataType.SAFCounter:
                            return "decimal(19, 5)";
                        case SAFDataType.SAFUniqueID:
                            return "uniqueidentifier";
                        case SAFDataType.SAFBinaryVaryingLong:
                            return "image";
                        case SAFDataType.SAFNVarcharLong:
                            return "ntext";
                        default:
                            // Types with no mapping give an empty string.
                            return "";
                    }
            }
            return "";
        }

        /// <inheritdoc />
        public void set_Attributes(ISAFFieldAttributeEnum index, object value)
        {
            // Flags need a boxed bool and the two string attributes a string; any other value
            // makes the cast throw InvalidCastException. Attributes not listed here are ignored.
            switch (index)
            {
                case ISAFFieldAttributeEnum.isafFldAutoNumber:
                case ISAFFieldAttributeEnum.isafFldReadOnly:
                case ISAFFieldAttributeEnum.isafFldNoCopy:
                case ISAFFieldAttributeEnum.isafFldMandatory:
                case ISAFFieldAttributeEnum.isafFldAutoDefault:
                case ISAFFieldAttributeEnum.isafFldRefreshAfterInsert:
                case ISAFFieldAttributeEnum.isafFldUniqueIndex:
                case ISAFFieldAttributeEnum.isafFldDisabled:
                case ISAFFieldAttributeEnum.isafFldShowTime:
                case ISAFFieldAttributeEnum.isafFldNoAuthCheck:
                case ISAFFieldAttributeEnum.isafFldLockable:
                case ISAFFieldAttributeEnum.isafFldHidden:
                case ISAFFieldAttributeEnum.isafFldPrimaryKey:
                case ISAFFieldAttributeEnum.isafFldNoUpdate:
                case ISAFFieldAttributeEnum.isafFldNoInsert:
                case ISAFFieldAttributeEnum.isafFldSearchable:
                    // Setting isafFldShowTime to false here overrides the true placed by the
                    // constructor.
                    _boolAttributes[index] = (bool) value;
                    break;
                case ISAFFieldAttributeEnum.isafFldTableField:
                    _copyLinkField = (string) value;
                    break;
                case ISAFFieldAttributeEnum.isafFldLinkID:
                    _copyLinkID = (string) value;
                    break;
                case ISAFFieldAttributeEnum.isafFldDatabaseType:
                    // The value must be a non-null string, because IndexOf is called on it.
                    string typeName = (string) value;
                    // Drops a length or precision, so "nvarchar(50)" becomes "nvarchar", while
                    // names ending in "(max)" keep it so they can reach the (MAX) cases below. The
                    // dropped size is not copied into Size.
                    if (typeName.IndexOf("(", StringComparison.Ordinal) >= 0 &&
                        !typeName.EndsWith("(max)", StringComparison.OrdinalIgnoreCase))
                        typeName = typeName.Substring(0, typeName.IndexOf("(", StringComparison.Ordinal));
                    // Matching ignores case, and an unknown name leaves FType unchanged. The
                    // mapping is not a round trip: "bit" becomes SAFBoolean, which reads back as
                    // "tinyint", and "decimal(10,2)" becomes SAFCounter, which reads back as
                    // "decimal(19, 5)".
                    switch (typeName.ToUpperInvariant())
                    {
                        case "BIT":
                        case "TINYINT":
                            FType = SAFDataType.SAFBoolean;
                            break;
                        case "SMALLINT":
                            FType = SAFDataType.SAFInt16;
                            break;
                        case "INT":
                            FType = SAFDataType.SAFInt32;
                            break;
                        case "DECIMAL":
                        case "NUMERIC":
                            FType = SAFDataType.SAFCounter;
                            break;
                        case "MONEY":
                        case "SMALLMONEY":
                            FType = SAFDataType.SAFMoney;
                            break;
                        case "FLOAT":
                        case "REAL":
                            FType = SAFDataType.SAFFloat;
                            break;
                        case "DATETIME":
                        case "SMALLDATETIME":
                            FType = SAFDataType.SAFDateTime;
                            break;
                        case "TIMESTAMP":
                            FType = SAFDataType.SAFTimestampAsUInt64;
                            break;
                        case "UNIQUEIDENTIFIER":
                            FType = SAFDataType.SAFUniqueID;
                            break;
                        case "CHAR":
                        case "NCHAR":
                            FType = SAFDataType.SAFNChar;
                            break;
                        case "VARCHAR":
                        case "NVARCHAR":
                            FType = SAFDataType.SAFNVarchar;
                            break;
                        case "TEXT":
                        case "NTEXT":
                        case "VARCHAR(MAX)":
                        case "NVARCHAR(MAX)":
                            FType = SAFDataType.SAFNVarcharLong;
                            break;
                        case "BINARY":
                            FType = SAFDataType.SAFBinary;
                            break;
                        case "VARBINARY":
                            FType = SAFDataType.SAFBinaryVarying;
                            break;
                        case "IMAGE":
                        case "VARBINARY(MAX)":
                            FType = SAFDataType.SAFBinaryVaryingLong;
                            break;
                    }
                    break;
            }
        }

        /// <inheritdoc />
        public string DefaultValue
        {
            get => _defaultValue;
            set
            {
                _defaultValue = value;
                // Applies only if FType is already SAFDateTime, so FType must be set before
                // DefaultValue. A value that parses with the current culture's rules is rewritten
                // as yyyy-MM-dd HH:mm:ss; a value that does not parse is kept as given.
                if (FType == SAFDataType.SAFDateTime && DateTime.TryParse(_defaultValue, out DateTime o))
                    _defaultValue = o.ToString("s").Replace('T', ' ');
            }
        }

        /// <inheritdoc />
        public LinkAttributeEnum LinkAttributes { get; set; }

        /// <inheritdoc />
        public string LinkObject { get; set; }

        /// <inheritdoc />
        public string LinkQuery { get; set; }

        /// <inheritdoc />
        public string LinkOrder { get; set; }

        /// <inheritdoc />
        public ISAFObject ISAFObject { get; set; }

        /// <summary>
        /// The explicit ICloneable form keeps the current name, so the copy has the same Name.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone(Name);
        }

        /// <inheritdoc />
        public string Name { get; set; }
    }
}
