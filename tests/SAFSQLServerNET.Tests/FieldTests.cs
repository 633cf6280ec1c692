/*
 * Checks SAFSQLField and SAFSQLFields without a database: the mapping between SAF data types and
 * SQL Server type names in both directions, type-dependent attributes, default value normalising,
 * and that cloning a field or a collection gives copies independent of the source. Field builds a
 * field from type, name and size, and Attribute reads one attribute of a field built from a type
 * alone.
 */
using System.Runtime.InteropServices;
using SAFTypeLib;
using Xunit;

namespace SAFSQLServerNET.Tests
{
    public class FieldTests
    {
        /// <summary>
        /// Size defaults to 0, which some types replace with their own length, as nchar does.
        /// </summary>
        private static SAFSQLField Field(SAFDataType type, string name = "Code", int size = 0)
        {
            return new SAFSQLField { Name = name, FType = type, Size = size };
        }

        private static object Attribute(SAFDataType type, ISAFFieldAttributeEnum attribute)
        {
            return Field(type).get_Attributes(attribute);
        }

        [Fact]
        public void DatabaseTypeNamesEachTypeWithItsSize()
        {
            Assert.Equal("nvarchar(50)", Field(SAFDataType.SAFNVarchar, size: 50).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            // With size 0 the nchar type is written with length 127.
            Assert.Equal("nchar(127)", Field(SAFDataType.SAFNChar).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("binary(8)", Field(SAFDataType.SAFBinary, size: 8).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("varbinary(16)", Field(SAFDataType.SAFBinaryVarying, size: 16).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("int", Field(SAFDataType.SAFScaled).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("tinyint", Field(SAFDataType.SAFBoolean).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("money", Field(SAFDataType.SAFMoney).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("datetime", Field(SAFDataType.SAFDate).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("timestamp", Field(SAFDataType.SAFTimestampAsUInt64).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("float", Field(SAFDataType.SAFFloat).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            // SAFInt64 is written as decimal(19, 5), yet reading decimal(19, 5) back gives
            // SAFCounter, so this mapping does not round-trip.
            Assert.Equal("decimal(19, 5)", Field(SAFDataType.SAFInt64).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("uniqueidentifier", Field(SAFDataType.SAFUniqueID).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("image", Field(SAFDataType.SAFBinaryVaryingLong).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
            Assert.Equal("ntext", Field(SAFDataType.SAFNVarcharLong).get_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType));
        }

        [Fact]
        public void DatabaseTypeNameSetsTheTypeAndAnUnknownNameLeavesIt()
        {
            // One field is reused, so each name overwrites the type the previous name left.
            var field = new SAFSQLField();
            // Names match regardless of case, and varchar(max) maps to the same long Unicode type
            // as nvarchar(max); xml follows char(3), so the SAFNChar it expects is also the type
            // char(3) left behind.
            foreach (var (name, type) in new[]
            {
                ("nvarchar(50)", SAFDataType.SAFNVarchar), ("decimal(19, 5)", SAFDataType.SAFCounter), ("NVARCHAR(MAX)", SAFDataType.SAFNVarcharLong),
                ("varbinary(max)", SAFDataType.SAFBinaryVaryingLong), ("varchar(max)", SAFDataType.SAFNVarcharLong), ("bit", SAFDataType.SAFBoolean), ("smallint", SAFDataType.SAFInt16),
                ("smalldatetime", SAFDataType.SAFDateTime), ("real", SAFDataType.SAFFloat), ("char(3)", SAFDataType.SAFNChar), ("xml", SAFDataType.SAFNChar)
            })
            {
                field.set_Attributes(ISAFFieldAttributeEnum.isafFldDatabaseType, name);
                Assert.Equal(type, field.FType);
            }
        }

        [Fact]
        public void NilDefaultSearchTextAndDateTimeFollowTheType()
        {
            Assert.Equal(true, Attribute(SAFDataType.SAFMoney, ISAFFieldAttributeEnum.isafFldNilDefault));
            Assert.Equal(false, Attribute(SAFDataType.SAFNVarchar, ISAFFieldAttributeEnum.isafFldNilDefault));
            Assert.Equal(true, Attribute(SAFDataType.SAFNChar, ISAFFieldAttributeEnum.isafFldSupportsSearchText));
            Assert.Equal(false, Attribute(SAFDataType.SAFInt32, ISAFFieldAttributeEnum.isafFldSupportsSearchText));
            Assert.Equal(true, Attribute(SAFDataType.SAFTimestampAsUInt64, ISAFFieldAttributeEnum.isafFldDateTime));
            Assert.Equal(false, Attribute(SAFDataType.SAFFloat, ISAFFieldAttributeEnum.isafFldDateTime));
        }

        [Fact]
        public void NewFieldShowsTimeAndOtherFlagsAreOff()
        {
            var field = new SAFSQLField();
            // A new field has ShowTime on and ReadOnly off before any attribute is set.
            Assert.Equal(true, field.get_Attributes(ISAFFieldAttributeEnum.isafFldShowTime));
            Assert.Equal(false, field.get_Attributes(ISAFFieldAttributeEnum.isafFldReadOnly));
        }

        [Fact]
        public void DefaultValueIsNormalisedForSAFDateTimeOnly()
        {
            // Only SAFDateTime rewrites a parsable default into "yyyy-MM-dd HH:mm:ss" form; a
            // SAFDate default is kept as typed, and text that is not a date is kept as well.
            Assert.Equal("2020-01-02 15:04:00", new SAFSQLField { FType = SAFDataType.SAFDateTime, DefaultValue = "2020-01-02T15:04" }.DefaultValue);
            Assert.Equal("2020-01-02T15:04", new SAFSQLField { FType = SAFDataType.SAFDate, DefaultValue = "2020-01-02T15:04" }.DefaultValue);
            Assert.Equal("tomorrow", new SAFSQLField { FType = SAFDataType.SAFDateTime, DefaultValue = "tomorrow" }.DefaultValue);
        }

        [Fact]
        public void CloneIsAnIndependentFieldUnderTheNewName()
        {
            var source = Field(SAFDataType.SAFNVarchar, "Code", 20);
            source.LinkProperty.Name = "Link";

            // Changing the clone's ReadOnly flag and link name must leave the source's values
            // alone, so attributes and LinkProperty are copied rather than shared.
            var clone = (SAFSQLField)source.Clone("Copy");
            clone.set_Attributes(ISAFFieldAttributeEnum.isafFldReadOnly, true);
            clone.LinkProperty.Name = "Other";

            Assert.Equal("Copy", clone.Name);
            Assert.Equal(20, clone.Size);
            Assert.Equal(false, source.get_Attributes(ISAFFieldAttributeEnum.isafFldReadOnly));
            Assert.Equal("Link", source.LinkProperty.Name);
        }

        [Fact]
        public void FieldsAreFoundWhateverTheCase()
        {
            var fields = new SAFSQLFields();
            ISAFField field = Field(SAFDataType.SAFInt32, "Code");
            fields.Add(ref field);

            // Lookup ignores case and returns the added instance itself; an unknown name throws a
            // COMException whose message starts with the name asked for.
            Assert.Same(field, fields["CODE"]);
            var error = Assert.Throws<COMException>(() => fields["Name"]);
            Assert.Equal(-2147220883, error.ErrorCode);
            Assert.StartsWith("Name: ", error.Message);
            // With NoFieldCheck set, an unknown name returns null instead of throwing.
            fields.set_Attributes(ISAFFieldsAttributeEnum.isafFldsNoFieldCheck, true);
            Assert.Null(fields["Name"]);
        }

        [Fact]
        public void CloneOfTheCollectionHasItsOwnFieldsFoundWhateverTheCase()
        {
            var fields = new SAFSQLFields();
            ISAFField field = Field(SAFDataType.SAFInt32, "Code");
            fields.Add(ref field);

            // Clearing the source after cloning leaves the clone its one field, which is a
            // different instance but is still found under any casing.
            var clone = fields.Clone();
            fields.Clear();

            Assert.Equal(0, fields.Count());
            Assert.Equal(1, clone.Count());
            Assert.NotSame(field, clone["code"]);
            Assert.Equal("Code", clone["CODE"].Name);
        }
    }
}
