/*
 * Keeps the user's profile selection in one file under the local application data folder,
 * encrypted with Windows DPAPI for the current user. The constructor creates that folder and
 * resets its permissions before anything is read or written. Load checks the size, decrypts and
 * deserializes the file, then hands it to DecodeState, which accepts version 1 or 2 envelopes and
 * validates the result. Save validates, always writes version 2 and swaps the file in through a
 * temporary file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web.Script.Serialization;

namespace Tortetix.Windows.Core
{
    public sealed class ProfileStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect; changing these bytes makes existing files
        /// undecryptable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TORTETIX.Windows.profile.v1");
        private readonly JavaScriptSerializer json = new JavaScriptSerializer
        {
            MaxJsonLength = 8 * 1024 * 1024,
            RecursionLimit = 32
        };

        public string DataDirectory { get; private set; }
        private string FilePath { get { return Path.Combine(DataDirectory, "profile.dat"); } }

        public ProfileStore()
        {
            DataDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "TORTETIX");
            SecureDirectory(DataDirectory);
        }

        /// <summary>
        /// Refuses a folder that is a reparse point, such as a junction or symbolic link, then
        /// gives full control to exactly three accounts (the current user, LocalSystem and
        /// Administrators), inherited by subfolders and files.
        /// </summary>
        public static void SecureDirectory(string path)
        {
            Directory.CreateDirectory(path);
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Папка данных TORTETIX не должна быть ссылкой на другой каталог.");

            DirectorySecurity security = new DirectorySecurity();
            // true cuts inheritance from the parent and false drops the inherited entries, so the
            // three rules added below become the whole access list.
            security.SetAccessRuleProtection(true, false);
            SecurityIdentifier owner = WindowsIdentity.GetCurrent().User;
            InheritanceFlags flags = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
            foreach (SecurityIdentifier sid in new[] {
                owner,
                new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null)
            })
                security.AddAccessRule(new FileSystemAccessRule(
                    sid, FileSystemRights.FullControl, flags, PropagationFlags.None, AccessControlType.Allow));
            Directory.SetAccessControl(path, security);
        }

        public ProfileSelection Load()
        {
            if (!File.Exists(FilePath))
                return null;
            // 9 MiB, one MiB above the serializer's MaxJsonLength; a larger file is rejected
            // before it is read into memory.
            const long MaximumStoredBytes = 9437184;
            if (new FileInfo(FilePath).Length > MaximumStoredBytes)
                throw new IOException("Сохранённая конфигурация повреждена.");
            byte[] plain = null;
            try
            {
                plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
                string text = Encoding.UTF8.GetString(plain);
                return DecodeState(json.Deserialize<StoredProfile>(text));
            }
            catch (CryptographicException)
            {
                // Another Windows user's file, or a damaged one, fails here; like every catch
                // below, this one reports IOException without deleting the file.
                throw new IOException("Не удалось расшифровать конфигурацию этого пользователя Windows. Старый файл сохранён.");
            }
            catch (ArgumentException)
            {
                throw new IOException("Сохранённая конфигурация повреждена. Старый файл не удалён.");
            }
            catch (InvalidOperationException)
            {
                throw new IOException("Сохранённая конфигурация повреждена. Старый файл не удалён.");
            }
            catch (FormatException)
            {
                throw new IOException("Сохранённая конфигурация не прошла проверку. Старый файл не удалён.");
            }
            finally
            {
                // Clears the decrypted bytes on every exit; plain is still null when Unprotect
                // threw.
                if (plain != null)
                    Array.Clear(plain, 0, plain.Length);
            }
        }

        public static ProfileSelection DecodeState(StoredProfile state)
        {
            if (state == null || state.Version != 1 && state.Version != 2)
                throw new IOException("Неизвестная версия сохранённой конфигурации.");
            // Version 1 held a single Profile, which is wrapped here as a one-item selection. A
            // null Profile or null Selection returns null, the same as Load gives for a missing
            // file, and skips Validate.
            ProfileSelection result = state.Version == 1
                ? (state.Profile == null ? null : new ProfileSelection { Profiles = new List<VpnProfile> { state.Profile } })
                : state.Selection;
            if (result != null)
                result.Validate();
            return result;
        }

        public void Save(ProfileSelection selection)
        {
            if (selection != null)
                selection.Validate();
            byte[] plain = Encoding.UTF8.GetBytes(json.Serialize(new StoredProfile
            {
                Version = 2,
                Selection = selection,
                SmartRouting = false
            }));
            // The temporary file is in the same folder, so Replace or Move swaps in a fully
            // written encrypted copy; Replace keeps no backup of the old file.
            string replacementPath = Path.Combine(DataDirectory, "profile-" + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(replacementPath,
                    ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
                if (File.Exists(FilePath))
                    File.Replace(replacementPath, FilePath, null);
                else
                    File.Move(replacementPath, FilePath);
            }
            finally
            {
                Array.Clear(plain, 0, plain.Length);
                // After a successful Replace or Move the temporary path is gone, so this only
                // removes a leftover from a failed write or swap.
                if (File.Exists(replacementPath))
                    File.Delete(replacementPath);
            }
        }

        public void Delete()
        {
            if (File.Exists(FilePath))
                File.Delete(FilePath);
        }

        public sealed class StoredProfile
        {
            public int Version { get; set; }
            public bool SmartRouting { get; set; }
            public VpnProfile Profile { get; set; }
            public ProfileSelection Selection { get; set; }
        }
    }
}
