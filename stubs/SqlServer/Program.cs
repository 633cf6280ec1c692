// Stand-in for SQL Server, which can't be had here. A TDS server on a loopback port that Mono's
// SqlClient reaches with the connection string that SAFInit builds (encrypted, SQL logins); each
// database is a SQLite file. It serves the T-SQL that SAFSQLServerNET, its schema and its tests
// send, and no more.
//
//   SqlServerStandIn --port 14330 --data DIR --login NAME:PASSWORD [--login ...] [--version TEXT]
//                    [--script DATABASE=FILE ...]
//
// --script makes the database when it is missing and runs the file's batches (separated by GO
// lines) in it before the server starts listening.
// At start it makes a certificate for localhost and writes it to DIR/localhost.crt, to be trusted
// with `cert-sync --user`; then it prints "listening on 127.0.0.1:PORT".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    /// <summary>
    /// Parses the settings, runs any setup scripts, then serves each loopback connection on its own
    /// thread: PRELOGIN, a TLS handshake, a LOGIN7 checked against the --login pairs, then one
    /// answer per request until the client leaves.
    /// </summary>
    internal static class Program
    {
        private static readonly Dictionary<string, string> Logins = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private static X509Certificate2 _certificate;
        private static Engine _engine;
        private static int _lastSpid = 50;

        private static int Main(string[] args)
        {
            var port = 14330;
            var scripts = new List<string>();
            var data = "data";
            var version = "Microsoft SQL Server 2016 (SP2) - 13.0.5026.0 (X64) (stand-in)";
            for (var i = 0; i + 1 < args.Length; i += 2)
            {
                switch (args[i])
                {
                    case "--port":
                        port = int.Parse(args[i + 1]);
                        break;
                    case "--data":
                        data = args[i + 1];
                        break;
                    case "--version":
                        version = args[i + 1];
                        break;
                    case "--script":
                        scripts.Add(args[i + 1]);
                        break;
                    case "--login":
                        var login = args[i + 1].Split(new[] { ':' }, 2);
                        Logins[login[0]] = login[1];
                        break;
                    default:
                        Console.Error.WriteLine("unknown setting " + args[i]);
                        return 2;
                }
            }

            _engine = new Engine(data, version);
            foreach (var script in scripts.Select(s => s.Split(new[] { '=' }, 2)))
                RunScript(script[0], File.ReadAllText(script[1]));
            _certificate = MakeCertificate(Path.Combine(data, "localhost.crt"));
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("listening on 127.0.0.1:" + port);
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private static void RunScript(string database, string script)
        {
            var session = new Session { Login = new Login { UserName = "sa" }, Database = "master" };
            _engine.Attach(session);
            if (!_engine.DatabaseExists(database))
                _engine.Execute(session, "CREATE DATABASE " + database, new Dictionary<string, object>());
            session.Connection.Dispose();
            session.Database = database;
            _engine.Attach(session);
            foreach (var batch in Regex.Split(script, @"^\s*GO\s*$", RegexOptions.Multiline | RegexOptions.IgnoreCase).Where(b => b.Trim().Length > 0))
                _engine.Execute(session, batch, new Dictionary<string, object>());
            session.Connection.Dispose();
        }

        private static X509Certificate2 MakeCertificate(string pemFile)
        {
            var request = new CertificateRequest("CN=localhost", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName("localhost");
            names.AddIpAddress(IPAddress.Loopback);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            var certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            File.WriteAllText(pemFile, certificate.ExportCertificatePem() + "\n");
            return certificate;
        }

        private static void Serve(TcpClient client)
        {
            Session session = null;
            try
            {
                var network = client.GetStream();
                // The client's PRELOGIN options are read but never looked at, and encryption is
                // always switched on, where SQL Server weighs what the client asks for.
                Tds.ReadMessage(network, out var type);
                if (type != Tds.PreLogin)
                    return;
                Tds.SendMessage(network, Tds.Response, Tds.PreLoginResponse(), 4096);
                var wrapper = new PreLoginTlsStream(network);
                var tls = new SslStream(wrapper);
                // Only TLS 1.2 is offered, where SQL Server can negotiate other TLS versions.
                tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
                wrapper.HandshakeDone = true;

                var message = Tds.ReadMessage(tls, out type);
                if (type != Tds.Login7)
                    return;
                var login = Login.Parse(message);
                var packetSize = Math.Max(512, Math.Min(login.PacketSize, 32767));
                var w = new TokenWriter();
                var database = string.IsNullOrEmpty(login.Database) ? "master" : login.Database;
                if (!Logins.TryGetValue(login.UserName, out var password) || password != login.Password)
                    w.Error(18456, 1, 14, $"Login failed for user '{login.UserName}'.");
                else if (!_engine.DatabaseExists(database))
                    w.Error(4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
                else
                {
                    session = new Session { Spid = Interlocked.Increment(ref _lastSpid), Login = login, Database = database };
                    _engine.Attach(session);
                    lock (_engine.Sessions)
                        _engine.Sessions[session.Spid] = session;
                    w.EnvChange(1, database, "master");
                    w.Sized(0xE3, e =>
                    {
                        e.Byte(7);
                        e.Byte(Tds.Collation.Length);
                        e.Bytes(Tds.Collation);
                        e.Byte(0);
                    });
                    w.LoginAck();
                    w.EnvChange(4, packetSize.ToString(), "4096");
                }
                w.Done(0xFD, session == null ? 0x02 : 0, 0);
                Tds.SendMessage(tls, Tds.Response, w.ToArray(), packetSize);
                if (session == null)
                    return;

                while (true)
                {
                    message = Tds.ReadMessage(tls, out type);
                    Tds.SendMessage(tls, Tds.Response, Answer(session, type, message), packetSize);
                }
            }
            catch (Exception e) when (e is IOException || e is EndOfStreamException || e is AuthenticationException || e is ObjectDisposedException)
            {
                // the client went away
            }
            finally
            {
                if (session != null)
                {
                    lock (_engine.Sessions)
                        _engine.Sessions.Remove(session.Spid);
                    session.Connection?.Dispose();
                }
                client.Close();
            }
        }

        private static byte[] Answer(Session session, byte type, byte[] message)
        {
            var w = new TokenWriter();
            var rpc = type == Tds.Rpc;
            try
            {
                List<(ResultSet, long)> results;
                switch (type)
                {
                    case Tds.SqlBatch:
                        var text = Encoding.Unicode.GetString(message, BitConverter.ToInt32(message, 0), message.Length - BitConverter.ToInt32(message, 0));
                        session.Command = FirstWord(text);
                        results = _engine.Execute(session, text, new Dictionary<string, object>());
                        break;
                    case Tds.Rpc:
                        var request = RpcRequest.Parse(message);
                        session.Command = request.Parameters.Count > 0 && request.Name == "sp_executesql" ? FirstWord((string)request.Parameters[0].Value) : "EXECUTE";
                        results = _engine.Call(session, request);
                        break;
                    case Tds.Attention:
                        w.Done(0xFD, 0x20, 0);
                        return w.ToArray();
                    default:
                        // Request types other than a batch, an RPC or an attention get error 50000
                        // here. SQL Server also takes others, such as transaction manager
                        // requests.
                        throw new SqlError(50000, $"Request type {type} is not supported by the stand-in.");
                }
                for (var i = 0; i < results.Count; i++)
                {
                    var (set, count) = results[i];
                    if (set != null)
                        w.ResultSet(set);
                    w.Done(rpc ? 0xFF : 0xFD, 0x10 | (rpc || i < results.Count - 1 ? 0x01 : 0), count);
                }
            }
            catch (Exception e) when (!(e is IOException))
            {
                // A failure drops the results already built for this request and sends only the
                // error, where SQL Server would still send the result sets that came before it.
                w = new TokenWriter();
                w.Error(e is SqlError error ? error.Number : 50000, 1, 16, e.Message);
                w.Done(rpc ? 0xFF : 0xFD, 0x02 | (rpc ? 0x01 : 0), 0);
            }
            finally
            {
                session.Command = "AWAITING COMMAND";
                session.LastBatch = DateTime.Now;
            }
            if (rpc)
            {
                // The return status is always 0 and no output parameters come back, unlike SQL
                // Server, which reports the procedure's return value and its output values.
                w.Byte(0x79);
                w.Int(0);
                w.Done(0xFE, 0, 0);
            }
            return w.ToArray();
        }

        private static string FirstWord(string text)
        {
            return Regex.Match(text ?? "", @"^\s*(\w+)").Groups[1].Value.ToUpperInvariant();
        }
    }
}
