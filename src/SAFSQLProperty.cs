/*
 * Holds a property's name, parent name, value and data type, and Clone makes a new instance
 * through the copy constructor, which reads those four members from any ISAFProperty.
 */
using System;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    public class SAFSQLProperty: ISAFProperty, ICloneable
    {
        public SAFSQLProperty()
        {
            // Starts with an undefined data type until one is assigned.
            FType = SAFDataType.EUNDEFINED;
        }

        public SAFSQLProperty(ISAFProperty property)
        {
            Name = property.Name;
            ParentName = property.ParentName;
            FType = property.FType;
            Value = property.Value;
        }

        public string Name { get; set; }

        public string ParentName { get; set; }

        public string Value { get; set; }

        public SAFDataType FType { get; set; }

        public object Clone()
        {
            return new SAFSQLProperty(this);
        }
    }
}
