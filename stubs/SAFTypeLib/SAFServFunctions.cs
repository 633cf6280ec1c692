// Stand-in for the host's helper library (Mellaria.SAF.ServFunctions), which can't be had here:
// the parameter-path helpers and the SQL number text that SAFSQLServerNET calls.
using System.Globalization;
using Mellaria.SAF.Common;
using SAFTypeLib;

namespace Mellaria.SAF.ServFunctions
{
    public static class SAFServFunctions
    {
        // Follows the key path through nested params; null for null params or a missing key.
        public static object get_ParamsValue(ISAFParams pParams, string[] keys)
        {
            object value = pParams;
            foreach (var key in keys)
            {
                if (!(value is ISAFParams current))
                    return null;
                value = current.get_Value(key);
            }
            return value;
        }

        // Stores the value at the key path, making the nested params that are missing on the way.
        public static void set_ParamsValue(ISAFParams pParams, string[] keys, object value)
        {
            for (var i = 0; i < keys.Length - 1; i++)
            {
                if (!(pParams.get_Value(keys[i]) is ISAFParams next))
                    pParams.set_Value(keys[i], next = new SAFParams());
                pParams = next;
            }
            pParams.set_Value(keys[keys.Length - 1], value);
        }

        public static string SQLDouble(decimal value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
