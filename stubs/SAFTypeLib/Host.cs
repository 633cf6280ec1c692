// Stand-in for the host application's side, which can't be had here: its params, its server
// object and one document record, so that the start and the tests can play the host.
using System;
using System.Collections.Generic;
using SAFTypeLib;

namespace Mellaria.SAF.Common
{
    public class SAFParams : ISAFParams
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object get_Value(string key)
        {
            return _values.TryGetValue(key, out var value) ? value : null;
        }

        public void set_Value(string key, object value)
        {
            _values[key] = value;
        }
    }
}

namespace Mellaria.SAF.Server
{
    public class SAFServer : ISAFServer
    {
        private readonly SAFLanguageEnum _defaultLanguage;

        public SAFServer(SAFLanguageEnum defaultLanguage, ISAFParams tableInfos, DateTime structureModificationDate)
        {
            _defaultLanguage = defaultLanguage;
            TableInfos = tableInfos;
            StructureModificationDate = structureModificationDate;
        }

        public ISAFParams TableInfos { get; }

        public DateTime StructureModificationDate { get; }

        public object get_Attributes(SAFServerAttributeEnum index)
        {
            return index == SAFServerAttributeEnum.DefaultLanguage ? (object)_defaultLanguage : null;
        }

        public ISAFParams newISAFParams()
        {
            return new Mellaria.SAF.Common.SAFParams();
        }
    }

    // One record of a document: EOF and BOF are false while it holds one.
    public class SAFDocument : ISAFObject
    {
        private readonly Dictionary<string, object> _fields;

        public SAFDocument(Dictionary<string, object> fields)
        {
            _fields = new Dictionary<string, object>(fields, StringComparer.OrdinalIgnoreCase);
        }

        public bool EOF => _fields.Count == 0;

        public bool BOF => _fields.Count == 0;

        public object get_Field(string name)
        {
            return _fields[name];
        }
    }
}
