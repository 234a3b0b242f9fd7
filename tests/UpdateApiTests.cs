/*
 * Runs UpdateApi against the stub UpdateServer or against a signing responder from
 * TestKit.StartFake. One test follows a check and a signed download from start to end. The others
 * show that each of these fails with an Exception naming its reason: a changed body or signature,
 * an old timestamp, a repeated nonce, or a request signed with the wrong secret.
 */
using System;
using System.IO;
using Xunit;

namespace LorriRa.Tests
{
    public class UpdateApiTests
    {
        [Fact]
        public void CheckDescribesServedPacksAndDownloadYieldsTheirBytes()
        {
            using (var kit = new TestKit())
            {
                // Two shell packs are served, and Check must describe the newer one, 2.10.0.
                TestKit.Write(Path.Combine(kit.Packs, "pro", "app-2.0.9.asar"), "older shell");
                string shell = Path.Combine(kit.Packs, "pro", "app-2.10.0.asar");
                // 300000 ASCII characters make a 300000-byte file, the size Check must report.
                TestKit.Write(shell, new string('s', 300000));
                string res = TestKit.Zip(Path.Combine(kit.Packs, "pro", "resources-1.2.0.zip"), TestKit.ChannelFiles("1"));
                kit.StartServer();

                UpdateInfo info = UpdateApi.Check("pro");
                Assert.Equal("pro", info.Edition);
                Assert.Equal("2.10.0", info.Shell.Version);
                Assert.Equal(300000, info.Shell.Size);
                Assert.Equal(Sec.Sha512HexFile(shell), info.Shell.Sha512);
                Assert.Equal("1.2.0", info.Resources.Version);
                Assert.Equal(new FileInfo(res).Length, info.Resources.Size);
                Assert.Equal(Sec.Sha512HexFile(res), info.Resources.Sha512);

                string dest = Path.Combine(kit.Root, "dl.asar");
                long lastDone = 0, lastTotal = 0;
                // Progress is reported as (done, total), and the last call must cover the whole
                // file. The .part temporary must be gone once the download ends.
                UpdateApi.DownloadFile(UpdateApi.SignDownloadUrl(info.Shell.Key), dest, (d, t) => { lastDone = d; lastTotal = t; }, null);
                Assert.Equal(File.ReadAllBytes(shell), File.ReadAllBytes(dest));
                Assert.Equal(300000, lastDone);
                Assert.Equal(300000, lastTotal);
                Assert.False(File.Exists(dest + ".part"));
            }
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, true)]
        public void AlteredAnswerIsRefused(bool alterBody, bool alterSig)
        {
            using (var kit = new TestKit())
            {
                // alterBody flips one bit of the body after signing, and alterSig signs with
                // another key. Both must end in bad-signature.
                kit.StartFake(p => "{\"edition\":\"pro\",\"shell\":null,\"resources\":null}", alterBody, alterSig);
                var ex = Assert.Throws<Exception>(() => UpdateApi.Check("pro"));
                Assert.Contains("bad-signature", ex.Message);
            }
        }

        [Fact]
        public void StaleOrReplayedAnswerIsRefused()
        {
            const string answer = "{\"edition\":\"pro\",\"shell\":null,\"resources\":null}";
            using (var kit = new TestKit())
            {
                // Answers dated ten minutes back must be refused as stale.
                kit.StartFake(p => answer, ageMs: 10 * 60 * 1000);
                Assert.Contains("stale-timestamp", Assert.Throws<Exception>(() => UpdateApi.Check("pro")).Message);
            }
            using (var kit = new TestKit())
            {
                // Every answer reuses one nonce, so the first check passes and the second one sees
                // a repeated nonce. Each block has its own kit, so the stale server above is
                // already stopped.
                kit.StartFake(p => answer, nonce: Sec.RandomNonce(16));
                Assert.Equal("pro", UpdateApi.Check("pro").Edition);
                Assert.Contains("replayed-nonce", Assert.Throws<Exception>(() => UpdateApi.Check("pro")).Message);
            }
        }

        [Fact]
        public void RequestWithWrongSecretIsRefusedByServer()
        {
            using (var kit = new TestKit())
            {
                // The server keeps Secret while the client signs with another secret, so the
                // server answers 401 itself.
                kit.StartServer("wrong-secret");
                var ex = Assert.Throws<Exception>(() => UpdateApi.Check("pro"));
                Assert.Contains("HTTP 401", ex.Message);
                Assert.Contains("bad-signature", ex.Message);
            }
        }
    }
}
