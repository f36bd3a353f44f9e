using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EchoesLauncher.Common;
using Xunit;

namespace EchoesLauncher.Tests
{
    // Runs against the stand-ins that stubs/run.sh starts; the tests share one config folder, so they run in order.
    public class LauncherCoreTests
    {
        /// <summary>
        /// Computed once for the whole test process and used both to build expected values and as
        /// the source of client copies.
        /// </summary>
        private static readonly string StubsFolder = FindStubsFolder();
        /// <summary>
        /// xUnit builds a new instance for each test, so each test starts with an empty list;
        /// `_errors.Add` is handed to LauncherCore as its error callback.
        /// </summary>
        private readonly List<string> _errors = new List<string>();

        /// <summary>
        /// A static constructor runs before the class is first used, so the variable is set before
        /// any LauncherCore loads or saves its config.
        /// </summary>
        static LauncherCoreTests()
        {
            // LauncherConfig keeps its file under the local application data folder, here a new one.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("eoa-config").FullName);
        }

        [Fact]
        public async Task FetchRealmlistReadsTheServersRealmlist()
        {
            var core = new LauncherCore();

            Assert.True(await core.FetchRealmlist(_errors.Add));

            Assert.Empty(_errors);
            Assert.Equal("127.0.0.1:2121", core.Realmlist.PatchServer);
            Assert.Equal("patcher", core.Realmlist.PatchUser);
            Assert.Equal("patchpass", core.Realmlist.PatchPass);
            Assert.Equal("127.0.0.1:9400", core.Realmlist.AuthServer);
            Assert.Equal(new Version(1, 0, 0), core.Realmlist.LatestLauncherVersion);
        }

        [Fact]
        public async Task FetchRealmlistReportsAServerError()
        {
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint when
            // the proxy is built.
            using var server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            var answer = Task.Run(async () =>
            {
                using var client = await server.AcceptTcpClientAsync();
                using var stream = client.GetStream();
                // One read takes in the request without parsing it; the reply is the same 503
                // whatever was asked.
                await stream.ReadAsync(new byte[4096]);
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 503 Service Unavailable\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"));
            });
            // DefaultProxy is process-wide, so it is restored in the finally block; otherwise
            // later tests would keep reaching this short-lived listener.
            var proxy = HttpClient.DefaultProxy;
            HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}");
            try
            {
                var core = new LauncherCore();

                Assert.False(await core.FetchRealmlist(_errors.Add));
                Assert.Equal("Realmlist download request returned error code ServiceUnavailable!", Assert.Single(_errors));
                Assert.Null(core.Realmlist);
            }
            finally
            {
                HttpClient.DefaultProxy = proxy;
            }
            // Awaiting the fake server last surfaces any exception it threw, after the assertions
            // have run.
            await answer;
        }

