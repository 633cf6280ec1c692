// The start: plays the host's part. It makes the host stand-in, creates SAFSQLConnect, sets its
// Parent, opens the database, prints what the open connection reports, and closes it.
//
//   mono Example.exe "server,port\database" user password
using System;
using Mellaria.SAF.Common;
using Mellaria.SAF.Server;
using SAFSQLServerNET;
using SAFTypeLib;

namespace Example
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("usage: Example.exe \"server,port\\database\" user password");
                return 2;
            }
            try
            {
                var host = new SAFServer(SAFLanguageEnum.LANG_ENGLISH, new SAFParams(), new DateTime(1899, 12, 30));
                var connect = new SAFSQLConnect { Parent = host };
                connect.SAFInit(args[0], args[1], args[2]);
                foreach (var attribute in new[] { ISAFConnectAttributeEnum.Version, ISAFConnectAttributeEnum.ServerName, ISAFConnectAttributeEnum.DatabaseName, ISAFConnectAttributeEnum.NativeConnectionString })
                    Console.WriteLine(attribute + ": " + connect.get_Attributes(attribute));
                Console.WriteLine("UserID: " + connect.UserID);
                Console.WriteLine("BalanceMode: " + connect.Execute("BalanceMode", null));
                connect.SAFClose();
                return 0;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
                return 1;
            }
        }
    }
}
