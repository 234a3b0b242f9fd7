/*
 * Checks InstallLocator.FromDirectory on folders built by TestKit: the fields it fills for a
 * picked install, how an uninstaller beside the exe and a missing resources folder show up in the
 * result, and the refusal of a folder that lacks 柠檬虾.exe.
 */
using System;
using System.IO;
using Xunit;

namespace LorriRa.Tests
{
    public class LocatorTests
    {
        [Fact]
        public void PickedFolderGivesItsInstallFields()
        {
            using (var kit = new TestKit())
            {
                var t = kit.MakeInstall("pro");
                Assert.Equal(kit.App, t.InstallDir);
                Assert.Equal(Path.Combine(kit.App, "柠檬虾.exe"), t.ExePath);
                Assert.Equal(Path.Combine(kit.App, "resources", "app.asar"), t.AsarPath);
                Assert.Equal("old shell".Length, t.AsarSize);
                Assert.Equal(File.GetLastWriteTime(t.AsarPath), t.AsarModified);
                // Read marks an install portable when no "Uninstall *.exe" sits beside the exe, so
                // the install MakeInstall builds is expected to have none.
                Assert.True(t.Portable);
                Assert.False(t.Removable);
                // Drive is the root of the drive whose root is the longest prefix of the folder
                // (for example "C:\"), so the install path must start with it.
                Assert.StartsWith(t.Drive, kit.App);

                // An uninstaller marks the installed kind; a folder without resources is still found.
                string broken = kit.Dir("broken");
                TestKit.Write(Path.Combine(broken, "柠檬虾.exe"), "stand-in");
                TestKit.Write(Path.Combine(broken, "Uninstall 柠檬虾.exe"), "stand-in");
                var b = InstallLocator.FromDirectory(broken);
                Assert.False(b.Portable);
                // With no resources\app.asar, Read never sets AsarSize or AsarModified, so both
                // keep their defaults: 0 and default(DateTime).
                Assert.Equal(0, b.AsarSize);
                Assert.Equal(default(DateTime), b.AsarModified);
                Assert.Contains("安装版", b.Display);
            }
        }

        [Fact]
        public void FolderWithoutExeIsRefusedWithAReason()
        {
            using (var kit = new TestKit())
            {
                TestKit.Write(Path.Combine(kit.App, "resources", "app.asar"), "x");
                // FromDirectory looks for the exe in the picked folder only, so an app.asar alone
                // there does not count as an install.
                var ex = Assert.Throws<Exception>(() => InstallLocator.FromDirectory(kit.App));
                Assert.Contains("柠檬虾.exe", ex.Message);
            }
        }
    }
}
