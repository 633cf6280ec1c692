using System.Runtime.InteropServices;
using SAFTypeLib;

namespace SAFSQLServerNET
{
    /// <inheritdoc />
    /// <summary>
    ///     Custom exception class, to send the correct SAF error codes back
    /// </summary>
    public class SAFSQLException : COMException
    {
        /// <inheritdoc />
        public SAFSQLException(SAFServerErrorEnum hResult, string s) : base(s, (int) hResult)
        {
        }
    }
}
