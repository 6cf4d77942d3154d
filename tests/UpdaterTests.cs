/*
 * Runs the updater both as a separate mono process and in-process through Program's static members
 * and UpdateWorker. A local folder acts as the server, reached through file URIs. Each test runs
 * in a fresh temporary folder that is also the current directory, with the registry key cleared
 * and progress reset to 0. Dispose undoes all three. Worker tests call CheckUpdate, Backup,
 * Download, ApplyUpdate and Revert in that order, and stop at the first failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests change the current directory, the registry and Program's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DOneUpdater.Tests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so the constructor and Dispose wrap each test.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        private const string RegistryRoot = @"SOFTWARE\ValdeTo\ValdeToerOne";
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Captured before the constructor changes it, so that Dispose can restore it.
        /// </summary>
        private readonly string startFolder = Environment.CurrentDirectory;

        public UpdaterTests()
        {
            // Creating the server subfolder also creates the test folder itself.
            Directory.CreateDirectory(Path.Combine(folder, "server"));
            Environment.CurrentDirectory = folder;
            // Passing false avoids an exception when the key is missing. This clears beta settings
            // left by earlier runs.
            Registry.CurrentUser.DeleteSubKeyTree(RegistryRoot, false);
            // Progress is static and would otherwise carry over between tests.
            Program.SetProgress(0);
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = startFolder;
            Registry.CurrentUser.DeleteSubKeyTree(RegistryRoot, false);
            Directory.Delete(folder, true);
        }

        // Puts the new data of a file on the server and returns its manifest line.
        private string Serve(string fileName, string data, string sha256 = null)
        {
            // Only the file name is kept, so "missing/b.txt" is stored as "b.txt.new" in the
            // server folder.
            var path = Path.Combine(folder, "server", Path.GetFileName(fileName) + ".new");
            File.WriteAllText(path, data);
            // The default is the uppercase hex of the written bytes, because Replace strips
            // BitConverter's dashes. A passed value such as "00" forces a mismatch.
            sha256 = sha256 ?? BitConverter.ToString(SHA256.Create().ComputeHash(File.ReadAllBytes(path))).Replace("-", "");
            // The line holds the name, hash and absolute file URI, separated by tabs and ended by
            // a newline.
            return fileName + "\t" + sha256 + "\t" + new Uri(path).AbsoluteUri + "\n";
        }

        // Writes the server's answer and returns the server's address.
        private string Manifest(string answer)
        {
            File.WriteAllText(Path.Combine(folder, "server", "main.php"), answer);
            // The trailing slash lets callers append "main.php" to reach the answer file.
            return new Uri(Path.Combine(folder, "server")).AbsoluteUri + "/";
        }

        private Process Start(string arguments)
        {
            // Turning off UseShellExecute runs mono directly, with the temp folder as its working
            // directory.
            return Process.Start(new ProcessStartInfo("mono", arguments) { WorkingDirectory = folder, UseShellExecute = false });
        }

        [Fact]
        public void WithoutArgumentItStopsAtTheErrorBox()
        {
            File.Copy(typeof(Program).Assembly.Location, "DOneUpdater.exe");
            using (var p = Start("DOneUpdater.exe"))
            {
                // Without an argument the process is expected to still be running after 5 seconds,
                // waiting on its error box, so it is killed.
                var ended = p.WaitForExit(5000);
                if (!ended)
                {
                    p.Kill();
                }

                Assert.False(ended);
            }

            Assert.False(File.Exists("UpdateTemp.exe"));
        }

        [Fact]
        public void HostStartRelaunchesAsUpdateTempWhichUpdates()
        {
            File.Copy(typeof(Program).Assembly.Location, "DOneUpdater.exe");
            // Both files are copies of the same assembly, and the host file is then replaced from
            // the server.
            File.Copy(typeof(Program).Assembly.Location, "ValdeToerOne.exe");
            var url = Manifest(Serve("ValdeToerOne.exe", "new program") + "OK");
            using (var key = Registry.CurrentUser.CreateSubKey(RegistryRoot))
            {
                key.SetValue("beta", "true");
                // With beta on, betaURL points the updater at the local server folder.
                key.SetValue("betaURL", url);
            }

            using (var p = Start("DOneUpdater.exe update"))
            {
                // Only the launched process must exit. The updating itself continues in the
                // relaunched copy.
                Assert.True(p.WaitForExit(30000));
            }

            // Polls up to 300 × 100 ms = 30 s until the host has its new contents and its backup
            // is gone.
            for (var i = 0; i < 300 && (File.ReadAllText("ValdeToerOne.exe") != "new program" || File.Exists("ValdeToerOne.exe.bkp")); i++)
            {
                Thread.Sleep(100);
            }

            Assert.Equal(File.ReadAllBytes("DOneUpdater.exe"), File.ReadAllBytes("UpdateTemp.exe"));
            Assert.Equal("new program", File.ReadAllText("ValdeToerOne.exe"));
            Assert.False(File.Exists("ValdeToerOne.exe.bkp"));
        }

        [Fact]
        public void UpdateReplacesEveryListedFile()
        {
            File.WriteAllText("a.txt", "old a");
            Program.Worker.URL = Manifest(Serve("a.txt", "new a") + Serve("b.txt", "new b") + "OK") + "main.php";

            // Runs the whole update synchronously on the test thread. b.txt does not exist
            // beforehand.
            Program.DoUpdateThread();

            Assert.Equal("new a", File.ReadAllText("a.txt"));
            Assert.Equal("new b", File.ReadAllText("b.txt"));
            Assert.Empty(Directory.GetFiles(folder, "*.bkp"));
            Assert.Equal(100, Program.GetProgress());
        }

        [Fact]
        public void NothingToDoTouchesNoFile()
        {
            File.WriteAllText("a.txt", "old a");
            Program.Worker.URL = Manifest("OK") + "main.php";

            Program.DoUpdateThread();

            // Only a.txt remains, so nothing was downloaded or backed up.
            Assert.Equal(new[] { Path.Combine(folder, "a.txt") }, Directory.GetFiles(folder));
            Assert.Equal("old a", File.ReadAllText("a.txt"));
            Assert.Equal(100, Program.GetProgress());
        }

        [Theory]
        [InlineData("")]
        [InlineData("GOOD")]
        [InlineData("GOODb.txt\tabc\nOK")]
        [InlineData("GOODb.txt\t\tfile:///b\nOK")]
        [InlineData("GOODc:b.txt\tabc\tfile:///b\nOK")]
        [InlineData("GOODsub/../b.txt\tabc\tfile:///b\nOK")]
        [InlineData("GOOD/b.txt\tabc\tfile:///b\nOK")]
        [InlineData("GOOD\\b.txt\tabc\tfile:///b\nOK")]
        public void ABadManifestIsRefusedWhole(string answer)
        {
            var worker = new UpdateWorker { URL = Manifest(answer.Replace("GOOD", Serve("a.txt", "new a"))) + "main.php" };

            Assert.False(worker.CheckUpdate());
            worker.Dispose();
        }

        [Fact]
        public void FailedDownloadOrCopyLeavesFilesAsTheyWere()
        {
            File.WriteAllText("a.txt", "old a");
            // The hash "00" cannot match the download, so Download fails after Backup.
            var worker = new UpdateWorker { URL = Manifest(Serve("a.txt", "new a", "00") + "OK") + "main.php" };
            Assert.True(worker.CheckUpdate() && worker.Backup());
            Assert.False(worker.Download());
            worker.Dispose();

            // Reuses the disposed worker. The subfolder does not exist locally, so ApplyUpdate is
            // expected to fail, and Revert must restore a.txt.
            worker.URL = Manifest(Serve("a.txt", "new a") + Serve("missing/b.txt", "new b") + "OK") + "main.php";
            Assert.True(worker.CheckUpdate() && worker.Backup() && worker.Download());
            Assert.False(worker.ApplyUpdate());
            Assert.True(worker.Revert());
            worker.Dispose();

            Assert.Equal("old a", File.ReadAllText("a.txt"));
        }

        [Fact]
        public void BetaSettingsChangeTheServerAddress()
        {
            const string plain = "https://updates.example/main.php?module=checkversion2&version={0}&key=YOUR_API_KEY&type={1}";
            // The property leaves the {0} and {1} placeholders unfilled.
            Assert.Equal(plain, Program.UpdateServerURL);

            using (var key = Registry.CurrentUser.CreateSubKey(RegistryRoot))
            {
                key.SetValue("beta", "false");
                key.SetValue("betaURL", "http://beta.example/");
                key.SetValue("betaVersion", "3");
            }

            // When beta is "false", the other beta values are ignored.
            Assert.Equal(plain, Program.UpdateServerURL);

            using (var key = Registry.CurrentUser.CreateSubKey(RegistryRoot))
            {
                key.SetValue("beta", "true");
            }

            // betaURL replaces the host, betaVersion is appended to the module name, and debug is
            // added.
            Assert.Equal("http://beta.example/main.php?module=checkversion3&version={0}&key=YOUR_API_KEY&type={1}&debug=true", Program.UpdateServerURL);

            using (var key = Registry.CurrentUser.CreateSubKey(RegistryRoot))
            {
                key.DeleteValue("betaURL");
                key.DeleteValue("betaVersion");
            }

            Assert.Equal(plain + "&debug=true", Program.UpdateServerURL);
        }

        [Fact]
        public void ProgressWindowFollowsPast100AndClosesItself()
        {
            // Three advances of 34 reach 102, so the form must clamp the bar value and still
            // close.
            Program.Step = 34;
            var worker = new Thread(() =>
            {
                for (var i = 0; i < 3; i++)
                {
                    Thread.Sleep(300);
                    Program.AdvanceProgress();
                }
            });
            var closedAt = 0;
            var window = new Thread(() =>
            {
                // Run returns only when the form closes itself, and closedAt is read then.
                Application.Run(new UpdaterProgress());
                closedAt = Program.GetProgress();
            }) { IsBackground = true };
            // WinForms needs an STA thread, and this must be set before Start.
            window.SetApartmentState(ApartmentState.STA);

            worker.Start();
            window.Start();

            Assert.True(window.Join(15000));
            Assert.True(closedAt >= 100);
        }
    }
}
