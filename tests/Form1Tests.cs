/*
 * Tests for Form1 that call its private click handlers and read its private fields through
 * reflection, against an update server that is a temporary folder whose file URL the static
 * constructor writes once into the host's UpdateUrl setting. Each test's constructor makes the
 * test host's folder current, creates the server folder and copies the test assembly in as
 * Amouzesh.exe. Serve then writes Release.exe and the AmUp version file. Dispose ends any
 * Amouzesh_Update.exe processes and deletes the server and work files. Tests must run one at a
 * time because they share the current folder, the server path and the configuration.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace updater.Tests
{
    // Drives Form1's own handlers against an update server laid out in a temporary folder.
    // Form1 keeps its files in the working folder and deletes a bad update from its own folder,
    // so the tests work in the test host's folder, as the updater runs in its own.
    public class Form1Tests : IDisposable
    {
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        /// <summary>
        /// Dispose deletes each of these files; File.Delete does nothing for a file that is not
        /// there, so tests that never create one still clean up.
        /// </summary>
        static readonly string[] WorkFiles = { "Amouzesh.exe", "Amouzesh_Update.exe", "VerInfo.txt" };
        static readonly string server = Path.Combine(Path.GetTempPath(), "updater-tests-server");
        readonly string release = typeof(Form1).Assembly.Location; // updater.exe, file version 1.0.0.0
        /// <summary>
        /// xUnit builds a new class instance per test, so each test gets its own Form1.
        /// </summary>
        readonly Form1 form = new Form1();

        // Under Mono the test host keeps the first UpdateUrl it reads: it is set once, before any test.
        static Form1Tests()
        {
            Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            // The old entry is removed first so the setting holds only this value.
            config.AppSettings.Settings.Remove("UpdateUrl");
            config.AppSettings.Settings.Add("UpdateUrl", new Uri(server + "/").AbsoluteUri);
            config.Save();
            // Without the refresh, ConfigurationManager could keep serving the appSettings it had
            // already read.
            ConfigurationManager.RefreshSection("appSettings");
        }

        public Form1Tests()
        {
            Directory.SetCurrentDirectory(Application.StartupPath);
            Directory.CreateDirectory(server);
            // Overwrite is on so that a copy left behind by an aborted run cannot make this fail.
            File.Copy(release, "Amouzesh.exe", true);
        }

        public void Dispose()
        {
            // The form is disposed before its processes are ended and its files deleted.
            form.Dispose();
            EndUpdates();
            Directory.Delete(server, true);
            foreach (string file in WorkFiles)
                File.Delete(file);
        }

        // The server's Release.exe and AmUp: the version, then the release's SHA-1 unless another hash is given.
        void Serve(string version, string hash = null)
        {
            File.Copy(release, Path.Combine(server, "Release.exe"), true);
            // AmUp holds two lines: the version, then the hash.
            File.WriteAllLines(Path.Combine(server, "AmUp"), new[] { version, hash ?? Sha1(release) });
        }

        /// <summary>
        /// Produces uppercase hex with the dashes removed, so bytes 0A 1B give "0A-1B" and then
        /// "0A1B".
        /// </summary>
        static string Sha1(string file) =>
            BitConverter.ToString(SHA1.Create().ComputeHash(File.ReadAllBytes(file))).Replace("-", "");

        void Click(string handler) =>
            typeof(Form1).GetMethod(handler, Private).Invoke(form, new object[] { null, EventArgs.Empty });

        /// <summary>
        /// A wrong field name makes GetField return null, so GetValue throws
        /// NullReferenceException.
        /// </summary>
        static T Field<T>(Form1 of, string name) => (T)typeof(Form1).GetField(name, Private).GetValue(of);

        string Log => Field<TextBox>(form, "txtLog").Text;

        bool CanDownload => Field<Button>(form, "btnGetUpdate").Enabled;

        void Download()
        {
            Click("btnGetUpdate_Click");
            bool done = false;
            // The handler is attached after the click. The loop then pumps messages until
            // completion or for up to 30 seconds, so a hung download fails the asserts instead of
            // blocking the run.
            Field<WebClient>(form, "wc").DownloadFileCompleted += (s, e) => done = true;
            DateTime limit = DateTime.Now.AddSeconds(30);
            while (!done && DateTime.Now < limit)
                Application.DoEvents();
        }

        // Ends the Amouzesh_Update.exe processes that UpdateApp started, and counts them; it looks
        // for a second, as a started process shows its command line only once it runs.
        static int EndUpdates()
        {
            // A process seen again on a later pass is neither killed nor counted twice.
            var ended = new HashSet<int>();
            for (DateTime end = DateTime.Now.AddSeconds(1); DateTime.Now < end; Thread.Sleep(100))
                foreach (string proc in Directory.GetDirectories("/proc").Where(dir => Path.GetFileName(dir).All(char.IsDigit)))
                {
                    try
                    {
                        // Under Linux procfs, directories whose names are all digits are process
                        // ids.
                        int id = int.Parse(Path.GetFileName(proc));
                        if (!ended.Contains(id) && File.ReadAllText(proc + "/cmdline").Contains("Amouzesh_Update.exe"))
                        {
                            Process.GetProcessById(id).Kill();
                            ended.Add(id);
                        }
                    }
                    catch (Exception e) when (e is IOException || e is ArgumentException) { }
                }
            return ended.Count;
        }

        [Fact]
        public void Start_OpensWithEmptyLogAndDownloadDisabled()
        {
            Form1 opened = null;
            string log = null;
            // These start opposite to the expected results, so the test fails if the Idle handler
            // never runs.
            bool canDownload = true;
            EventHandler onIdle = null;
            onIdle = (s, e) =>
            {
                // The handler removes itself first so it runs only once. Closing the form ends
                // Application.Run, which lets Main return.
                Application.Idle -= onIdle;
                opened = Application.OpenForms.OfType<Form1>().Single();
                log = Field<TextBox>(opened, "txtLog").Text;
                canDownload = Field<Button>(opened, "btnGetUpdate").Enabled;
                opened.Close();
            };
            Application.Idle += onIdle;
            typeof(Form1).Assembly.GetType("updater.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.NotNull(opened);
            Assert.Equal("", log);
            Assert.False(canDownload);
        }

        [Fact]
        public void Exit_ClosesTheWindow()
        {
            form.Show();
            Click("btnExit_Click");
            // Passing requires the handler to close the window, not just hide it.
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void Check_ComparesServerVersionWithAmouzesh()
        {
            Serve("1.0.0.0");
            Click("btnCheckForUpdate_Click");
            Assert.Contains("نیازی به آپدیت نرم افزار وجود ندارد", Log);
            Assert.False(CanDownload);

            // The same form checks again after the server has moved to a newer version.
            Serve("2.0.0.0");
            Click("btnCheckForUpdate_Click");
            Assert.Contains("نسخه نرم\u200Cافزار فعلی : 1.0.0.0", Log);
            Assert.Contains("نسخه نرم\u200Cافزار سرور : 2.0.0.0", Log);
            Assert.True(CanDownload);
        }

        [Fact]
        public void Check_EmptyOrUnreachableVersionInfo_IsInvalid()
        {
            File.WriteAllText(Path.Combine(server, "AmUp"), "");
            Click("btnCheckForUpdate_Click");
            Assert.Contains("اطلاعات دریافتی معتبر نیست", Log);
            Assert.False(CanDownload);

            // No AmUp on the server: the VerInfo.txt of an earlier check must not pass for it.
            File.Delete(Path.Combine(server, "AmUp"));
            // This is a valid-looking file from an earlier check.
            File.WriteAllLines("VerInfo.txt", new[] { "2.0.0.0", Sha1(release) });
            Click("btnCheckForUpdate_Click");
            Assert.Contains("اطلاعات دریافتی معتبر نیست", Log);
            Assert.False(CanDownload);
        }

        [Fact]
        public void Check_UpdateFileAlreadyThere_AppliedWhenValid_DeletedWhenNot()
        {
            Serve("2.0.0.0");
            // The check must delete this file and keep download enabled, and it must start no
            // process.
            File.WriteAllText("Amouzesh_Update.exe", "not the release");
            Click("btnCheckForUpdate_Click");
            Assert.Contains("فایل دانلود شده معتبر نیست", Log);
            Assert.False(File.Exists("Amouzesh_Update.exe"));
            Assert.True(CanDownload);
            Assert.Equal(0, EndUpdates());

            // These are the release's exact bytes, so the hash matches AmUp and the form starts
            // it.
            File.Copy(release, "Amouzesh_Update.exe");
            Click("btnCheckForUpdate_Click");
            Assert.Contains("فایل آپدیت دانلود شده معتبر است", Log);
            Assert.Equal(1, EndUpdates());
        }

        [Fact]
        public void Download_MatchingHash_StartsTheUpdate()
        {
            Serve("2.0.0.0");
            Click("btnCheckForUpdate_Click");
            Download();
            Assert.Contains("هش فایل :\r\n" + Sha1(release), Log);
            Assert.Contains("صحت فایل تایید شد", Log);
            Assert.Equal(1, EndUpdates());
        }

        [Fact]
        public void Download_HashMismatchOrFailure_StartsNothing()
        {
            // "0000" can never equal a 40-digit SHA-1 hex string.
            Serve("2.0.0.0", "0000");
            Click("btnCheckForUpdate_Click");
            Download();
            Assert.Contains("فایل دانلود شده نامعتبر است", Log);
            Assert.Equal(0, EndUpdates());

            // With Release.exe gone, the download itself fails after a fresh check.
            File.Delete(Path.Combine(server, "Release.exe"));
            Click("btnCheckForUpdate_Click");
            Download();
            Assert.DoesNotContain("آپدیت دانلود شد", Log);
            Assert.Contains("دانلود فایل با مشکل مواجه شد", Log);
            Assert.True(CanDownload);
            Assert.Equal(0, EndUpdates());
        }
    }
}
