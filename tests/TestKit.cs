using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LorriRa;
using Xunit;

// UpdateApi reads its server from the environment, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorriRa.Tests
{
    /// <summary>An IUpgradeHost that records the log, as MainForm shows it.</summary>
    internal class RecordingHost : IUpgradeHost
    {
        public readonly List<string> Lines = new List<string>();
        public void Log(string msg) { Lines.Add(msg); }
        public void Progress(int percent, string status) { }
        public bool IsCancelRequested() { return false; }
    }

    /// <summary>Builds installs, packages and servers in a fresh temporary folder.</summary>
    internal class TestKit : IDisposable
    {
        public const string Secret = "test-secret";
        public static readonly string[] Channels = { "dingtalk", "feishu", "openclaw-weixin", "qqbot", "wecom" };
        public readonly string Root = Path.Combine(Path.GetTempPath(), "lorrira-" + Guid.NewGuid().ToString("N"));
        public readonly string App, Helper, Packs;
        private readonly List<HttpListener> servers = new List<HttpListener>();

        public TestKit()
        {
            App = Dir("app");
            Helper = Dir("helper");
            Packs = Dir("packs");
        }

        public string Dir(string rel)
        {
            string d = Path.Combine(Root, rel);
            Directory.CreateDirectory(d);
            return d;
        }

        public static void Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        }

        public static string ToJson(object o) { return new JavaScriptSerializer().Serialize(o); }

        public static string Sha(string text)
        {
            using (var sha = System.Security.Cryptography.SHA512.Create())
                return Sec.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        /// <summary>
        /// An install: exe, resources, licence, two resource versions with current/previous
        /// pointers, and the five channel folders with wecom broken (no entry file).
        /// </summary>
        public InstallInfo MakeInstall(string edition)
        {
            Write(Path.Combine(App, "柠檬虾.exe"), "stand-in");
            Write(Path.Combine(App, "resources", "app.asar"), "old shell");
            Write(Path.Combine(App, "resources", "old.txt"), "old file");
            Write(Dongle.LicensePath(App), "{\"edition\":\"" + edition + "\"}");
            string rv = ResourceRescue.RvDir(App);
            foreach (var v in new[] { new[] { "1.1.0", "current.json" }, new[] { "1.0.0", "previous.json" } })
            {
                string vdir = Path.Combine(rv, "versions", "res-" + v[0]);
                Write(Path.Combine(vdir, "core", "main.js"), "core " + v[0]);
                Write(Path.Combine(rv, v[1]), ToJson(new Dictionary<string, object> { { "version", v[0] }, { "dir", vdir } }));
            }
            Write(Path.Combine(App, "Data", ".openclaw", "openclaw.json"), "{\"channels\":{}}");
            foreach (var c in ChannelFiles("0.9"))
            {
                if (c.Key != "wecom/index.js") Write(Path.Combine(App, "Data", ".openclaw", "extensions", c.Key), c.Value);
            }
            return InstallLocator.FromDirectory(App);
        }

        /// <summary>Every file of the five channels, keyed as the channel manifest lists them.</summary>
        public static Dictionary<string, string> ChannelFiles(string version)
        {
            var files = new Dictionary<string, string>();
            foreach (string c in Channels)
            {
                files[c + "/openclaw.plugin.json"] = "{\"id\":\"" + c + "\",\"extensions\":[\"index.js\"]}";
                files[c + "/package.json"] = "{\"name\":\"" + c + "\"}";
                files[c + "/index.js"] = "// " + c + " " + version;
                files[c + "/node_modules/ws/index.js"] = "module.exports = {};";
            }
            return files;
        }

        /// <summary>Writes a zip of name → text entries.</summary>
        public static string Zip(string path, IDictionary<string, string> entries)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var e in entries)
                {
                    using (var w = new StreamWriter(zip.CreateEntry(e.Key).Open())) w.Write(e.Value);
                }
            }
            return path;
        }

        /// <summary>
        /// A package as FullRescue and ChannelRescue read it: manifest.json listing files (with
        /// their sha512 and size, or the listed overrides) and the payload under payloadRoot.
        /// </summary>
        public static string Package(string path, Dictionary<string, object> manifest, string payloadRoot,
                                     IDictionary<string, string> files, IDictionary<string, string> shaOverride = null)
        {
            manifest["payloadRoot"] = payloadRoot;
            manifest["files"] = files.Select(f => new Dictionary<string, object> {
                { "path", f.Key },
                { "sha512", shaOverride != null && shaOverride.ContainsKey(f.Key) ? shaOverride[f.Key] : Sha(f.Value) },
                { "size", Encoding.UTF8.GetByteCount(f.Value) } }).ToList();
            var entries = new Dictionary<string, string> { { "manifest.json", ToJson(manifest) } };
            foreach (var f in files) entries[payloadRoot + "/" + f.Key] = f.Value;
            return Zip(path, entries);
        }

        /// <summary>A rescue-latest.json node naming file (relative to Helper).</summary>
        public Dictionary<string, object> Node(string version, string file)
        {
            return new Dictionary<string, object> {
                { "version", version }, { "url", file },
                { "sha512", Sec.Sha512HexFile(Path.Combine(Helper, file)) },
                { "size", new FileInfo(Path.Combine(Helper, file)).Length } };
        }

        /// <summary>
        /// The drill manifest with a pro rescue package of version 2.0.0 holding resourceFiles
        /// (inner edition innerEdition) and the channel package of version 1.0.
        /// </summary>
        public void MakeHelper(Dictionary<string, string> resourceFiles, string innerEdition = "pro",
                               Dictionary<string, string> shaOverride = null, Dictionary<string, string> channelExtra = null)
        {
            Package(Path.Combine(Helper, "rescue-pro.zip"), new Dictionary<string, object> { { "version", "2.0.0" }, { "edition", innerEdition } },
                    "payload/resources", resourceFiles, shaOverride);
            var ch = ChannelFiles("1.0");
            var chZip = Package(Path.Combine(Helper, "channel.zip"), new Dictionary<string, object> { { "version", "1.0" } }, "payload/extensions", ch);
            if (channelExtra != null)
            {
                using (var zip = ZipFile.Open(chZip, ZipArchiveMode.Update))
                    foreach (var e in channelExtra)
                        using (var w = new StreamWriter(zip.CreateEntry("payload/extensions/" + e.Key).Open())) w.Write(e.Value);
            }
            Write(Path.Combine(Helper, "rescue-latest.json"), ToJson(new Dictionary<string, object> {
                { "pro", Node("2.0.0", "rescue-pro.zip") }, { "channel", Node("1.0", "channel.zip") } }));
        }

        /// <summary>Every file below dir, relative path → text, to compare before and after.</summary>
        public static SortedDictionary<string, string> Snapshot(string dir)
        {
            var s = new SortedDictionary<string, string>();
            if (Directory.Exists(dir))
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                    s[f.Substring(dir.Length)] = File.ReadAllText(f);
            return s;
        }

        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Starts the update stand-in on Packs and points UpdateApi at it with clientSecret.</summary>
        public void StartServer(string clientSecret = Secret)
        {
            int port = FreePort();
            servers.Add(LorriRa.Stubs.UpdateServer.Start(port, Packs, Secret));
            PointAt(port, clientSecret);
        }

        public static void PointAt(int port, string secret)
        {
            Environment.SetEnvironmentVariable("LORRIRA_UPDATE_URL", "http://127.0.0.1:" + port + "/api");
            Environment.SetEnvironmentVariable("LORRIRA_UPDATE_SECRET", secret);
        }

        /// <summary>
        /// A server answering each path with route's text, signed with Secret; alterBody changes
        /// the text after signing and alterSig replaces the signature; ageMs dates the answers back
        /// and nonce, when given, is used for every answer.
        /// </summary>
        public void StartFake(Func<string, string> route, bool alterBody = false, bool alterSig = false, long ageMs = 0, string nonce = null)
        {
            int port = FreePort();
            var l = new HttpListener();
            l.Prefixes.Add("http://127.0.0.1:" + port + "/");
            l.Start();
            servers.Add(l);
            new Thread(() => {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = l.GetContext(); } catch { return; }
                    byte[] raw = Encoding.UTF8.GetBytes(route(c.Request.Url.AbsolutePath).Replace("{self}", "http://127.0.0.1:" + port));
                    string ts = (Sec.MsNow() - ageMs).ToString(), n = nonce ?? Sec.RandomNonce(16);
                    c.Response.Headers["x-garvotia-timestamp"] = ts;
                    c.Response.Headers["x-garvotia-nonce"] = n;
                    c.Response.Headers["x-garvotia-auth"] = Sec.HmacB64(alterSig ? "other" : Secret, ts + "\n" + n + "\n" + Sec.Sha256Hex(raw));
                    if (alterBody) raw[raw.Length - 2] ^= 1;
                    c.Response.OutputStream.Write(raw, 0, raw.Length);
                    c.Response.Close();
                }
            }) { IsBackground = true }.Start();
            PointAt(port, Secret);
        }

        public void Dispose()
        {
            foreach (var s in servers) { try { s.Stop(); } catch { } }
            try { Directory.Delete(Root, true); } catch { }
        }
    }
}
