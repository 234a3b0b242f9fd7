/*
 * Drives Upgrader through the same steps as the app's start flow. Prepare fetches and checks the
 * edition's shell pack, CloseApp stops the app, Apply swaps app.asar and keeps a backup, and
 * CleanupTemp removes the download folder. Further tests cover a pack refused in Prepare and the
 * launching and closing of a real process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace LorriRa.Tests
{
    public class UpgraderTests
    {
        [Fact]
        public void ShellUpgradeReplacesAsarKeepsBackupAndRollsBack()
        {
            using (var kit = new TestKit())
            {
                // Edition mid is read back from the licence, so Prepare fetches the pack served
                // under mid.
                var target = kit.MakeInstall("mid");
                string pack = Path.Combine(kit.Packs, "mid", "app-2.1.0.asar");
                TestKit.Write(pack, "new shell for mid");
                kit.StartServer();
                var host = new RecordingHost();

                // As MainForm.OnStart runs it.
                PreparedPayload payload = Upgrader.Prepare(kit.Helper, host, Dongle.ReadEdition(target.InstallDir));
                Upgrader.CloseApp(target, host);
                Upgrader.Apply(target, payload, host);
                Upgrader.CleanupTemp(payload);

                Assert.Equal("2.1.0", payload.Version);
                Assert.Equal("new shell for mid", File.ReadAllText(target.AsarPath));
                // The backup holds the replaced shell, which TryRestore puts back below.
                Assert.Equal("old shell", File.ReadAllText(Upgrader.BackupPath(target)));
                Assert.False(Directory.Exists(payload.TempDir));

                Upgrader.TryRestore(target, host);
                Assert.Equal("old shell", File.ReadAllText(target.AsarPath));
            }
        }

        [Fact]
        public void PackNotMatchingServerEntryIsRefusedBeforeInstallIsTouched()
        {
            using (var kit = new TestKit())
            {
                var target = kit.MakeInstall("pro");
                // The listed size, 9, matches the served "new shell", so only the sha512 differs.
                // {self} becomes this server's address in the signed URL.
                kit.StartFake(p =>
                    p == "/api/check" ? "{\"edition\":\"pro\",\"shell\":{\"key\":\"pro/app.asar\",\"name\":\"app.asar\",\"sha512\":\""
                                        + TestKit.Sha("other shell") + "\",\"size\":9,\"version\":\"2.1.0\"}}"
                    : p == "/api/sign" ? "{\"url\":\"{self}/dl/app.asar\"}"
                    : "new shell");

                var ex = Assert.Throws<Exception>(() => Upgrader.Prepare(kit.Helper, new RecordingHost(), "pro"));
                Assert.Contains("sha512", ex.Message);
                Assert.Equal("old shell", File.ReadAllText(target.AsarPath));
                // A refusal in Prepare leaves the shell unchanged and writes no backup.
                Assert.False(File.Exists(Upgrader.BackupPath(target)));
            }
        }

        [Fact]
        public void LaunchStartsTheAppAndCloseAppEndsIt()
        {
            using (var kit = new TestKit())
            {
                var target = kit.MakeInstall("pro");
                string src = Path.Combine(RepoRoot(), "stubs", "app", "app.c");
                Process.Start(new ProcessStartInfo("cc", "-o \"" + target.ExePath + "\" \"" + src + "\"") { UseShellExecute = false }).WaitForExit();

                Upgrader.Launch(target);
                Process app = null;
                // Polls up to 50 times at 100 ms, about five seconds. Reading MainModule throws
                // for processes it cannot inspect, and those count as no match.
                for (int i = 0; i < 50 && app == null; i++)
                {
                    Thread.Sleep(100);
                    app = Process.GetProcesses().FirstOrDefault(p => { try { return p.MainModule.FileName == target.ExePath; } catch { return false; } });
                }
                Assert.NotNull(app);

                var host = new RecordingHost();
                Upgrader.CloseApp(target, host);
                Assert.True(app.WaitForExit(5000));
                // CloseApp logs how many app processes it closed, here exactly one.
                Assert.Contains("已关闭 1 个柠檬虾进程。", host.Lines);
            }
        }

        private static string RepoRoot()
        {
            string d = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(d, "stubs"))) d = Path.GetDirectoryName(d.TrimEnd(Path.DirectorySeparatorChar));
            return d;
        }
    }
}
