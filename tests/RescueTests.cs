/*
 * Exercises the rescue path on installs built by TestKit. FullRescue.Run replaces resources,
 * repairs channels and leaves a backup, which RestoreLastBackup then puts back. A table of faulty
 * packages must each be refused with a matching message while resources and pointer files stay
 * untouched. A channel package carrying an unlisted file is refused, and Dongle.ReadEdition maps
 * license texts to editions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;

namespace LorriRa.Tests
{
    public class RescueTests
    {
        /// <summary>
        /// Relative path and content of each file in the rescue package; after Run, resources is
        /// expected to hold exactly these two files.
        /// </summary>
        private static readonly Dictionary<string, string> Fresh = new Dictionary<string, string> {
            { "app.asar", "clean shell 2.0.0" }, { "locales/zh-CN.pak", "zh-CN 2.0.0" } };

        /// <summary>
        /// Path of a channel folder under the install's Data\.openclaw\extensions; an empty rel
        /// gives the extensions folder itself.
        /// </summary>
        private static string Ext(TestKit kit, string rel)
        {
            return Path.Combine(kit.App, "Data", ".openclaw", "extensions", rel);
        }

        [Fact]
        public void OneClickRescueRestoresResourcesAndChannelsThenBackupComesBack()
        {
            using (var kit = new TestKit())
            {
                var target = kit.MakeInstall("pro");
                kit.MakeHelper(Fresh);
                var oldResources = TestKit.Snapshot(Path.Combine(kit.App, "resources"));
                // Captured before the rescue so the test can show that the license file comes
                // through unchanged.
                string lic = File.ReadAllText(Dongle.LicensePath(kit.App));
                var host = new RecordingHost();

                string ver = FullRescue.Run(kit.Helper, target, Dongle.ReadEdition(target.InstallDir), host, false);

                Assert.Equal("2.0.0", ver);
                var now = TestKit.Snapshot(Path.Combine(kit.App, "resources"));
                // Snapshot keys are relative paths with a leading separator; turning backslashes
                // into slashes lets one expected list hold on Windows and on Unix, and the
                // comparison is order-sensitive.
                Assert.Equal(new[] { "/app.asar", "/locales/zh-CN.pak" }, new List<string>(now.Keys).ConvertAll(k => k.Replace('\\', '/')));
                Assert.Equal("clean shell 2.0.0", now[Path.DirectorySeparatorChar + "app.asar"]);
                Assert.Equal(lic, File.ReadAllText(Dongle.LicensePath(kit.App)));
                Assert.Equal("{\"channels\":{}}", File.ReadAllText(Path.Combine(kit.App, "Data", ".openclaw", "openclaw.json")));
                // The newest backup folder must hold the resources exactly as they were before
                // Run.
                Assert.Equal(oldResources, TestKit.Snapshot(FullRescue.LatestBackupDir(kit.App)));
                // The broken channel is rebuilt from the package; the healthy ones keep their files.
                Assert.Equal("// wecom 1.0", File.ReadAllText(Ext(kit, "wecom/index.js")));
                Assert.Equal("// qqbot 0.9", File.ReadAllText(Ext(kit, "qqbot/index.js")));
                Assert.Equal(5, Directory.GetDirectories(Ext(kit, "")).Length);

                // Restoring brings the old resources back and uses up the backup, so HasBackup is
                // false afterwards.
                FullRescue.RestoreLastBackup(target, host);
                Assert.Equal(oldResources, TestKit.Snapshot(Path.Combine(kit.App, "resources")));
                Assert.False(FullRescue.HasBackup(kit.App));
            }
        }

        /// <summary>
        /// Each row plants one fault in the helper's package and names a fragment the error message
        /// must contain.
        /// </summary>
        [Theory]
        [InlineData("package-sha", "sha512 不一致")]
        [InlineData("inner-edition", "内嵌版本与授权版本不一致")]
        [InlineData("extracted-file", "个文件校验失败")]
        [InlineData("zip-slip", "zip-slip")]
        public void RefusedPackageLeavesResourcesAndPointersAsTheyWere(string fault, string reason)
        {
            using (var kit = new TestKit())
            {
                var target = kit.MakeInstall("pro");
                var files = new Dictionary<string, string>(Fresh);
                // An entry whose path climbs out of the extraction folder; the last assertion
                // checks that nothing landed beside the install.
                if (fault == "zip-slip") files["../escaped.txt"] = "outside";
                // inner-edition builds the package for "mid" while the license says "pro";
                // extracted-file lists app.asar with the hash of different text, so checking the
                // extracted file must fail.
                kit.MakeHelper(files, fault == "inner-edition" ? "mid" : "pro",
                               fault == "extracted-file" ? new Dictionary<string, string> { { "app.asar", TestKit.Sha("other") } } : null);
                // Swaps the package's real sha512 in rescue-latest.json for another hash; Replace
                // is ordinal and case-sensitive, so it only takes effect if the JSON holds the hex
                // in the same case that Sha512HexFile returns.
                if (fault == "package-sha")
                {
                    string json = Path.Combine(kit.Helper, "rescue-latest.json");
                    string sha = Sec.Sha512HexFile(Path.Combine(kit.Helper, "rescue-pro.zip"));
                    File.WriteAllText(json, File.ReadAllText(json).Replace(sha, TestKit.Sha("other package")));
                }
                // Taken before the failed run so that the later assertions can show that a refusal
                // leaves both folders byte for byte as they were.
                var resources = TestKit.Snapshot(Path.Combine(kit.App, "resources"));
                var pointers = TestKit.Snapshot(ResourceRescue.RvDir(kit.App));

                var ex = Assert.Throws<Exception>(() => FullRescue.Run(kit.Helper, target, "pro", new RecordingHost(), false));
                Assert.Contains(reason, ex.Message);

                Assert.Equal(resources, TestKit.Snapshot(Path.Combine(kit.App, "resources")));
                Assert.Equal(pointers, TestKit.Snapshot(ResourceRescue.RvDir(kit.App)));
                Assert.False(File.Exists(Path.Combine(kit.App, "escaped.txt")));
            }
        }

        [Fact]
        public void ChannelPackageWithUnlistedFileIsRefused()
        {
            using (var kit = new TestKit())
            {
                kit.MakeInstall("pro");
                // wecom/extra.js is added to the channel package without being listed in it;
                // EnsureChannels must name it in the error and leave the extensions folder
                // unchanged.
                kit.MakeHelper(Fresh, channelExtra: new Dictionary<string, string> { { "wecom/extra.js", "unlisted" } });
                var before = TestKit.Snapshot(Ext(kit, ""));

                var ex = Assert.Throws<Exception>(() => ChannelRescue.EnsureChannels(kit.Helper, kit.App, new RecordingHost()));
                Assert.Contains("wecom/extra.js", ex.Message);
                Assert.Equal(before, TestKit.Snapshot(Ext(kit, "")));
            }
        }

        /// <summary>
        /// The kit's default license reads as "pro"; in each pair below, the first string is the
        /// license text and the second is the expected edition.
        /// </summary>
        [Fact]
        public void DongleAcceptsOnlyProAndMid()
        {
            using (var kit = new TestKit())
            {
                string lic = Dongle.LicensePath(kit.App);
                Assert.Equal("pro", Dongle.ReadEdition(kit.App));
                // The match is case-sensitive ("MID" gives pro), and an unknown edition or text
                // that is not JSON falls back to pro.
                foreach (var c in new[] { new[] { "{\"edition\":\"mid\"}", "mid" }, new[] { "{\"edition\":\"pro\"}", "pro" },
                                          new[] { "{\"edition\":\"MID\"}", "pro" }, new[] { "{\"edition\":\"max\"}", "pro" }, new[] { "not json", "pro" } })
                {
                    TestKit.Write(lic, c[0]);
                    Assert.Equal(c[1], Dongle.ReadEdition(kit.App));
                }
            }
        }
    }
}
