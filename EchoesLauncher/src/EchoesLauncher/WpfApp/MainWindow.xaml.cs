/*
 * Drives a game launcher window through a fixed sequence. On load it prepares the embedded news
 * browser and the client install folder, fetches the realm list, self-updates through an installer
 * package when a newer launcher version is listed, patches client data, then shows the login
 * controls. After authentication the view switches to a realm list that a ten-second timer
 * refreshes, and Play logs into the chosen realm and starts the game client with a token. The
 * single LauncherCore instance carries config, realms and login state between these steps, and all
 * progress and errors go through one status text box.
 */
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using System.Collections.ObjectModel;
using EchoesLauncher.Common;

namespace EchoesLauncher.WpfApp
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared by every step and handed to the settings window, so config edits made there are
        /// seen here.
        /// </summary>
        private readonly LauncherCore _launcher = new ();
        /// <summary>
        /// Per-user browser data folder under the system temp directory; it is wiped at each
        /// startup so the news view begins with empty browser data.
        /// </summary>
        private readonly String _webTempPath = Path.Combine(Path.GetTempPath(), "eoa_web");
        /// <summary>
        /// Backing list bound as the realm list's ItemsSource, so adding or clearing items updates
        /// the view directly.
        /// </summary>
        private readonly ObservableCollection<ServerItem> _servers = new();
        /// <summary>
        /// Passed to authenticate, realm-list refresh and realm login calls to choose local
        /// authentication.
        /// </summary>
        private bool _useLocalAuth = false;
        /// <summary>
        /// When true, PatchClient returns success without verifying or downloading client content.
        /// </summary>
        private bool _skipDataPatch = false;
        /// <summary>
        /// Null whenever realm selection is not active; stopping and nulling it is what tells a
        /// pending refresh to drop its result.
        /// </summary>
        private DispatcherTimer? _serverRefreshTimer;

        /// <summary>
        /// One row of the realm list. Name is the key used to find the matching realm in
        /// AvailableRealms again, so realm names are assumed unique.
        /// </summary>
        public class ServerItem
        {
            public string Name { get; set; } = string.Empty;
            public string Status { get; set; } = string.Empty;
            public bool IsOnline { get; set; }
            public bool IsFull { get; set; }
        }

        public Version AppVersion { get { return _launcher.Version; } }
        public String AppVersionString { get { return "" + AppVersion.Major + "." + AppVersion.Minor + "." + AppVersion.Build; } }

        public MainWindow()
        {
            // The version must be set before InitializeComponent because the window title below is
            // built from it.
            _launcher.Version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version("0.0.0-DEV");

            InitializeComponent();
            Title = "Echoes of Angmar Launcher [" + AppVersionString + "]";
            
            // Hides login and realm controls until the loading sequence in MainWindow_Loaded
            // reaches the login step.
            SetDisplayStartupState();
        }

        private void LauncherWindow_Closed(object? sender, EventArgs e)
        {
            // Stops the realm refresh timer so no tick fires after the window has closed.
            StopCheckingServerStatus();
        }

        private void MainWindow_Reopen()
        {
            LauncherWindow.Show();
            SetDisplayStartupState();
            EnterLoginState();
        }

        /// <summary>
        /// Each step gates the next: a failed startup, realm list download or client patch leaves
        /// the window on the error message, and a started launcher update ends the process before
        /// login is reached.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            if (!await StartupLauncher())
            {
                return;
            }

            DisplayStatus("Downloading realmlist...");
            if (!await _launcher.FetchRealmlist(DisplayStatusError))
            {
                return;
            }

            // A true result means an update was started, so nothing further runs.
            if (await PatchLauncher())
            {
                return;
            }

            if (!await PatchClient())
            {
                return;
            }
            
            EnterLoginState();
        }

        private async Task<bool> StartupLauncher()
        {
            // Delete temp web content folder
            if (Directory.Exists(_webTempPath))
                Directory.Delete(_webTempPath, true);

            // initializing browser content folder in the temp directory
            CoreWebView2Environment webView2Environment = await CoreWebView2Environment.CreateAsync(userDataFolder: _webTempPath);
            // CoreWebView2 only exists once this completes, so the settings below must come after
            // it.
            await NewsWebBrowser.EnsureCoreWebView2Async(webView2Environment);

            // disable browser accelerator keys and right-click context menus
            NewsWebBrowser.CoreWebView2.Settings.AreBrowserAcceleratorKeysEnabled = false;
            NewsWebBrowser.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;

            // load startup website url
            NewsWebBrowser.Source = new Uri("https://game-portal.example/launcher/news.html");
            // May block on dialogs or end the process if the user cancels the folder picker; see
            // ObtainClientInstallPath.
            _launcher.Config.ClientInstallLocation = ObtainClientInstallPath();
            
            if (!_launcher.PrepareEnvironment()) {
                DisplayStatusError("Failed to initialize the launcher.");
                return false;
            }

            await Task.Delay(1000);

            return true;
        }

        private async Task<bool> PatchLauncher()
        {
            // The updater runs only when the realm list advertises a strictly newer launcher
            // version than this assembly's.
            if (_launcher.Realmlist.LatestLauncherVersion > _launcher.Version)
            {
                var downloadLocation = Path.Combine(_launcher.TempPath, "EchoesLauncherUpdater.msi");

                // Removes a leftover package from an earlier run so the download writes a fresh
                // file.
                if (File.Exists(downloadLocation)) {
                   File.Delete(downloadLocation); 
                }

                DisplayStatus("Downloading launcher update...");
                // Totals are accumulated across callbacks, so the status shows bytes received so
                // far rather than the size of the last chunk.
                long totalDataSize = 0;
                long totalDownloaded = 0;
                if (!await _launcher.DownloadFile("EchoesLauncherUpdater.msi", downloadLocation, 
                    (long totalSize) =>
                    {
                        totalDataSize += totalSize;
                    }, 
                    (long downloaded) =>
                    {
                        totalDownloaded += downloaded;
                        DisplayStatus("Downloading launcher update (" + FormatFileSize(totalDownloaded) + ")...");
                    }))
                {
                    MessageBox.Show("Couldn't download launcher update package!", "Launcher Update", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                DisplayStatus("Patching launcher...");

                // The installer is pointed at the current working directory and the restarted
                // executable path is built from it, so the launcher is expected to run from its
                // own folder.
                var currentdir = Environment.CurrentDirectory;
                var exename = AppDomain.CurrentDomain.FriendlyName;

                // The batch file runs the installer, then starts the launcher again from the same
                // folder, and closes its console window.
                var batchcontent = $"msiexec /i \"{downloadLocation}\" INSTALLFOLDER=\"{currentdir}\"\n" +
                                   $"cd \"{currentdir}\" \n" +
                                   $"\"{Path.Combine(currentdir, exename)}.exe\" \n" +
                                   $"Exit \n";
                
                File.WriteAllText(Path.Combine(_launcher.TempPath, "update.bat"), batchcontent);

                MessageBox.Show("The launcher will now close to perform an update.", "Launcher Update", MessageBoxButton.OK, MessageBoxImage.Information);
                Process.Start(new ProcessStartInfo
                {
                    FileName = Path.Combine(_launcher.TempPath, "update.bat"),
                    WorkingDirectory = _launcher.TempPath,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Minimized
                });
                
                // The launcher must exit so the installer can replace its files; the batch file
                // restarts it afterwards.
                Environment.Exit(0);
                return true;
            }

            return false;
        }

        private async Task<bool> PatchClient()
        {
            if (_skipDataPatch)
            {
                return true;
            }

            DisplayStatus("Verifying local content...");
            // The progress callback is marshalled to the UI thread with Dispatcher.Invoke before
            // touching the status box, and only the downloaded byte count is shown.
            if(!await _launcher.PatchData(DisplayStatusError, (long total, long downloaded) => Dispatcher.Invoke(() =>
            {
                DisplayStatus("Patching local content (" + FormatFileSize(downloaded) + " downloaded)");
            })))
            {
                return false;
            }

            return true;
        }

        private void SetDisplayStartupState()
        {
            ClearStatus();
            ShowLoginControls(false);
            ShowRealmSelectionControls(false);
        }

        /// <summary>
        /// Rebuilds the saved-user drop-down from config each time, so entries added or removed
        /// after a login show up here.
        /// </summary>
        private void EnterLoginState()
        {
            LoginsComboBox.Items.Clear();
            _launcher.Config.SavedLogins.ForEach(r => LoginsComboBox.Items.Add(r.User));

            // A remembered user is preselected only if it is still in the saved list; when
            // SelectedUser is set but missing, nothing is selected. With no remembered user the
            // first saved login is chosen.
            if (!string.IsNullOrEmpty(_launcher.Config.SelectedUser)) 
            {
                var pos = _launcher.Config.SavedLogins.FindIndex(x => x.User == _launcher.Config.SelectedUser);
                if (pos >= 0)
                {
                    LoginsComboBox.SelectedIndex = pos;
                }
            }
            else if(_launcher.Config.SavedLogins.Count > 0)
            {
                LoginsComboBox.SelectedIndex = 0;
            }

            SetDisplayLoginState();
            RefreshLoginButtonState();
        }

        private void UpdateSavedPassword()
        {
            // An empty list or empty text clears the password box so a stale password is not kept
            // for a different name.
            if(LoginsComboBox.Items.Count < 1 || string.IsNullOrEmpty(LoginsComboBox.Text))
            {
                CurrentPasswordBox.Password = "";
                return;
            }

            // The password comes from the saved entry whose user matches the combo box text
            // exactly.
            var loginInfo = _launcher.Config.SavedLogins.Where(r => r.User == LoginsComboBox.Text).FirstOrDefault();
            CurrentPasswordBox.Password = loginInfo.Pass;
        }

        private void RefreshLoginButtonState()
        {
            // Login is only possible with both a user name and a password present.
            LoginButton.IsEnabled = !string.IsNullOrEmpty(CurrentPasswordBox.Password) && !string.IsNullOrEmpty(LoginsComboBox.Text);
        }

        /// <summary>
        /// Typing or selecting a user name fills in that user's saved password before the button
        /// state is checked.
        /// </summary>
        private void LoginsComboBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            UpdateSavedPassword();
            RefreshLoginButtonState();
        }

        private void CurrentPasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            RefreshLoginButtonState();
        }

        private async void LoginButton_Click(object sender, RoutedEventArgs e)
        {
            DisplayStatus("Logging in...");
            // Disabled first so repeated clicks cannot start a second authentication while this
            // one awaits.
            LoginButton.IsEnabled = false;

            var username = LoginsComboBox.Text;
            var pass = CurrentPasswordBox.Password;

            if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(pass))
            {
                DisplayStatusError("Enter your user name and password!");
                return;
            }

            // On failure the error text comes from the callback and the button is re-enabled for
            // another try.
            if (!await _launcher.Authenticate(username, pass, _useLocalAuth, DisplayStatusError))
            {
                LoginButton.IsEnabled = true;
                return;
            }

            // Store in config and in dropdown list
            _launcher.Config.SavedLogins.RemoveAll(x => x.User == username);
            _launcher.Config.SelectedUser = string.Empty;

            if (_launcher.Config.SaveUserNames)
            {
                _launcher.Config.SavedLogins.Add(new LauncherConfig.LoginInfo { User = username, Pass = _launcher.Config.SavePasswords ? pass : String.Empty});
                _launcher.Config.SelectedUser = username;
                _launcher.SaveConfig();
            }

            // With no realms to show, the user is returned to the login view with an error instead
            // of an empty realm list.
            if(_launcher.AvailableRealms.Count() == 0)
            {
                EnterLoginState();
                DisplayStatusError("No realms available.");
                return;
            }

            EnterServerSelectState();
            return;
        }

        private void SetDisplayLoginState()
        {
            ClearStatus();
            ShowLoginControls(true);
            ShowRealmSelectionControls(false);
        }

        private void EnterServerSelectState()
        {
            FillServerList();

            SetDisplaySelectServerState();

            // Any previous timer is stopped before being replaced so only one refresh timer ticks
            // at a time.
            _serverRefreshTimer?.Stop();

            _serverRefreshTimer = new DispatcherTimer(
                TimeSpan.FromSeconds(10),
                DispatcherPriority.Normal,
                RefreshServerList,
                Dispatcher.CurrentDispatcher);

            _serverRefreshTimer.Start();
        }

        private void FillServerList()
        {
            // ItemsSource is detached before Items.Clear because clearing Items throws while a
            // source is bound.
            RealmsListView.ItemsSource = null;
            RealmsListView.Items.Clear();
            _servers.Clear();

            // OrderBy is stable, so realms with no positive player limit move to the top and all
            // others keep their original order; for limits 0, 500, -1 the order becomes 0, -1,
            // 500.
            var orderedRealms = _launcher.AvailableRealms
                .OrderBy(x => x.MaxPlayers <= 0 ? -1 : 1)
                .ToList();

            foreach (var realm in orderedRealms)
            {
                _servers.Add(new ServerItem
                {
                    Name = realm.Name,
                    Status = BuildServerStatus(realm),
                    IsOnline = realm.IsOnline,
                    IsFull = realm.IsFull
                });
            }

            RealmsListView.ItemsSource = _servers;

            // The realm saved from the last successful Play is reselected if it is still listed;
            // otherwise the first row is selected when any exist.
            if (!string.IsNullOrEmpty(_launcher.Config.SelectedServer) && _servers.Any(x => x.Name == _launcher.Config.SelectedServer))
            {
                for (var i = 0; i < _servers.Count; i++)
                {
                    if (_servers[i].Name == _launcher.Config.SelectedServer)
                    {
                        RealmsListView.SelectedIndex = i;
                        break;
                    }
                }
            }
            else if (_servers.Count > 0)
            {
                RealmsListView.SelectedIndex = 0;
            }
        }

        private async void RefreshServerList(object? sender, EventArgs e)
        {
            // A failed refresh keeps the current list unchanged until the next tick.
            var result = await _launcher.UpdateServerList(_useLocalAuth);
            if (!result)
                return;

            // The await can finish after logout or Play has stopped the timer; returning here
            // keeps the list from being rebuilt over the login view or the single-realm list shown
            // while connecting.
            if (_serverRefreshTimer == null || !_serverRefreshTimer.IsEnabled)
                return;

            // The selection is captured before the rebuild and restored by name afterwards, so a
            // refresh does not move the user's choice.
            var selectedRealm = (ServerItem?)RealmsListView.SelectedItem;
            FillServerList();

            for (int i = 0; i < _servers.Count; i++)
            {
                if(_servers[i].Name == selectedRealm?.Name)
                {
                    RealmsListView.SelectedIndex = i;
                    break;
                }
            }
        }

        private void StopCheckingServerStatus()
        {
            if(_serverRefreshTimer != null)
            {
                _serverRefreshTimer.Stop();
                _serverRefreshTimer = null;
            }
        }

        private void RealmsListView_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (RealmsListView.SelectedItem == null)
            {
                PlayButton.IsEnabled = false;
                return;
            }

            // The Play button follows the realm's online flag only, so full realms can still be
            // joined and enter the login queue.
            ServerItem selectedRealm = (ServerItem)RealmsListView.SelectedItem;
            var realm = _launcher.AvailableRealms.First(x => x.Name == selectedRealm.Name);
            PlayButton.IsEnabled = realm.IsOnline;
        }


        /// <summary>
        /// Checks run in order offline, full, then counts: an online realm with 120 of 500 players
        /// shows "120 / 500 players", and a full one with 8 queued shows "Full (8 in queue)".
        /// </summary>
        private string BuildServerStatus(RealmInfo server)
        {
            if (!server.IsOnline)
                return "Offline";
            if (server.IsFull)
                return $"Full ({server.QueueLength} in queue)";
            return $"{server.NumPlayers} / {server.MaxPlayers} players";
        }

        private void LogOutButton_Click(object sender, RoutedEventArgs e)
        {
            StopCheckingServerStatus();
            EnterLoginState();
        }

        private void SetDisplaySelectServerState()
        {
            ClearStatus();
            ShowLoginControls(false);
            ShowRealmSelectionControls(true);
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // The timer is stopped first so a refresh cannot refill the list while the login is in
            // progress.
            StopCheckingServerStatus();

            SetDisplayPlayState();

            // Try login session
            DisplayStatus("Contacting game server...");
            // User, password and realm are read before the list is trimmed below, since trimming
            // changes the selection.
            string username = LoginsComboBox.Text;
            string password = CurrentPasswordBox.Password;
            string realmName = ((ServerItem)RealmsListView.SelectedItem).Name;
            var selectedServer = (ServerItem)RealmsListView.SelectedItem;
            // The list is reduced to the chosen realm only. Reselecting it raises
            // SelectionChanged, which may enable Play again, so the button is disabled after the
            // selection is set.
            _servers.Clear();
            _servers.Add(selectedServer);
            RealmsListView.SelectedIndex = 0;
            PlayButton.IsEnabled = false;

            if (! await _launcher.Login(username, password, realmName, _useLocalAuth, DisplayStatusError, DisplayLoginQueue))
            {
                // Returning to realm selection restarts the refresh timer and restores the full
                // realm list.
                EnterServerSelectState();
                DisplayStatusError("Couldn't connect to realm.");
                return;
            }

            _launcher.Config.SelectedServer = realmName;
            _launcher.SaveConfig();

            // Launch client
            var realm = _launcher.AvailableRealms.Where(x => x.Name == selectedServer.Name).First();
            await LaunchClient(username, _launcher.CurrentLoginToken, realm.Host);
            EnterLoginState();
        }

        private async Task LaunchClient(String username, String currentLoginToken, String realmHost)
        {
            // German is chosen when its data file exists, and French when its file exists; the
            // French check runs last, so it wins when both are present. Otherwise "en_gb" is used.
            String language = "en_gb";
            if(File.Exists(Path.Combine(_launcher.Config.ClientInstallLocation, "client_local_DE.dat")))
            {
                language = "de";
            }

            if (File.Exists(Path.Combine(_launcher.Config.ClientInstallLocation, "client_local_FR.dat")))
            {
                language = "fr";
            }

            DisplayStatus("Launching Echoes of Angmar...");
            _launcher.LaunchClient(username, currentLoginToken, realmHost, language, OnClientProcessClosed);
            
            // Gives the client a moment to start before the caller returns to the login view.
            await Task.Delay(1000);
        }

        private void DisplayLoginQueue(int currentPosition, int totalPlayers)
        {
            var realmName = ((ServerItem)RealmsListView.SelectedItem).Name;
            // The queue position is shown one-based: position 0 of 12 is displayed as "position 1
            // out of 12".
            DisplayStatus($"Realm {realmName} is full. You are in queue to log in, at position {currentPosition + 1} out of {totalPlayers} players");
        }

        /// <summary>
        /// Only a non-zero exit code from an exited client raises a message; the message box is
        /// shown from a thread-pool task.
        /// </summary>
        private void OnClientProcessClosed()
        {
            var process = _launcher.CurrentClientProcess;
            if(process.HasExited)
            {
                var exitCode = process.ExitCode;
                if (_launcher.CurrentClientProcess != null && exitCode != 0)
                {
                    Task.Run(() =>
                    {
                        // Codes with any bit of this mask set are shown in hex and decoded
                        // further. For example, an exit code 0xE0060002 gives reason byte 6 from
                        // bits 16 to 23 and system error 2 from the low 16 bits, adding the
                        // LoadLibrary line.
                        var isHex = (exitCode & 0xEC000000) != 0;
                        var exitCodeStr = isHex ? $"{exitCode:X}" : $"{exitCode}";
                        var message = $"lotroclient.exe exited with error code {exitCodeStr}";
                        if(isHex)
                        {
                            var exitReasonCode = (exitCode & 0x00FF0000) >> 16;
                            var windowsErrorCode = (exitCode & 0x0000FFFF);
                            switch(exitReasonCode)
                            {
                                case 5:
                                    message += "\n(DLL didn't initialize in time)";
                                    break;
                                case 6:
                                    message += "\n(LoadLibrary failed with Windows system error code " + windowsErrorCode + ")";
                                    break;
                                case 7:
                                    message += "\n(GetProcAddress failed with Windows system error code " + windowsErrorCode + ")";
                                    break;
                            }
                        }
                        MessageBox.Show(message, "Client launch error");
                    });
                }
            }
        }

        /// <summary>
        /// Keeps the realm view visible while connecting, showing only the trimmed single-realm
        /// list.
        /// </summary>
        private void SetDisplayPlayState()
        {
            ClearStatus();
            ShowLoginControls(false);
            ShowRealmSelectionControls(true);
        }

        private void DisplayDownloadProgress(long total, long downloaded)
        {

        }

        private void ShowLoginControls(bool show)
        {
            // Hidden rather than Collapsed, so the controls keep their layout space and the window
            // does not shift between views.
            LoginsComboBox.Visibility = show ? Visibility.Visible  : Visibility.Hidden;
            CurrentPasswordBox.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            labelUsername.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            labelPassword.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            LoginButton.Visibility = show ? Visibility.Visible : Visibility.Hidden;
        }

        private void ShowRealmSelectionControls(bool show)
        {
            RealmsListView.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            PlayButton.Visibility = show ? Visibility.Visible : Visibility.Hidden;
            // The log-out button is only enabled or disabled, never hidden.
            LogOutButton.IsEnabled = show;
        }

        /// <summary>
        /// Tries, in order, a saved path, then a registry install location, then a folder picked by
        /// the user; any candidate failing ValidateClientInstallLocation clears the saved path and
        /// the method calls itself again until a valid folder is returned. Cancelling the picker
        /// ends the process with exit code 1.
        /// </summary>
        private String ObtainClientInstallPath()
        {
            if (string.IsNullOrEmpty(_launcher.Config.ClientInstallLocation))
            {
                Thread.Sleep(100);
                // Reads the 32-bit registry view of the install location; an absent value yields
                // the empty default and falls through to the folder picker.
                var installPathReg = (string)Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Turbine\LOTRO", "InstallLocation", string.Empty)!;
                if(!string.IsNullOrEmpty(installPathReg) && Utils.ValidateClientInstallLocation(installPathReg))
                {
                    return installPathReg;
                }

                MessageBox.Show("Please select the folder where you installed the Book 11 client.", "LOTRO: Shadows of Angmar not found!");
                var folderDialog = new OpenFolderDialog()
                {
                    Title = "Select SoA Installation Folder",
                    InitialDirectory = "C:\\"
                };

                var result = folderDialog.ShowDialog();
                if(result == null || !result.Value)
                {
                    Environment.Exit(1);
                }

                var folder = folderDialog.FolderName;

                if (Utils.ValidateClientInstallLocation(folder))
                {
                    return folder;
                }
            }
            else
            {
                var folder = _launcher.Config.ClientInstallLocation;
                if (Utils.ValidateClientInstallLocation(folder))
                {
                    return folder;
                }
            }

            // Clearing the saved path makes the recursive call take the registry and picker branch
            // instead of rechecking the same folder.
            _launcher.Config.ClientInstallLocation = string.Empty;
            
            return ObtainClientInstallPath();
        }

        /// <summary>
        /// Values under 1024 are shown in bytes. Otherwise the exponent is the floor of log base
        /// 1024, picking the unit letter from "kMGTPE": 1536 gives exponent 1 and "1.50 kB", and
        /// 5242880 gives exponent 2 and "5.00 MB".
        /// </summary>
        public static String FormatFileSize(long bytes)
        {
            const int scale = 1024;
            if (bytes < scale)
            {
                return $"{bytes} bytes";
            }

            var exp = (int)(Math.Log(bytes) / Math.Log(scale));
            return $"{bytes / Math.Pow(scale, exp):F2} {"kMGTPE"[exp - 1]}B";
        }

        #region StatusMessages
        /// <summary>
        /// Every status, progress and error message replaces the previous text; there is no
        /// history.
        /// </summary>
        private void DisplayMessage(String message, bool error)
        {
            // Set color, orange-red for error messages, gold for normal status messages
            StatusMessagesTextBox.Foreground = error ? Brushes.OrangeRed : Brushes.Gold;
            StatusMessagesTextBox.Text = message;
        }

        private void DisplayStatusError(String message)
        {
            DisplayMessage(message, true);
        }

        private void DisplayStatus(String message)
        {
            DisplayMessage(message, false);
        }

        /// <summary>
        /// Clearing uses the normal colour, so the next message starts from the non-error state.
        /// </summary>
        private void ClearStatus()
        {
            DisplayStatus("");
        }
        #endregion

        /// <summary>
        /// Any navigation that is not to the current news page is cancelled inside the embedded
        /// view; http and https targets are opened in the system default browser through the shell,
        /// and other schemes are simply dropped.
        /// </summary>
        private void NewsWebBrowser_NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // allow redirect for main URL or return url
            if (e.Uri != NewsWebBrowser.Source.ToString())
            {
                // if link from browser
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) &&
                    (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = target.AbsoluteUri,
                        UseShellExecute = true
                    });
                }

                e.Cancel = true;
            }
        }

        private void button_Minimize_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void buttonClose_Click(object sender, RoutedEventArgs e)
        {
            // Shuts down the whole application rather than only closing this window, so the Closed
            // handler still stops the refresh timer.
            Application.Current.Shutdown();
        }

        private void LauncherWindow_OnMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Lets the borderless window be dragged by any left-button press that reaches the
            // window.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
                DragMove();
        }

        private void WebsiteButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://www.game-portal.example/",
                UseShellExecute = true
            });
        }

        private void BugtrackerButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://tracker.game-portal.example/issues/",
                UseShellExecute = true
            });
        }

        private void AccountButton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://account.game-portal.example/",
                UseShellExecute = true
            });
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner, sharing the same launcher core and its
            // config.
            SettingsWindow settingsWindow = new SettingsWindow(_launcher);
            settingsWindow.Owner = this;
            settingsWindow.ShowDialog();
        }

        private void LauncherWindow_OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs args)
        {
        }
    }
}
