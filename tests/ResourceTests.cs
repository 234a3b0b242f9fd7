/*
 * Exercises ResourceRescue on an install built by TestKit.MakeInstall, whose pointer files start
 * as current 1.1.0 and previous 1.0.0. Each test reads the pointers and version folders back
 * through Status and RvDir after a rollback, a reset or a redownload.
 */
using System;
using System.IO;
using Xunit;

namespace LorriRa.Tests
{
    public class ResourceTests
    {
        [Fact]
        public void RollbackSwapsCurrentAndPrevious()
        {
            using (var kit = new TestKit())
            {
                kit.MakeInstall("pro");
                // Rollback returns the version it switched to, which is the former previous one.
                Assert.Equal("1.0.0", ResourceRescue.Rollback(kit.App, new RecordingHost()));
                var s = ResourceRescue.Status(kit.App);
                Assert.Equal("1.0.0", s.CurrentVersion);
                Assert.Equal("1.1.0", s.PreviousVersion);
                Assert.True(s.CurrentDirExists && s.PreviousDirExists);
            }
        }

        [Fact]
        public void ResetBacksUpAndRemovesPointersThenRefuses()
        {
            using (var kit = new TestKit())
            {
                kit.MakeInstall("pro");
                string rv = ResourceRescue.RvDir(kit.App);
                // Reset renames each pointer to a .reset-bak copy instead of deleting it, so both
                // old versions stay readable below.
                ResourceRescue.ResetToBuiltin(kit.App, new RecordingHost());
                Assert.Null(ResourceRescue.Status(kit.App).CurrentVersion);
                Assert.False(File.Exists(Path.Combine(rv, "previous.json")));
                Assert.Contains("1.1.0", File.ReadAllText(Path.Combine(rv, "current.json.reset-bak")));
                Assert.Contains("1.0.0", File.ReadAllText(Path.Combine(rv, "previous.json.reset-bak")));

                // With no pointers left, the second reset must throw a plain Exception, because
                // Assert.Throws rejects subclasses.
                Assert.Throws<Exception>(() => ResourceRescue.ResetToBuiltin(kit.App, new RecordingHost()));
            }
        }

        [Fact]
        public void RedownloadInstallsLocalPackCheckedAgainstServer()
        {
            using (var kit = new TestKit())
            {
                kit.MakeInstall("pro");
                var files = TestKit.ChannelFiles("1");
                string served = TestKit.Zip(Path.Combine(kit.Packs, "pro", "resources-1.2.0.zip"), files);
                // The copy in Helper has the same bytes the server lists for resources-1.2.0.zip,
                // so Redownload can install it from disk and still compare it with the server's
                // entry.
                File.Copy(served, Path.Combine(kit.Helper, "resources-1.2.0.zip"));
                kit.StartServer();
                var host = new RecordingHost();

                Assert.Equal("1.2.0", ResourceRescue.Redownload(kit.Helper, kit.App, "pro", host));

                var s = ResourceRescue.Status(kit.App);
                Assert.Equal("1.2.0", s.CurrentVersion);
                // The replaced 1.1.0 moves down to previous.
                Assert.Equal("1.1.0", s.PreviousVersion);
                string dir = Path.Combine(ResourceRescue.RvDir(kit.App), "versions", "res-1.2.0");
                Assert.Equal(files["qqbot/index.js"], File.ReadAllText(Path.Combine(dir, "qqbot", "index.js")));
                // The log must carry the message that marks the offline resource pack being used.
                Assert.Contains(host.Lines, l => l.Contains("离线资源包"));
            }
        }
    }
}