        [Fact]
        public async Task PatchDataBringsEveryManifestFileUpToDate()
        {
            var core = await StartLauncher();

            Assert.True(await core.PatchData(_errors.Add, null));

            Assert.Empty(_errors);
            // The manifest maps each relative path to the Base64 MD5 of its content, and every
            // installed file must hash to that value.
            var manifest = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(StubsFolder, "patch", "patch.manifest")));
            foreach (var (path, hash) in manifest)
                Assert.Equal(hash, Convert.ToBase64String(MD5.HashData(File.ReadAllBytes(Path.Combine(core.Config.ClientInstallLocation, path)))));
        }

        [Fact]
        public async Task PatchDataReportsAFileThePatchServerLacks()
        {
            var core = await StartLauncher();
            // Only the client install has this file; once it differs, nothing can mend it.
            File.WriteAllText(Path.Combine(core.Config.ClientInstallLocation, "client_cell_1.dat"), "damaged");

            Assert.False(await core.PatchData(_errors.Add, null));

            Assert.Equal("Couldn't verify client DAT file 'client_cell_1.dat'! You may need to reinstall the client.", Assert.Single(_errors));
        }

        [Fact]
        public async Task PatchDataInstallsNoDownloadThatDiffersFromTheManifest()
        {
            var core = await StartLauncher();
            // This folder's readme.txt is cut short of the one its manifest names.
            core.Realmlist.PatchServer += "/altered";

            Assert.False(await core.PatchData(_errors.Add, null));

            Assert.Equal("Couldn't patch 'readme.txt'!", Assert.Single(_errors));
            // The download that fails the check must not be written to the install at all.
            Assert.False(File.Exists(Path.Combine(core.Config.ClientInstallLocation, "readme.txt")));
        }

        [Fact]
        public async Task AuthenticateListsTheRealmsOfAKnownAccount()
        {
            var core = await StartLauncher();

            Assert.True(await core.Authenticate("tester", "secret", false, _errors.Add));

            Assert.Empty(_errors);
            var expected = File.ReadAllLines(Path.Combine(StubsFolder, "realms.txt")).Where(l => !l.StartsWith('#')).Select(l => l.Split(';')).ToArray();
            Assert.Equal(expected.Select(r => r[0]), core.AvailableRealms.Select(r => r.Name));
            Assert.Equal(expected.Select(r => r[1]), core.AvailableRealms.Select(r => r.Host));
            Assert.Equal(expected.Select(r => int.Parse(r[2])), core.AvailableRealms.Select(r => r.MaxPlayers));
            Assert.Equal(expected.Select(r => int.Parse(r[4])), core.AvailableRealms.Select(r => r.QueueLength));
            Assert.Equal(new[] { true, true, false }, core.AvailableRealms.Select(r => r.IsOnline));
        }

        [Fact]
        public async Task AuthenticateRefusesAWrongPasswordABannedAccountAndAnOldLauncher()
        {
            var core = await StartLauncher();

            Assert.False(await core.Authenticate("tester", "wrong", false, _errors.Add));
            Assert.False(await core.Authenticate("outlaw", "secret", false, _errors.Add));
            core.Version = new Version(0, 9, 0, 0);
            Assert.False(await core.Authenticate("tester", "secret", false, _errors.Add));

            Assert.Equal(new[]
            {
                "Authentication failed",
                "This account has been banned",
                "Launcher out of date. Restart the launcher (from Start menu) to update it"
            }, _errors);
            // None of the three failed calls may leave realms behind.
            Assert.Empty(core.AvailableRealms);
        }

        [Fact]
        public async Task UpdateServerListShowsAPlayerWhoLoggedIn()
        {
            var core = await StartLauncher();
            Assert.True(await core.Authenticate("tester", "secret", false, _errors.Add));
            // Relies on Northdown being the first realm in realms.txt, since the count is read
            // from First().
            var before = core.AvailableRealms.First().NumPlayers;

            Assert.True(await core.Login("tester", "secret", "Northdown", false, _errors.Add, (place, length) => { }));
            Assert.True(await core.UpdateServerList(false));

            Assert.Empty(_errors);
            Assert.Equal(before + 1, core.AvailableRealms.First().NumPlayers);
        }

        [Fact]
        public async Task LoginReportsTheQueueThenGetsAToken()
        {
            var core = await StartLauncher();
            Assert.True(await core.Authenticate("tester", "secret", false, _errors.Add));
            var queue = new List<(int, int)>();

            Assert.True(await core.Login("tester", "secret", "Greyfell", false, _errors.Add, (place, length) => queue.Add((place, length))));

            Assert.Empty(_errors);
            Assert.Equal(new[] { (1, 2), (0, 2) }, queue);
            Assert.Equal(12, Convert.FromBase64String(core.CurrentLoginToken).Length);
        }

        [Fact]
        public async Task LoginRefusesAnOfflineRealm()
        {
            var core = await StartLauncher();
            Assert.True(await core.Authenticate("tester", "secret", false, _errors.Add));

            Assert.False(await core.Login("tester", "secret", "Stillwater", false, _errors.Add, (place, length) => { }));

            Assert.Equal("Access to game server denied.", Assert.Single(_errors));
            Assert.Null(core.CurrentLoginToken);
        }

        [Fact]
        public async Task LaunchClientStartsTheClientWithTheLoginAndCallsBackOnExit()
        {
            var core = new LauncherCore();
            core.Config.ClientInstallLocation = CopyClient();
            var exited = new TaskCompletionSource();

            core.LaunchClient("tester", "dG9rZW4=", "127.0.0.1:9411", "en_gb", exited.SetResult);

            // Bounds the wait: if the exit callback never fires, WaitAsync throws a
            // TimeoutException instead of hanging the run.
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(30));
            var arguments = File.ReadAllLines(Path.Combine(core.Config.ClientInstallLocation, "args.txt"));
            // Only the first ten lines are compared, in order; any lines after them are ignored.
            Assert.Equal(new[] { "-a", "tester", "-z", "dG9rZW4=", "-h", "127.0.0.1:9411", "--chatserver", "127.0.0.1:9911", "--language", "en_gb" }, arguments.Take(10));
        }

        [Fact]
        public void ConfigSurvivesSaveAndANewLauncher()
        {
            var core = new LauncherCore();
            core.Config.SavedLogins.Add(new LauncherConfig.LoginInfo { User = "tester", Pass = "secret" });
            core.Config.SelectedUser = "tester";
            core.Config.SelectedServer = "Greyfell";
            core.Config.SaveUserNames = false;
            core.Config.SavePasswords = true;

            // The saved file lands under the temporary XDG_DATA_HOME, which every test in the
            // process shares.
            core.SaveConfig();
            // A new LauncherCore must read back from the file what the first one saved.
            var config = new LauncherCore().Config;

            var login = Assert.Single(config.SavedLogins);
            Assert.Equal(("tester", "secret"), (login.User, login.Pass));
            Assert.Equal("tester", config.SelectedUser);
            Assert.Equal("Greyfell", config.SelectedServer);
            Assert.False(config.SaveUserNames);
            Assert.True(config.SavePasswords);
        }

        // As the main window starts: the realm list fetched, a client install chosen, the environment prepared.
        private async Task<LauncherCore> StartLauncher()
        {
            var core = new LauncherCore { Version = new Version(1, 0, 0, 0) };
            Assert.True(await core.FetchRealmlist(_errors.Add));
            core.Config.ClientInstallLocation = CopyClient();
            Assert.True(core.PrepareEnvironment());
            return core;
        }

        private static string CopyClient()
        {
            var source = Path.Combine(StubsFolder, "client");
            // Each call makes a fresh temporary copy, so a test that damages or patches files
            // cannot affect another test.
            var target = Directory.CreateTempSubdirectory("eoa-client").FullName;
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                // Keeps each file's relative path so subfolders are rebuilt, and its folder is
                // created before the copy.
                var copy = Path.Combine(target, Path.GetRelativePath(source, file));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return target;
        }

        private static string FindStubsFolder()
        {
            var folder = AppContext.BaseDirectory;
            // Climbs parent folders from the test binaries until one of them holds a stubs folder.
            while (!Directory.Exists(Path.Combine(folder, "stubs")))
                folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, "stubs");
        }
    }
}
