/*
 * Keeps the launcher's settings as JSON under the local application data folder, with saved
 * passwords encrypted through Windows DPAPI for the current user. Load reads the file and decrypts
 * each saved password into memory, or writes a default file when none exists. Save encrypts the
 * passwords in a copy just before writing, so the live object keeps decrypted text while the file
 * holds base64 ciphertext.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace EchoesLauncher.Common
{
    [Serializable]
    public class LauncherConfig
    {
        /// <summary>
        /// As a struct, an entry read from SavedLogins is a copy, so any change to it must be
        /// written back into the list by index.
        /// </summary>
        [Serializable]
        public struct LoginInfo
        {
            public string User;
            public string Pass;
        }

        /// <summary>
        /// The same bytes go to both Protect and Unprotect, so changing them makes every password
        /// saved before the change fail to decrypt.
        /// </summary>
        private static byte[] _additionalEntropy = new byte[]
        {
            // Placeholder entropy; set the deployment's own value.
            0x0, 0x0, 0x0, 0x0, 0x0
        };

        public static string ConfigFolder
            => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Echoes of Angmar Launcher");

        public static string ConfigFile
            => Path.Combine(ConfigFolder, "EchoesLauncher.config");

        public string ClientInstallLocation { get; set; }
        public string SelectedServer { get; set; }
        public string SelectedUser { get; set; }

        public List<LoginInfo> SavedLogins { get; set; } = new List<LoginInfo>();

        public bool SaveUserNames { get; set; } = true;
        public bool SavePasswords { get; set; } = false;

        public static LauncherConfig Load()
        {
            if (!Directory.Exists(ConfigFolder))
                Directory.CreateDirectory(ConfigFolder);

            if (File.Exists(ConfigFile))
            {
                var config = JsonConvert.DeserializeObject<LauncherConfig>(File.ReadAllText(ConfigFile));
                if (config.SavedLogins != null)
                {
                    for (int i = 0; i < config.SavedLogins.Count; i++)
                    {
                        var login = config.SavedLogins[i];
                        // If base64 decoding or DPAPI fails, the finally block writes back the
                        // unchanged copy, so that entry keeps its stored base64 text as its
                        // password.
                        if (!string.IsNullOrEmpty(login.Pass))
                        {
                            try
                            {
                                byte[] raw = ProtectedData.Unprotect(Convert.FromBase64String(login.Pass), _additionalEntropy, DataProtectionScope.CurrentUser);
                                login.Pass = Encoding.Default.GetString(raw);
                            }
                            catch (Exception)
                            {
                                continue;
                            }
                            finally
                            {
                                config.SavedLogins[i] = login;
                            }
                        }
                    }
                }
                return config;
            }

            // With no file yet, a default config is written at once, with user names saved and
            // passwords not saved.
            var newConfig = new LauncherConfig();

            var json = JsonConvert.SerializeObject(newConfig);

            File.WriteAllText(ConfigFile, json);
            return newConfig;
        }

        public void Save()
        {
            // MemberwiseClone would share the SavedLogins list, so a new list is built; encrypting
            // entries there leaves the caller's decrypted passwords untouched.
            var config = (LauncherConfig)this.MemberwiseClone();
            config.SavedLogins = new List<LoginInfo>(SavedLogins);
            for (int i = 0; i < config.SavedLogins.Count; i++)
            {
                var login = config.SavedLogins[i];
                if (!string.IsNullOrEmpty(login.Pass))
                {
                    byte[] raw = Encoding.Default.GetBytes(login.Pass);
                    try
                    {
                        byte[] result = ProtectedData.Protect(raw, _additionalEntropy, DataProtectionScope.CurrentUser);
                        login.Pass = Convert.ToBase64String(result);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                    finally
                    {
                        config.SavedLogins[i] = login;
                    }
                }
            }

            var json = JsonConvert.SerializeObject(config);

            if (File.Exists(ConfigFile))
            {
                File.Delete(ConfigFile);
            }

            File.WriteAllText(ConfigFile, json);
        }
    }
}
