/*
 * Drives the launcher's network work and starts the game client. FetchRealmlist must succeed
 * first, because every later call reads the patch server, FTP credentials or auth server address
 * from the Realmlist it loads. PatchData checks client files against an MD5 manifest fetched over
 * FTP, downloads mismatches into the temp folder that PrepareEnvironment empties, checks them
 * again and moves them into the client install. Authenticate, UpdateServerList and Login each open
 * a new TCP connection to the auth server and speak a length-prefixed, '$'-separated protocol.
 * Authenticate stores the server's RSA key and realm list, which the other two rely on, and
 * LaunchClient runs the client with the token from Login.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Xml.Serialization;

namespace EchoesLauncher.Common
{
    public class LauncherCore
    {
        private const string RealmlistUrl = "http://launcher.example/realmlist";
        private const string IniName = "UserPreferences.echoes.ini";

        /// <summary>
        /// Filled by Authenticate in the order the server lists realms; UpdateServerList matches
        /// counts to realms by that order.
        /// </summary>
        private List<RealmInfo> _realms = new List<RealmInfo>();

        public Realmlist Realmlist { get; private set; }

        public RSA ServerRsa { get; private set; }
        public IEnumerable<RealmInfo> AvailableRealms => _realms;

        /// <summary>
        /// The initializer reads the config file, or creates it, as soon as a LauncherCore is
        /// constructed.
        /// </summary>
        public LauncherConfig Config { get; private set; } = LauncherConfig.Load();

        public string CurrentLoginToken { get; private set; }
        public Process CurrentClientProcess { get; private set; }

        public string TempPath => Path.Combine(Path.GetTempPath(), "eoapatch");

        /// <summary>
        /// Sent to the auth server one field per component; 0.0.0 goes out as "$auth$0$0$0$".
        /// </summary>
        public Version Version = new Version("0.0.0");

        /// <summary>
        /// Deletes and recreates TempPath so PatchData starts with an empty staging folder. With no
        /// install location set, echoespatch is created relative to the current directory. It
        /// always returns true, and IO failures throw instead.
        /// </summary>
        public bool PrepareEnvironment()
        {
            SaveConfig();

            var echoesPatchPath = ToClientPath("echoespatch");
            if (!Directory.Exists(echoesPatchPath))
                Directory.CreateDirectory(echoesPatchPath);

            if (Directory.Exists(TempPath))
                Directory.Delete(TempPath, true);

            Directory.CreateDirectory(TempPath);

            return true;
        }

        /// <summary>
        /// A non-success status or any exception, malformed XML included, goes to errorReporter and
        /// gives false; Realmlist changes only when parsing succeeds.
        /// </summary>
        public async Task<bool> FetchRealmlist(Action<string> errorReporter)
        {
            try
            {
                using var httpClient = new HttpClient();
                var response = await httpClient.GetAsync(RealmlistUrl);
                if (!response.IsSuccessStatusCode)
                {
                    errorReporter($"Realmlist download request returned error code {response.StatusCode}!");
                    return false;
                }
                var downloadedRealmList = await response.Content.ReadAsStringAsync();

                var serializer = new XmlSerializer(typeof(Realmlist));
                using var reader = new StringReader(downloadedRealmList);

                Realmlist = (Realmlist)serializer.Deserialize(reader);
                return true;
            }
            catch (Exception e)
            {
                errorReporter(e.Message);
                return false;
            }
        }

        public async Task<bool> PatchData(Action<string> errorReporter, Action<long, long> progressReporter)
        {
            // Fetch the manifest.
            var manifestPath = Path.Combine(TempPath, "patch.manifest");
            // DownloadFile reads the FTP server and credentials from Realmlist, so this needs a
            // successful FetchRealmlist.
            if (!await DownloadFile("patch.manifest", manifestPath))
            {
                errorReporter("Couldn't download the patch manifest! The patch server might be down.");
                return false;
            }

            // The manifest is a dictionary.
            // Each entry is the relative path for the file to check.
            // Each value is the MD5 of the expected file.
            var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(manifestPath));

            Dictionary<string, Task<bool>> verifyTasks = new Dictionary<string, Task<bool>>();
            foreach ((var path, var hash) in manifest)
            {
                // Every path must resolve inside both the staging folder and the client folder;
                // the first one that doesn't stops the whole patch before anything is downloaded.
                if (!IsInsideFolder(TempPath, path) || !IsInsideFolder(Config.ClientInstallLocation, path))
                {
                    LogLastError($"Manifest entry points outside the client folder: {path}");
                    errorReporter($"Couldn't patch '{path}'!");
                    return false;
                }
                // Each hash check starts at once on the thread pool, so all files are checked
                // concurrently.
                verifyTasks.Add(path, VerifyFileHash(path, hash));
            }
            
            await Task.WhenAll(verifyTasks.Values);
            // A missing client file also lands here, because VerifyFileHash returns false for it.
            var brokenFiles = verifyTasks.Where(x => !x.Value.Result).ToArray();

            // Brute-force fix - re-download every file that differs!
            if (brokenFiles.Length > 0)
            {
                foreach (var file in brokenFiles)
                {
                    // Check if the subdir even exists first!
                    var subDirectory = Path.GetDirectoryName(Path.Combine(TempPath, file.Key));
                    if (!Directory.Exists(subDirectory))
                        Directory.CreateDirectory(subDirectory);
                }

                // The callbacks of every download add into these two shared totals, so
                // progressReporter sees sums over all files; files of 100 and 50 bytes give a
                // total size of 150 once both sizes are reported.
                long totalDataSize = 0, totalDownloaded = 0;
                Dictionary<string, Task<bool>> downloadTasks = new Dictionary<string, Task<bool>>();
                foreach (var file in brokenFiles)
                {
                    (var path, _) = file;
                    var localPath = Path.Combine(TempPath, path);
                    downloadTasks.Add(path, DownloadFile(path, localPath, size =>
                    {
                        totalDataSize += size;
                        progressReporter?.Invoke(totalDataSize, totalDownloaded);
                    }, downloaded =>
                    {
                        totalDownloaded += downloaded;
                        progressReporter?.Invoke(totalDataSize, totalDownloaded);
                    }));
                }

                await Task.WhenAll(downloadTasks.Values);

                foreach (var file in downloadTasks)
                {
                    (var path, var task) = file;

                    // The staged file is hashed again and compared with the manifest value as a
                    // base64 MD5 string, so manifest values must use that same 24-character form.
                    if (task.Result && CalculateHash(Path.Combine(TempPath, path)) == manifest[path])
                    {
                        var localPath = Path.Combine(TempPath, path);
                        var destPath = ToClientPath(path);
                        // When the client has no raw/en_gb folder, the path goes to raw/de, or
                        // failing that raw/fr, so "raw/en_gb/x" becomes "raw/de/x"; if neither
                        // exists it is left as is. Replace changes every "en_gb" in the full path,
                        // install location included.
                        if (destPath.Contains("en_gb"))
                        {
                            if (!Directory.Exists(Path.Combine(Config.ClientInstallLocation, "raw", "en_gb")))
                            {
                                // Check for other languages
                                if (Directory.Exists(Path.Combine(Config.ClientInstallLocation, "raw", "de")))
                                    destPath = destPath.Replace("en_gb", "de");
                                else if (Directory.Exists(Path.Combine(Config.ClientInstallLocation, "raw", "fr")))
                                    destPath = destPath.Replace("en_gb", "fr");
                            }
                        }

                        // File.Move with two arguments throws when the destination exists, so the
                        // old file is removed first.
                        if (File.Exists(destPath))
                            File.Delete(destPath);

                        try
                        {
                            // A file in a new subfolder needs its parent folder created before the
                            // move.
                            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destPath)));
                            File.Move(localPath, destPath);
                        }
                        catch (Exception e)
                        {
                            LogLastError($"Couldn't move downloaded file into destination: {localPath} -> {destPath}. {e.Message}");
                            errorReporter($"Couldn't patch '{path}'!");
                            return false;
                        }
                    }
                    else
                    {
                        // The first file that failed to download or still mismatches ends the run
                        // with false, and files later in the loop are not moved; DAT files get a
                        // reinstall message.
                        if (path.EndsWith(".dat"))
                        {
                            errorReporter($"Couldn't verify client DAT file '{path}'! You may need to reinstall the client.");
                            return false;
                        }
                        else
                        {
                            errorReporter($"Couldn't patch '{path}'!");
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// The auth address is "host:port"; "name:5000" gives host "name" and port 5000, and
        /// localhost replaces only the host and keeps the port.
        /// </summary>
        public async Task<bool> Authenticate(string username, string password, bool localhost, Action<string> errorReporter)
        {
            string server = Realmlist.AuthServer;
            var hostIndex = server.IndexOf(':');
            string host = localhost ? "127.0.0.1" : server.Substring(0, hostIndex);
            int port = int.Parse(server.Substring(hostIndex + 1));

            // Cleared before connecting, so a failed attempt leaves no realms from an earlier
            // login.
            _realms.Clear();

            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port);
                using var stream = client.GetStream();
                // After the version is sent, the server replies with a 256-byte modulus and a
                // 3-byte exponent, which make up a 2048-bit RSA public key.
                await SendServerCommand(stream, "auth", Version.ToString().Split('.'));

                var modulus = new byte[256];
                await stream.ReadExactlyAsync(modulus, 0, modulus.Length);

                var exponent = new byte[3];
                await stream.ReadExactlyAsync(exponent, 0, exponent.Length);

                ServerRsa = RSA.Create();
                var param = new RSAParameters {Modulus = modulus, Exponent = exponent};
                ServerRsa.ImportParameters(param);

                using (var combinedDetails = new MemoryStream())
                using (var writer = new BinaryWriter(combinedDetails))
                {
                    // BinaryWriter writes each string as a length prefix followed by UTF-8 bytes.
                    // PKCS#1 v1.5 padding with a 2048-bit key fits at most 245 bytes, so longer
                    // credentials throw and are reported as a connection failure.
                    writer.Write(username);
                    writer.Write(password);

                    var encrypted =
                        ServerRsa.Encrypt(combinedDetails.ToArray(), RSAEncryptionPadding.Pkcs1);

                    await SendServerData(stream, encrypted);
                }

                var serverlist = new byte[1024];
                // A single read of up to 1024 bytes is taken as the whole reply, either a status
                // word or the realm list.
                var serversize = await stream.ReadAsync(serverlist, 0, serverlist.Length);
                var serverString = Encoding.ASCII.GetString(serverlist, 0, serversize);

                if (serverString == "NOPE")
                {
                    errorReporter("Authentication failed");
                    return false;
                }
                else if (serverString == "BANN")
                {
                    errorReporter("This account has been banned");
                    return false;
                }
                else if (serverString == "BADVER")
                {
                    errorReporter("Launcher out of date. Restart the launcher (from Start menu) to update it");
                    return false;
                }

                // The realm list comes in groups of five ';'-separated fields: name, host, max
                // players, current players and queue length, so "A;h:1;100;20;0" adds one realm. A
                // non-numeric count throws and is reported as a connection failure.
                var split = serverString.Split(';', StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < split.Length; i += 5)
                {
                    _realms.Add(new RealmInfo
                    {
                        Name = split[i],
                        Host = split[i + 1],
                        MaxPlayers = int.Parse(split[i + 2]),
                        NumPlayers = int.Parse(split[i + 3]),
                        QueueLength = int.Parse(split[i + 4])
                    });
                }
            }
            catch (Exception)
            {
                errorReporter("Couldn't connect to the authentication service!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends the current realm names and reads back three counts per realm in the same order,
        /// applied by index to _realms. For "100;20;0;80;80;3" the first realm gets 100/20/0 and
        /// the second 80/80/3, which makes it IsFull. Failures return false without calling any
        /// reporter.
        /// </summary>
        public async Task<bool> UpdateServerList(bool localhost)
        {
            string server = Realmlist.AuthServer;
            var hostIndex = server.IndexOf(':');
            string host = localhost ? "127.0.0.1" : server.Substring(0, hostIndex);
            int port = int.Parse(server.Substring(hostIndex + 1));

            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port);
                using var stream = client.GetStream();
                await SendServerCommand(stream, "refresh", AvailableRealms.Select(x => x.Name).ToArray());

                var serverlist = new byte[1024];
                var serversize = await stream.ReadAsync(serverlist, 0, serverlist.Length);
                var serverString = Encoding.ASCII.GetString(serverlist, 0, serversize);

                var split = serverString.Split(';', StringSplitOptions.RemoveEmptyEntries);
                var realmIndex = 0;
                for (int i = 0; i < split.Length;)
                {
                    _realms[realmIndex].MaxPlayers = int.Parse(split[i]);
                    _realms[realmIndex].NumPlayers = int.Parse(split[i + 1]);
                    _realms[realmIndex].QueueLength = int.Parse(split[i + 2]);

                    i += 3;
                    realmIndex++;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Encrypts with the ServerRsa key from Authenticate; without it, encryption throws and is
        /// reported as "Error connecting to game server."
        /// </summary>
        public async Task<bool> Login(string username, string password, string realmName, bool localhost, Action<string> errorReporter, Action<int, int> loginQueueHandler)
        {
            string server = Realmlist.AuthServer;
            var hostIndex = server.IndexOf(':');
            string host = localhost ? "127.0.0.1" : server.Substring(0, hostIndex);
            int port = int.Parse(server.Substring(hostIndex + 1));

            try
            {
                using var client = new TcpClient();
                await client.ConnectAsync(host, port);
                using var stream = client.GetStream();
                await SendServerCommand(stream, "login", realmName);

                var modulus = new byte[32];
                await stream.ReadAsync(modulus, 0, modulus.Length);

                using (var combinedDetails = new MemoryStream())
                using (var writer = new BinaryWriter(combinedDetails))
                {
                    writer.Write(username);
                    writer.Write(password);

                    var encrypted =
                        ServerRsa.Encrypt(combinedDetails.ToArray(), RSAEncryptionPadding.Pkcs1);

                    await SendServerData(stream, encrypted);
                }

                byte[] token;
                // Several messages may come before the token. "NOPE" or "BANN" end with false,
                // "QUEUE:X:Y" passes X and Y to loginQueueHandler and keeps waiting, and any other
                // reply that is not taken as a token ends with a service error.
                while (true)
                {
                    token = new byte[32];
                    var size = await stream.ReadAsync(token, 0, token.Length);

                    var serverString = Encoding.ASCII.GetString(token, 0, size);
                    // A read of exactly 12 bytes that starts with neither status word is taken as
                    // the session token.
                    if (size == 12 && !serverString.StartsWith("NOPE") && !serverString.StartsWith("QUEUE"))
                    {
                        // Must be the token, actually.
                        break;
                    }

                    if (serverString.StartsWith("NOPE"))
                    {
                        errorReporter("Access to game server denied.");
                        return false;
                    }
                    else if (serverString.StartsWith("BANN"))
                    {
                        errorReporter("This account has been banned.");
                        return false;
                    }

                    // This is a string of format "QUEUE:X:Y", where X and Y are the integer queue status and length.
                    if (serverString.StartsWith("QUEUE"))
                    {
                        var split = serverString.Split(':', StringSplitOptions.RemoveEmptyEntries);
                        // A queue message without exactly three parts skips the handler call but
                        // still keeps waiting.
                        if (split.Length == 3)
                        {
                            loginQueueHandler(int.Parse(split[1]), int.Parse(split[2]));
                        }
                        continue;
                    }

                    errorReporter("Authentication service error.");
                    return false;
                }
                // The 12 token bytes become a 16-character base64 string.
                CurrentLoginToken = Convert.ToBase64String(token, 0, 12);
            }
            catch (Exception)
            {
                errorReporter("Error connecting to game server.");
                return false;
            }
            return true;
        }

        public void LaunchClient(string user, string token, string host, string language, Action exitCallback = null)
        {
            // The chat server is the game host with its port swapped, 9411 to 9911 or 10411 to
            // 10911; "h:9411" becomes "h:9911", and any other port passes through unchanged.
            string chatHost = host;
            chatHost = chatHost.Replace(":9411", ":9911"); // game port
            chatHost = chatHost.Replace(":10411", ":10911"); // old game port
            // The preferences file goes in Documents\The Lord of the Rings Online when that folder
            // exists, and otherwise in the current working directory.
            var iniPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "The Lord of the Rings Online");
            if (!Directory.Exists(iniPath))
                iniPath = Path.Combine(Directory.GetCurrentDirectory(), IniName);
            else
                iniPath = Path.Combine(iniPath, IniName);

            CurrentClientProcess = new Process();
            CurrentClientProcess.StartInfo.WorkingDirectory = Config.ClientInstallLocation;
            CurrentClientProcess.StartInfo.FileName = ToClientPath("lotroclient.exe");
            // ArgumentList passes each value as its own argument, so paths with spaces need no
            // quoting; null values become empty strings so each flag still has a value after it.
            foreach (var argument in new[] { "-a", user, "-z", token, "-h", host, "--chatserver", chatHost, "--language", language, "--rodat", "on", "--prefs", iniPath, "--supporturl", "http://support.example/?src=client", "--bugurl", "http://support.example/?src=client" })
                CurrentClientProcess.StartInfo.ArgumentList.Add(argument ?? string.Empty);
            CurrentClientProcess.Start();
            if (exitCallback != null)
            {
                CurrentClientProcess.EnableRaisingEvents = true; // Fix for the "exit" event not firing the first time!
                CurrentClientProcess.Exited += (s, e) => { exitCallback(); };
            }
        }

        public void SaveConfig() => Config.Save();

        public async Task<bool> DownloadFile(string path, string localPath, Action<long> reportFileSize = null, Action<long> reportDownloadedBytes = null)
        {
            // Download directly from the patch source.
            try
            {
                var request = (FtpWebRequest)WebRequest.Create($"ftp://{Realmlist.PatchServer}/{path}");
                request.Credentials = new NetworkCredential(Realmlist.PatchUser, Realmlist.PatchPass);
                request.Method = WebRequestMethods.Ftp.DownloadFile;
                // KeepAlive and a shared ConnectionGroupName let concurrent downloads reuse FTP
                // connections within that group.
                request.KeepAlive = true;
                request.ConnectionGroupName = "Echoes Patch";

                var response = await request.GetResponseAsync();
                reportFileSize?.Invoke(response.ContentLength);

                using (var ftpStream = response.GetResponseStream())
                using (var fileStream = File.Create(localPath))
                {
                    // Each call allocates its own 8 MiB buffer, so concurrent downloads each hold
                    // one.
                    byte[] buffer = new byte[8 * 1024 * 1024];
                    int read;
                    while ((read = await ftpStream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        fileStream.Write(buffer, 0, read);
                        reportDownloadedBytes?.Invoke(read);
                    }
                }
            }
            catch (Exception ex)
            {
                LogLastError(ex.ToString());
                return false;
            }

            if (!File.Exists(localPath))
            {
                LogLastError($"Downloaded file not found: {localPath}");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs on the thread pool so PatchData can await many checks together; a missing file
        /// gives false.
        /// </summary>
        private Task<bool> VerifyFileHash(string file, string expectedHash) => Task.Run(() =>
        {
            var localPath = ToClientPath(file);
            if (!File.Exists(localPath)) return false;
            return CalculateHash(localPath) == expectedHash;
        });

        /// <summary>
        /// The 16-byte MD5 digest becomes a 24-character base64 string, the form PatchData compares
        /// against the manifest.
        /// </summary>
        private static string CalculateHash(string filename)
        {
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(filename))
                return Convert.ToBase64String(md5.ComputeHash(stream));
        }

        /// <summary>
        /// Frames the data as a 4-byte little-endian length followed by the payload, sent in one
        /// write; 10 bytes of data go out as 14 bytes starting 0A 00 00 00.
        /// </summary>
        private static async Task SendServerData(NetworkStream stream, byte[] data)
        {
            var bytes = new byte[sizeof(int) + data.Length];
            using (var innerStream = new MemoryStream(bytes))
            using (var writer = new BinaryWriter(innerStream))
            {
                writer.Write(data.Length);
                writer.Write(data);
            }
            await stream.WriteAsync(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// Builds "$command$arg1$...$", so "refresh" with realms "A" and "B" becomes
        /// "$refresh$A$B$", and no arguments give "$refresh$". ASCII encoding turns non-ASCII
        /// characters into '?'.
        /// </summary>
        private static async Task SendServerCommand(NetworkStream stream, string command, params string[] args)
        {
            var s = $"${command}";
            foreach (var arg in args)
                s += $"${arg}";
            s += $"$";

            var data = Encoding.ASCII.GetBytes(s);
            await SendServerData(stream, data);
        }

        /// <summary>
        /// With no install location set, paths stay relative and resolve against the current
        /// directory.
        /// </summary>
        private string ToClientPath(string relativePath)
            => string.IsNullOrEmpty(Config.ClientInstallLocation) ? relativePath : Path.Combine(Config.ClientInstallLocation, relativePath);

        /// <summary>
        /// Path.GetFullPath resolves ".." segments, so with base "C:\Game" the path "..\x" becomes
        /// "C:\x" and fails. A rooted relativePath replaces the base in Path.Combine and is judged
        /// by its own location, and the comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath))
                return false;
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            var fullPath = Path.GetFullPath(Path.Combine(basePath, relativePath));
            // The trailing separator stops a sibling such as "C:\Game2" from matching base
            // "C:\Game"; a path equal to the base itself also fails.
            var prefix = basePath.EndsWith(Path.DirectorySeparatorChar.ToString()) ? basePath : basePath + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Appends one timestamped line to error.log in the client folder, or in the current
        /// directory when no install location is set.
        /// </summary>
        private void LogLastError(string error) => File.AppendAllText(ToClientPath("error.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}: {error}{Environment.NewLine}");
    }
}
