/*
 * Lets the user edit settings in the shared LauncherCore config. On load it fills the login list,
 * folder box and two checkboxes from that config. Each handler writes one change back and saves it
 * at once. The folder check in Utils accepts a folder only if it holds lotroclient.exe and a
 * ProjectVersion file whose text parses as the integer 110.
 */
using System.Windows;
using System.Windows.Controls;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.IO;
using EchoesLauncher.Common;

namespace EchoesLauncher.WpfApp
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window
    {
        private readonly LauncherCore _core;
        /// <summary>
        /// Loaded and every handler read _core.Config without a null check, so core must not be
        /// null.
        /// </summary>
        public SettingsWindow(LauncherCore core)
        {
            InitializeComponent();
            DataContext = this; //Make Window searh controls in itself
            _core = core;
        }


         List<LauncherConfig.LoginInfo> _loginList = new List<LauncherConfig.LoginInfo>();

        private void SettingsWindow1_Loaded(object sender, RoutedEventArgs e)
        {
            // A null SavedLogins leaves the list empty here, but the delete handler expects the
            // list to exist.
            if (_core.Config.SavedLogins != null)
            {
                _core.Config.SavedLogins.ForEach(r =>
                {
                    LoginsListView.Items.Add(new Row<string>(r.User));
                });
            }
            
            ClientFolderTextBox.Text = _core.Config.ClientInstallLocation;
            RememberLoginsCheckBox.IsChecked = _core.Config.SaveUserNames;
            RememberPasswordsCheckBox.IsChecked = _core.Config.SavePasswords;
        }

        private void DeleteLoginButton_Click(object sender, RoutedEventArgs e)
        {
            // The button's Tag holds the user name of its row and is matched below.
            if (MessageBox.Show($"Do you really want to delete saved login \"{((Button)sender).Tag}\"?", "Delete login?", MessageBoxButton.YesNo) == MessageBoxResult.Yes)
            {
                // First throws if no saved login matches; with duplicate names only the first is
                // removed.
                var login = _core.Config.SavedLogins.First(r => r.User == (string)((Button)sender).Tag);
                _core.Config.SavedLogins.Remove(login);
                _core.SaveConfig();
                LoginsListView.Items.Clear();
                _core.Config.SavedLogins.ForEach(r =>
                {
                    LoginsListView.Items.Add(new Row<string>(r.User));
                });
            }
        }

        private void btnOpenFolder_Click(object sender, RoutedEventArgs e)
        {
            OpenFolderDialog ofd = new OpenFolderDialog();
            ofd.Title = "Select SoA Installation Folder";
            ofd.InitialDirectory = @"C:\";
            // Cancelling, or choosing a folder that fails validation, returns before the config
            // changes.
            if (ofd.ShowDialog() == true)
            {
                if (!Utils.ValidateClientInstallLocation(ofd.FolderName))
                {
                    MessageBox.Show("Couldn't find valid LOTRO: Shadows of Angmar installation at that location.", "LOTRO: Shadows of Angmar not found!");
                    return;
                }
            }
            else
            {
                return;
            }
            // ClientFolderTextBox is set only in the Loaded handler, so it is not refreshed here.
            _core.Config.ClientInstallLocation = ofd.FolderName;
            _core.SaveConfig();
            
        }

        private void RememberLoginsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // IsChecked.Value throws if the checkbox is indeterminate (null).
            _core.Config.SaveUserNames = RememberLoginsCheckBox.IsChecked.Value;
            _core.SaveConfig();
        }

        private void RememberPasswordsCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            _core.Config.SavePasswords = RememberPasswordsCheckBox.IsChecked.Value;
            _core.SaveConfig();
        }
    }


    static class Utils
    {
        internal static bool ValidateClientInstallLocation(string location)
        {
            if (File.Exists(Path.Combine(location, "lotroclient.exe")))
            {
                string versionFile = Path.Combine(location, "ProjectVersion");
                if (File.Exists(versionFile))
                {
                    // The whole file text must parse, so "1.10" fails, while surrounding
                    // whitespace such as a trailing newline is allowed.
                    if (int.TryParse(File.ReadAllText(versionFile), out int version))
                    {
                        if (version == 110)
                            return true;
                    }
                }
            }
            return false;
        }
    }
}
