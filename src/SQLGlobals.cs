/*
 * Shared helpers for the SQL server. ErrMessage returns localized error messages from the
 * SAFSQLServer resources. The typed readers each fetch one value from an ISAFParams for the given
 * keys through SAFServFunctions.get_ParamsValue and then convert it.
 */
using System;
using System.Globalization;
using System.Resources;
using SAFTypeLib;
using Mellaria.SAF.ServFunctions;

namespace SAFSQLServerNET
{
    public static class SQLGlobals
    {
        #region Public
        public static SAFLanguageEnum DefaultLang;

        public static string ErrMessage(string errCode)
        {
            string message;
            // Estonian looks up the et-EE resources, any other language uses the current UI
            // culture, and a code with no resource entry yields null.
            switch (DefaultLang)
            {
                case SAFLanguageEnum.LANG_ESTONIAN:
                    message = ResManager.GetString(errCode, new CultureInfo("et-EE"));
                    break;
                default:
                    message = ResManager.GetString(errCode);
                    break;
            }

            return message;
        }

        public static bool BoolParam(ISAFParams param, params string[] keys)
        {
            string val = Convert.ToString(SAFServFunctions.get_ParamsValue(param, keys));
            // Blank text, "0" and "false" in any case read as false; any other text, such as "no",
            // reads as true.
            if (String.IsNullOrWhiteSpace(val) || val.Equals("0", StringComparison.Ordinal) || val.Equals("False", StringComparison.OrdinalIgnoreCase))
                return false;
            else
                return true;
        }

        public static string StringParam(ISAFParams param, params string[] keys)
        {
            return Convert.ToString(SAFServFunctions.get_ParamsValue(param, keys));
        }

        public static int IntParam(ISAFParams param, params string[] keys)
        {
            // A null value converts to 0, and non-numeric text makes Convert.ToInt32 throw a
            // FormatException.
            return Convert.ToInt32(SAFServFunctions.get_ParamsValue(param, keys));
        }
        #endregion

        #region Implementation
        private static readonly ResourceManager ResManager;
        #endregion

        static SQLGlobals()
        {
            // The base resource name and the assembly are both taken from the SAFSQLServer type.
            ResManager = new ResourceManager(typeof(SAFSQLServer));
        }
    }
}
