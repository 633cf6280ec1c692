using System.Runtime.InteropServices;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    /// <summary>
    ///     The back end's ISAFObject. A new one stands on no record.
    /// </summary>
    public class SAFSQLObjImpl : ISAFObject
    {
        public bool EOF => true;

        public bool BOF => true;

        public object get_Field(string name)
        {
            throw new COMException($"{name}: {SQLGlobals.ErrMessage("FieldNotFound")}", -2147220883);
        }
    }
}
