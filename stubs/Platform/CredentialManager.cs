// Stand-in for the Windows credential store: credentials are kept by target name in one file
// under the user's local application data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ralvirix.Telnezo.Common.DLNA.Platform
{
    /// <summary>
    /// Reads, saves and deletes generic credentials by target name. The file holds one line per
    /// target: target, user name and password, each Base64 encoded (not encrypted).
    /// </summary>
    public static class CredentialManager
    {
        private static readonly object _sync = new object();

        private static readonly string FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Ralvirix", "TELNEZO Handouts", "Credentials");

        private static readonly string FilePath = Path.Combine(FolderPath, "Credentials.txt");

        /// <summary>
        /// The credential saved for target, or null when there is none.
        /// </summary>
        public static HandoutsGenericCredential GetCredential(string target)
        {
            lock (_sync)
            {
                HandoutsGenericCredential credential;
                return Load().TryGetValue(target, out credential) ? credential : null;
            }
        }

        /// <summary>
        /// Saves the credential for target, replacing any saved before.
        /// </summary>
        public static void SaveCredential(string target, HandoutsGenericCredential credential)
        {
            lock (_sync)
            {
                var credentials = Load();
                credentials[target] = credential;
                Directory.CreateDirectory(FolderPath);
                Store(credentials);
            }
        }

        /// <summary>
        /// Deletes the credential saved for target, if any.
        /// </summary>
        public static void DeleteCredential(string target)
        {
            lock (_sync)
            {
                var credentials = Load();
                if (credentials.Remove(target))
                {
                    Store(credentials);
                }
            }
        }

        private static Dictionary<string, HandoutsGenericCredential> Load()
        {
            var credentials = new Dictionary<string, HandoutsGenericCredential>();
            if (File.Exists(FilePath))
            {
                foreach (var line in File.ReadAllLines(FilePath))
                {
                    var fields = line.Split('\t').Select(Decode).ToArray();
                    credentials[fields[0]] = new HandoutsGenericCredential { UserName = fields[1], Password = fields[2] };
                }
            }
            return credentials;
        }

        private static void Store(Dictionary<string, HandoutsGenericCredential> credentials)
        {
            File.WriteAllLines(FilePath, credentials.Select(c =>
                Encode(c.Key) + "\t" + Encode(c.Value.UserName) + "\t" + Encode(c.Value.Password)));
        }

        private static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        private static string Decode(string value)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }
    }
}
