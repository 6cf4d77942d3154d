/*
 * Checks a server for new versions of an application's files, then backs up, downloads,
 * hash-checks and installs each listed file. Main first relaunches itself as a copy named
 * UpdateTemp.exe. In that copy it builds the query URL from the process bitness, the main
 * executable's file version and optional registry overrides. A worker thread drives UpdateWorker
 * through CheckUpdate, Backup, Download and ApplyUpdate in that order, calling AdvanceProgress
 * once per file in each of the last three stages. The UI thread runs an UpdaterProgress form, and
 * progress is shared under Locker.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace DOneUpdater
{
    static class Program
    {
        /// <summary>
        /// "x86" or "x64", set in Main from IntPtr.Size and sent as the type parameter of the
        /// query.
        /// </summary>
        internal static string Arch = string.Empty;
        internal static string Version = string.Empty;

        private const string RegistryRoot = @"SOFTWARE\ValdeTo\ValdeToerOne";

        /// <summary>
        /// Single worker shared by Main, which sets its URL, and DoUpdateThread, which runs and
        /// then disposes it.
        /// </summary>
        internal static UpdateWorker Worker = new UpdateWorker();
        internal static object Locker = new object();
        internal static int Progress = 0;
        /// <summary>
        /// Amount added per file per stage; DoUpdateThread sets it so the three stages together add
        /// roughly 100.
        /// </summary>
        internal static int Step = 1;

        /// <summary>
        /// Returns a composite format string whose {0} receives Version and {1} receives Arch in
        /// Main. Overrides apply only when the current-user value beta is exactly "true". In that
        /// case betaURL and betaVersion each replace their default only when non-empty, so beta
        /// alone still uses the default server but appends "&amp;debug=true".
        /// </summary>
        internal static string UpdateServerURL
        {
            get
            {
                string specialData = string.Empty;
                string serverURL = "https://updates.example/";
                string updaterVersion = "2";

                if (RegistryKeyExists(Registry.CurrentUser, RegistryRoot))
                {
                    string beta = GetRegistryStringValue(Registry.CurrentUser, RegistryRoot, "beta");
                    if (!string.IsNullOrEmpty(beta) && beta.Equals("true"))
                    {
                        specialData = "&debug=true";

                        string betaURL = GetRegistryStringValue(Registry.CurrentUser, RegistryRoot, "betaURL");
                        if (!string.IsNullOrEmpty(betaURL))
                        {
                            serverURL = betaURL;
                        }

                        string betaVersion = GetRegistryStringValue(Registry.CurrentUser, RegistryRoot, "betaVersion");
                        if (!string.IsNullOrEmpty(betaVersion))
                        {
                            updaterVersion = betaVersion;
                        }
                    }
                }

                // The server URL is joined directly to "main.php", so a betaURL must end with a
                // separator as the default does.
                return serverURL + "main.php?module=checkversion" + updaterVersion + "&version={0}&key=YOUR_API_KEY&type={1}" + specialData;
            }
        }

        /// <summary>
        /// Returns the value as text, or null when the key is absent or any step throws. A missing
        /// value makes GetValue return null, so ToString throws and the catch returns null. The
        /// finally closes the key on every path, including the early return.
        /// </summary>
        internal static string GetRegistryStringValue(RegistryKey root, string path, string valueName)
        {
            RegistryKey Key = null;
            try
            {
                Key = root.OpenSubKey(path, false);
                if (Key == null)
                {
                    return null;
                }

                return Key.GetValue(valueName, null).ToString();
            }
            catch
            {
                return null;
            }
            finally
            {
                if (Key != null)
                {
                    Key.Close();
                }
            }
        }

        /// <summary>
        /// Any exception while opening, such as a permission error, counts as the key being absent.
        /// </summary>
        internal static bool RegistryKeyExists(RegistryKey root, string path)
        {
            RegistryKey Key = null;
            try
            {
                Key = root.OpenSubKey(path, false);
                if (Key == null)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                if (Key != null)
                {
                    Key.Close();
                }
            }
        }

        /// <summary>
        /// Stops at the first failing stage. Step is computed after CheckUpdate because it needs
        /// the file count, which CheckUpdate only accepts when non-zero. A failed download or apply
        /// shows code 4 or 3 and restores backups. Exceptions are swallowed.
        /// </summary>
        internal static void DoUpdateThread()
        {
            try
            {
                if (!Worker.CheckUpdate())
                {
                    SetProgress(100);
                    return;
                }

                // With 4 files, 100.00 / 12 = 8.33 rounds to 8, so progress reaches 96 before the
                // final SetProgress(100). With 1 file, Step is 33 and progress reaches 99.
                Step = (int)Math.Round(100.00 / (Worker.files.Count * 3));

                if (!Worker.Backup())
                {
                    SetProgress(100);
                    return;
                }

                Thread.Sleep(250);

                if (!Worker.Download())
                {
                    MessageBox.Show(string.Format(ERR_MSG, 4), "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Worker.Revert();
                    SetProgress(100);
                    return;
                }

                Thread.Sleep(250);

                if (!Worker.ApplyUpdate())
                {
                    MessageBox.Show(string.Format(ERR_MSG, 3), "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Worker.Revert();
                    return;
                }
            }
            catch
            {

            }
            finally
            {
                // Runs on every exit path. DeleteBackup must come before Dispose, because Dispose
                // empties the file list it iterates.
                SetProgress(100);
                Worker.DeleteBackup();
                Worker.Dispose();
            }
        }

        /// <summary>
        /// Reads under Locker so the UI thread sees the value the worker last wrote.
        /// </summary>
        internal static int GetProgress()
        {
            lock (Locker)
                return Progress;
        }

        internal static void AdvanceProgress()
        {
            SetProgress(GetProgress() + Step);
        }

        internal static void SetProgress(int i)
        {
            lock (Locker)
                Progress = i;
        }

        /// <summary>
        /// {0} receives a numeric code: 1 unknown pointer size, 2 version unreadable, 3 apply
        /// failed, 4 download failed, 6 self-copy failed.
        /// </summary>
        internal const string ERR_MSG = "Programul de actualizare a intalnit o eroare. Contactati departamentul de suport al ValdeTo SA. Cod eroare: {0}";

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // args[0] is the executable path, so at least one real argument is required.
            var args = Environment.GetCommandLineArgs();

            if (args.Length < 2)
            {
                MessageBox.Show("Apel incorect, acest program este folosit intern de ValdeToer ONE.", "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // When running as DOneUpdater.exe (case-insensitive), the process copies itself next
            // to itself as UpdateTemp.exe, starts that copy and exits. Only a process with another
            // file name goes on to update, so DOneUpdater.exe is not the running image while files
            // are replaced.
            if (Path.GetFileName(Application.ExecutablePath).ToLowerInvariant().Equals("DOneUpdater.exe".ToLowerInvariant()))
            {
                var newPathName = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "UpdateTemp.exe");
                try
                {
                    // The overwrite flag is true exactly when the target exists, so an old copy is
                    // replaced.
                    File.Copy(Application.ExecutablePath, newPathName, File.Exists(newPathName));
                }
                catch
                {
                    MessageBox.Show(string.Format(ERR_MSG, 6), "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                var pinfo = new ProcessStartInfo(newPathName);
                // Only args[1] is forwarded; any further arguments are dropped.
                pinfo.Arguments = args[1];
                var p = new Process { StartInfo = pinfo };
                p.Start();

                return;
            }

            // Pointer size is 4 in a 32-bit process and 8 in a 64-bit one; anything else stops
            // with code 1.
            if (IntPtr.Size == 4)
            {
                Arch = "x86";
            }
            else if (IntPtr.Size == 8)
            {
                Arch = "x64";
            }
            else
            {
                MessageBox.Show(string.Format(ERR_MSG, 1), "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            try
            {
                // The relative name resolves against the current directory; a missing file throws
                // and stops with code 2.
                Version = FileVersionInfo.GetVersionInfo("ValdeToerOne.exe").FileVersion;
            }
            catch
            {
                MessageBox.Show(string.Format(ERR_MSG, 2), "Eroare", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            Worker.URL = string.Format(UpdateServerURL, Version, Arch);

            // The update runs on its own thread so Application.Run can keep this STA thread's
            // message loop responsive.
            Thread t = new Thread(DoUpdateThread);
            t.Start();

            Application.Run(new UpdaterProgress());
        }

    }

    /// <summary>
    /// One entry of the update list. Every operation returns false instead of throwing, and
    /// FileName plus ".bkp" serves as the backup.
    /// </summary>
    internal class UpdateFile : IDisposable
    {
        internal string ServerPath;
        internal string FileName;
        internal string SHA256;

        /// <summary>
        /// Created empty by Path.GetTempFileName in the constructor and deleted by Dispose.
        /// </summary>
        internal String Temp;

        private byte[] NewFileData;

        internal UpdateFile()
        {
            Temp = Path.GetTempFileName();
        }

        internal bool DeleteBackup()
        {
            try
            {
                if (File.Exists(FileName + ".bkp"))
                {
                    File.Delete(FileName + ".bkp");
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Writes the downloaded bytes to Temp, then succeeds only if Temp's hash equals SHA256
        /// ignoring case. On a mismatch UpdateWorker.Download fails, so Apply never runs for this
        /// file.
        /// </summary>
        internal bool Download()
        {
            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    NewFileData = wc.DownloadData(ServerPath);
                }

                File.WriteAllBytes(Temp, NewFileData);

                if (!GetFileSHA256().ToLower().Equals(SHA256.ToLower()))
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        internal bool Backup()
        {
            try
            {
                // A target that does not exist yet is new, so there is nothing to back up and this
                // counts as success.
                if (!File.Exists(FileName))
                {
                    return true;
                }

                File.Copy(FileName, FileName + ".bkp", true);
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when no backup exists, as for files that were new.
        /// </summary>
        internal bool Revert()
        {
            try
            {
                if (!File.Exists(FileName + ".bkp"))
                {
                    return false;
                }

                File.Copy(FileName + ".bkp", FileName, true);
            }
            catch
            {
                return false;
            }
            return true;
        }

        internal bool Apply()
        {
            try
            {
                File.Copy(Temp, FileName, true);
            }
            catch
            {
                return false;
            }
            return true;
        }

        internal string GetFileSHA256()
        {
            // The stream is closed when GetStreamChecksumBuffered disposes its BufferedStream.
            return GetStreamChecksumBuffered(new FileStream(Temp, FileMode.OpenOrCreate, FileAccess.Read));
        }

        private static String GetStreamChecksumBuffered(Stream stream)
        {
            using (var bs = new BufferedStream(stream, 1024 * 32))
            {
                var sha256 = new SHA256Managed();
                // BitConverter gives pairs like "AB-CD"; removing the hyphens leaves 64 uppercase
                // hex digits for the 32-byte hash.
                return BitConverter.ToString(sha256.ComputeHash(bs)).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Errors are ignored, so disposing twice or after the file is gone does nothing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (File.Exists(Temp))
                {
                    File.Delete(Temp);
                }
            }
            catch
            {

            }
        }

    }

    /// <summary>
    /// Backup, Download and ApplyUpdate stop at the first failing file and advance progress after
    /// each success. Revert and DeleteBackup visit every file.
    /// </summary>
    internal class UpdateWorker : IDisposable
    {
        internal List<UpdateFile> files = new List<UpdateFile>();
        internal string URL = string.Empty;

        internal bool Revert()
        {
            try
            {
                // Per-file results are ignored, so one file without a backup does not stop the
                // others from being restored.
                foreach (var file in files)
                {
                    file.Revert();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        internal bool Download()
        {
            try
            {
                foreach (var file in files)
                {
                    if (!file.Download())
                    {
                        return false;
                    }

                    Program.AdvanceProgress();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        internal bool DeleteBackup()
        {
            try
            {
                foreach (var file in files)
                {
                    file.DeleteBackup();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        internal bool Backup()
        {
            try
            {
                foreach (var file in files)
                {
                    if (!file.Backup())
                    {
                        return false;
                    }

                    Program.AdvanceProgress();
                }
            }
            catch
            {
                return false;
            }

            return true;
        }


        /// <summary>
        /// Each line must hold a target name, a SHA-256 hex digest and a download URL separated by
        /// tabs. Parsing stops at a line that trims to "OK", and anything after it is ignored.
        /// Returns false on a network error, an empty reply, a malformed line before "OK", or zero
        /// entries.
        /// </summary>
        internal bool CheckUpdate()
        {
            var data = string.Empty;

            try
            {
                using (var wc = new System.Net.WebClient())
                {
                    data = wc.DownloadString(URL);
                }
            }
            catch
            {
                return false;
            }

            if (string.IsNullOrEmpty(data))
            {
                return false;
            }

            try
            {
                files.Clear();

                // A blank line reached before "OK" splits into one component and fails the column
                // check.
                var lines = data.Split('\n');

                foreach (var line in lines)
                {
                    if (line.Trim().Equals("OK"))
                    {
                        break;
                    }

                    var components = line.Split('\t');

                    // Entries parsed so far stay in the list; DoUpdateThread's finally disposes
                    // them.
                    if (components.Length != 3)
                    {
                        return false;
                    }

                    if (string.IsNullOrEmpty(components[0]) || string.IsNullOrEmpty(components[1]) || string.IsNullOrEmpty(components[2]))
                    {
                        Dispose();
                        return false;
                    }

                    // Rejects names containing ':' or "..", or starting with a slash or backslash,
                    // so every accepted target is a relative path without parent steps.
                    if (components[0].Contains(":") || components[0].Contains("..") || components[0].StartsWith("\\") || components[0].StartsWith("/"))
                    {
                        Dispose();
                        return false;
                    }

                    // Each new UpdateFile creates its temporary file at once.
                    files.Add(new UpdateFile { FileName = components[0], SHA256 = components[1], ServerPath = components[2] });
                }

                if (files.Count == 0)
                {
                    return false;
                }
            }
            catch
            {
                Dispose();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Replaces targets in list order. A failure leaves earlier files replaced, and
        /// DoUpdateThread then restores them through Revert.
        /// </summary>
        internal bool ApplyUpdate()
        {

            try
            {
                foreach (var file in files)
                {
                    if (!file.Apply())
                    {
                        return false;
                    }

                    Program.AdvanceProgress();
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Deletes every temporary file and empties the list, so later calls on this worker find no
        /// files.
        /// </summary>
        public void Dispose()
        {
            foreach (var file in files)
            {
                file.Dispose();
            }

            files.Clear();
        }
    }
}
