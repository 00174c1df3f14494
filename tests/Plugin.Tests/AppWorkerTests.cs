/*
 * Tests the worker that fetches the guest-screen app from an update source, installs it under the
 * configs folder's App directory and launches it. Source builds that source on disk as a file URI,
 * Installed and Starts read back what the worker left behind, and StartWithSource sets the source
 * in the saved config before the plugin starts. Most tests wait for the first launch and then call
 * LaunchAppWorker.Elapsed directly to drive later checks. The tests cover updating, an unreachable
 * source, a failed download, reinstalling on a build change, and the two switches that turn
 * everything off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Autofac;
using Plugin.App.Models.Config;
using Plugin.App.Workers;
using Xunit;

namespace Plugin.Tests
{
    public class AppWorkerTests
    {
        /// <summary>An update source: version.txt, and {version}.zip with a folder per build holding the app.</summary>
        private static string Source(Front front, string version, bool withArchive = true, params string[] builds)
        {
            // Every call uses the same "updates" folder under the test root, so a test that needs
            // another version edits the files in place rather than calling Source again.
            var source = Directory.CreateDirectory(Path.Combine(front.Root, "updates")).FullName;
            // The version is written with a trailing newline, while the update in the first test
            // writes "1.1.0" without one, so the worker is expected to read both forms.
            File.WriteAllText(Path.Combine(source, "version.txt"), version + "\n");
            var content = Path.Combine(front.Root, "content");
            // Each build gets its own folder in the archive, for example
            // content/windows/GuestScreenApp.exe, built from the executable copied into the test
            // output.
            foreach (var build in builds)
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GuestScreenApp.exe"),
                    Path.Combine(Directory.CreateDirectory(Path.Combine(content, build)).FullName, "GuestScreenApp.exe"));
            // With withArchive false, version.txt names a version whose zip does not exist, which
            // is how Failed_download_installs_nothing makes the download fail.
            if (withArchive)
                ZipFile.CreateFromDirectory(content, Path.Combine(source, version + ".zip"));
            return new Uri(source).AbsoluteUri;
        }

        /// <summary>
        /// installed.txt holds two lines, the version and then the build, as the assertions
        /// {"1.0.0", "windows"} show.
        /// </summary>
        private static string[] Installed(Front front) => File.ReadAllLines(Path.Combine(front.Configs, "App", "installed.txt"));

        private static string[] Starts(Front front)
        {
            var log = Path.Combine(front.Configs, "GuestScreenApp.log");
            // The launched app adds a line to this log on each start, and the first line is read
            // as a process id further down; an empty array means the app has not been started yet.
            return File.Exists(log) ? File.ReadAllLines(log) : new string[0];
        }

        /// <summary>
        /// The front is created first because the source path depends on front.Root, and only then
        /// is the update source written into its config.
        /// </summary>
        private static Front StartWithSource(Func<Front, string> source, Action<GuestScreenConfig> configure = null)
        {
            var front = new Front(configure);
            front.Configure(c => c.AppSettings.UpdateSource = source(front));
            return front.Start();
        }

        [Fact]
        public void Installs_the_latest_version_starts_the_app_once_and_an_update_restarts_it()
        {
            // Both builds are in the archive, but only "windows" is installed when no BuildName is
            // configured.
            using var front = StartWithSource(f => Source(f, "1.0.0", true, "windows", "linux"));
            Assert.True(Front.WaitFor(() => Starts(front).Length == 1, 10));
            Assert.Equal(new[] { "1.0.0", "windows" }, Installed(front));
            Assert.True(File.Exists(Path.Combine(front.Configs, "App", "GuestScreenApp.exe")));

            var worker = front.Plugin.Container.Resolve<LaunchAppWorker>();
            // A second Elapsed with an unchanged version must not launch another copy, so one
            // start is still expected after the wait.
            worker.Elapsed();
            Thread.Sleep(1000);
            Assert.Single(Starts(front));

            // The running app is stopped before its folder is replaced, and the new version is started at once.
            var updates = Path.Combine(front.Root, "updates");
            // The update is the same archive under a new name, so only the version number changes
            // from 1.0.0 to 1.1.0.
            File.Copy(Path.Combine(updates, "1.0.0.zip"), Path.Combine(updates, "1.1.0.zip"));
            File.WriteAllText(Path.Combine(updates, "version.txt"), "1.1.0");
            worker.Elapsed();
            // No wait is needed here: installed.txt already names 1.1.0 when Elapsed returns, and
            // only the restart is awaited.
            Assert.Equal(new[] { "1.1.0", "windows" }, Installed(front));
            Assert.True(Front.WaitFor(() => Starts(front).Length == 2, 3));
        }

        [Fact]
        public void Unreachable_source_downloads_and_launches_nothing()
        {
            using var front = StartWithSource(f => new Uri(Path.Combine(f.Root, "missing")).AbsoluteUri);
            Assert.True(Front.WaitFor(() => front.Log.Contains("Источник обновлений приложения недоступен")));
            Assert.False(Directory.Exists(Path.Combine(front.Configs, "App")));
        }

        [Fact]
        public void Failed_download_installs_nothing()
        {
            using var front = StartWithSource(f => Source(f, "1.0.0", false, "windows"));
            Assert.True(Front.WaitFor(() => front.Log.Contains("Ошибка скачивания приложения.")));
            Assert.False(Directory.Exists(Path.Combine(front.Configs, "App")));
        }

        [Fact]
        public void Same_version_and_build_only_launches_and_another_build_is_installed_again()
        {
            using var front = StartWithSource(f => Source(f, "2.1.0", true, "windows", "linux"));
            Assert.True(Front.WaitFor(() => Starts(front).Length == 1, 10));
            front.Plugin.Dispose();
            // The plugin is disposed and the app is killed by the pid logged at its first start,
            // so the next Start begins with no running app.
            Process.GetProcessById(int.Parse(Starts(front)[0])).Kill();
            Thread.Sleep(500);

            // With the archive moved out of the source, no download can succeed, so the second
            // launch proves that an installed matching version and build are started without being
            // fetched again.
            File.Move(Path.Combine(front.Root, "updates", "2.1.0.zip"), Path.Combine(front.Root, "2.1.0.zip"));
            front.Start();
            Assert.True(Front.WaitFor(() => Starts(front).Length == 2, 10));
            Assert.Equal(new[] { "2.1.0", "windows" }, Installed(front));
            front.Plugin.Dispose();

            // The archive is put back and the build is switched to linux; the same version with
            // another build has to be downloaded and installed again.
            File.Move(Path.Combine(front.Root, "2.1.0.zip"), Path.Combine(front.Root, "updates", "2.1.0.zip"));
            front.Configure(c => c.AppSettings.BuildName = "linux");
            front.Start();
            Assert.True(Front.WaitFor(() => Installed(front)[1] == "linux", 10));
        }

        /// <summary>
        /// Each case turns off one of the two switches, and either one alone is enough to stop both
        /// installing and launching.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void Nothing_is_done_when_the_plugin_or_the_app_is_disabled(bool pluginEnabled, bool appEnabled)
        {
            using var front = StartWithSource(f => Source(f, "1.0.0", true, "windows"), c =>
            {
                c.PluginEnabled = pluginEnabled;
                c.AppSettings.Enabled = appEnabled;
            });
            // There is nothing to wait for here, so a fixed pause gives the worker time to act
            // before checking that it did not.
            Thread.Sleep(1500);
            Assert.False(Directory.Exists(Path.Combine(front.Configs, "App")));
            Assert.Empty(Starts(front));
        }
    }
}
