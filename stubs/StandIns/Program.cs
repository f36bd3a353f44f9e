// Stand-in for the launcher's servers, to try the launcher and run its tests on this machine.
// - The realm list web server, reached as an HTTP proxy: a GET of the realm list is answered
//   with stubs/realmlist.xml, read from the file on each request.
// - The auth and realm server (a game's server, not rebuilt): answers LauncherCore's $auth$,
//   $refresh$ and $login$ commands, with accounts from stubs/accounts.txt and realms from
//   stubs/realms.txt, on the port that realmlist.xml names in AuthServer.
// Usage: StandIns <stubs folder> <HTTP port>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using EchoesLauncher.Common;

namespace EchoesLauncher.StandIns
{
    public static class Program
    {
        private static readonly RSA ServerRsa = RSA.Create(2048);
        private static readonly List<RealmInfo> Realms = new List<RealmInfo>();
        private static string _folder;

        public static void Main(string[] args)
        {
            _folder = args[0];
            foreach (var fields in ReadRecords("realms.txt"))
            {
                Realms.Add(new RealmInfo
                {
                    Name = fields[0],
                    Host = fields[1],
                    MaxPlayers = int.Parse(fields[2]),
                    NumPlayers = int.Parse(fields[3]),
                    QueueLength = int.Parse(fields[4])
                });
            }

            var authServer = ReadRealmlist().AuthServer;
            Listen(int.Parse(args[1]), ServeRealmlist);
            Listen(int.Parse(authServer.Substring(authServer.IndexOf(':') + 1)), ServeAuth);
        }

        // Serves each connection on its own task, from a foreground thread that keeps the program running.
        private static void Listen(int port, Action<NetworkStream> serve)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    Task.Run(() =>
                    {
                        using (client)
                        using (var stream = client.GetStream())
                            serve(stream);
                    });
                }
            }).Start();
        }

        private static Realmlist ReadRealmlist()
        {
            using var reader = File.OpenRead(Path.Combine(_folder, "realmlist.xml"));
            return (Realmlist)new XmlSerializer(typeof(Realmlist)).Deserialize(reader);
        }

        private static void ServeRealmlist(NetworkStream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var request = reader.ReadLine() ?? string.Empty;
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }

            var status = "404 Not Found";
            var body = Array.Empty<byte>();
            if (request.StartsWith("GET ") && request.Split(' ')[1].EndsWith("/realmlist"))
            {
                status = "200 OK";
                body = File.ReadAllBytes(Path.Combine(_folder, "realmlist.xml"));
            }
            stream.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {status}\r\nContent-Type: text/xml\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
            stream.Write(body);
        }

        private static void ServeAuth(NetworkStream stream)
        {
            var reader = new BinaryReader(stream);
            var command = Encoding.ASCII.GetString(reader.ReadBytes(reader.ReadInt32())).Split('$', StringSplitOptions.RemoveEmptyEntries);
            switch (command[0])
            {
                case "auth":
                {
                    var key = ServerRsa.ExportParameters(false);
                    stream.Write(key.Modulus.Concat(key.Exponent).ToArray());
                    var refusal = CheckAccount(reader);
                    if (new Version(string.Join('.', command.Skip(1))) < ReadRealmlist().LatestLauncherVersion)
                        refusal = "BADVER";
                    lock (Realms)
                        Send(stream, refusal ?? string.Concat(Realms.Select(r => $"{r.Name};{r.Host};{r.MaxPlayers};{r.NumPlayers};{r.QueueLength};")));
                    break;
                }
                case "refresh":
                    lock (Realms)
                        Send(stream, string.Concat(command.Skip(1).Select(FindRealm).Select(r => r == null ? "0;0;0;" : $"{r.MaxPlayers};{r.NumPlayers};{r.QueueLength};")));
                    break;
                case "login":
                {
                    var realm = FindRealm(command[1]);
                    stream.Write(RandomNumberGenerator.GetBytes(32));
                    var refusal = CheckAccount(reader) ?? (realm == null || !realm.IsOnline ? "NOPE" : null);
                    if (refusal != null)
                    {
                        Send(stream, refusal);
                        break;
                    }

                    // Each message is read on its own, so a pause follows each one.
                    for (int place = realm.QueueLength - 1; place >= 0; place--)
                    {
                        Send(stream, $"QUEUE:{place}:{realm.QueueLength}");
                        Thread.Sleep(300);
                    }
                    lock (Realms)
                        realm.NumPlayers++;
                    stream.Write(RandomNumberGenerator.GetBytes(12));
                    break;
                }
            }
        }

        // Reads the RSA-encrypted user and password; null when they match an account that isn't banned.
        private static string CheckAccount(BinaryReader reader)
        {
            var details = new BinaryReader(new MemoryStream(ServerRsa.Decrypt(reader.ReadBytes(reader.ReadInt32()), RSAEncryptionPadding.Pkcs1)));
            var user = details.ReadString();
            var pass = details.ReadString();
            foreach (var fields in ReadRecords("accounts.txt"))
            {
                if (fields[0] == user && fields[1] == pass)
                    return fields.Length > 2 && fields[2] == "banned" ? "BANN" : null;
            }
            return "NOPE";
        }

        // The ';'-separated fields of each line of a data file in the stubs folder; '#' starts a comment line.
        private static IEnumerable<string[]> ReadRecords(string file)
            => File.ReadAllLines(Path.Combine(_folder, file)).Where(l => !l.StartsWith('#')).Select(l => l.Split(';'));

        private static RealmInfo FindRealm(string name) => Realms.FirstOrDefault(r => r.Name == name);

        private static void Send(NetworkStream stream, string message) => stream.Write(Encoding.ASCII.GetBytes(message));
    }
}
