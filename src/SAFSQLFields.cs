/*
 * Keeps fields in a dictionary keyed by name, ignoring case, and serves them by name, by
 * enumeration and by count. Looking up a missing name throws a COMException, unless the
 * isafFldsNoFieldCheck attribute has been set so that the lookup returns null. Clone copies each
 * field through its own Clone, so fields in the copy can change without affecting the original.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    /// <inheritdoc />
    /// <summary>
    ///     Specialized Fields collection without indexes etc
    /// </summary>
    public class SAFSQLFields : ISAFFields, IEnumerable, ICloneable
    {
        /// <summary>
        /// Keys come from each field's Name at the moment Add runs; renaming a field later does not
        /// move its entry.
        /// </summary>
        private Dictionary<string, ISAFField> _colFields;
        /// <summary>
        /// Set only through set_Attributes; Clear keeps its value, and a clone starts with it
        /// false.
        /// </summary>
        private bool _noFieldCheck;

        /// <inheritdoc />
        public SAFSQLFields()
        {
            _colFields = new Dictionary<string, ISAFField>(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Takes the given dictionary as its own without copying it; Clone passes a freshly built
        /// one.
        /// </summary>
        private SAFSQLFields(Dictionary<string, ISAFField> fields)
        {
            _colFields = fields;
        }

        /// <inheritdoc />
        object ICloneable.Clone()
        {
            return Clone();
        }

        /// <inheritdoc />
        public ISAFField this[object index]
        {
            get
            {
                // index must be a string; any other type makes the cast throw
                // InvalidCastException.
                if (_colFields.ContainsKey((string) index)) return _colFields[(string) index];
                if (_noFieldCheck) return null;
                throw new COMException(
                    $"{index}: {SQLGlobals.ErrMessage("FieldNotFound")}", -2147220883);
            }
        }

        /// <inheritdoc />
        public ISAFField Add(ref ISAFField field)
        {
            // Dictionary.Add throws ArgumentException when a field with the same name, in any
            // letter case, is already present.
            _colFields.Add(field.Name, field);
            return field;
        }

        /// <inheritdoc />
        public bool Clear()
        {
            _colFields = new Dictionary<string, ISAFField>(StringComparer.OrdinalIgnoreCase);
            return true;
        }

        /// <inheritdoc />
        public ISAFFields Clone()
        {
            return new SAFSQLFields(_colFields.ToDictionary(i => i.Key, i => i.Value.Clone(i.Value.Name), StringComparer.OrdinalIgnoreCase));
        }

        /// <inheritdoc />
        public int Count()
        {
            return _colFields.Count;
        }

        /// <inheritdoc />
        public bool Delete(object index)
        {
            // Returns true even when no field had that name.
            _colFields.Remove((string) index);
            return true;
        }

        /// <inheritdoc />
        public bool Exists(string index)
        {
            return _colFields.ContainsKey(index);
        }

        /// <inheritdoc />
        public IEnumerator GetEnumerator()
        {
            // Enumerates the ISAFField values, not their names.
            return _colFields.Values.GetEnumerator();
        }

        /// <inheritdoc />
        public ISAFField newField()
        {
            // Only creates the field; the caller must name it and pass it to Add.
            return new SAFSQLField();
        }

        /// <inheritdoc />
        public object get_Attributes(ISAFFieldsAttributeEnum index)
        {
            // No collection attribute can be read; every index gives null.
            return null;
        }

        /// <inheritdoc />
        public void set_Attributes(ISAFFieldsAttributeEnum index, object value)
        {
            switch (index)
            {
                case ISAFFieldsAttributeEnum.isafFldsNoFieldCheck:
                    _noFieldCheck = (bool) value;
                    break;
            }
        }

        /// <summary>
        /// Explicit implementation for _ISAFFields that forwards to the public get_Attributes.
        /// </summary>
        object _ISAFFields.get_Attributes(ISAFFieldsAttributeEnum index)
        {
            return get_Attributes(index);
        }
    }
}
