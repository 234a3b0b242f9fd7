/*
 * Loads a rescue manifest as JSON and turns one named node of it into a RescueEntry with a usable
 * download address. The manifest comes from rescue-latest.json in the helper directory when that
 * file exists, and otherwise over HTTP from the fixed ManifestUrl. FetchManifest and
 * FetchChannelEntry differ only in which node they pick, and both run LoadRoot, then ReadEntry,
 * then ResolveUrl. LoadRoot reports whether the local file was used and which base relative URLs
 * resolve against, and those two values must reach ResolveUrl together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;

namespace LorriRa
{
    /// <summary>
    /// 自救客户端：读取自救清单（本地 rescue-latest.json 优先，否则取线上固定地址），
    /// 按节点取出下载条目并解析出可用的下载地址。
    /// </summary>
    public static class RescueClient
    {
        /// <summary>固定的线上自救清单地址</summary>
        public const string ManifestUrl = "https://rescue.example/rescue/rescue-latest.json";

        /// <summary>清单里的自救通道键名</summary>
        public const string CHANNEL_NODE = "channel";

        static RescueClient()
        {
            // 部分老系统默认不启用 TLS1.2，需显式打开
            try
            {
                // The |= keeps any protocols already enabled and only adds TLS 1.2. The setting is
                // process-wide, so it applies to every later HttpWebRequest once this class has
                // been touched.
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            }
            catch
            {
                // 运行环境不支持时忽略
            }
        }

        /// <summary>
        /// 优先读 helperDir\rescue-latest.json（离线/演练）；否则读 ManifestUrl（线上清单）。
        /// 选择 edition 节点（为空时用 pro）并解析 url。
        /// </summary>
        public static RescueEntry FetchManifest(string helperDir, string edition)
        {
            // A null or empty edition falls back to the pro node. Any other value is used verbatim
            // as the node key.
            string ed = string.IsNullOrEmpty(edition) ? "pro" : edition;
            string manifestBase;
            bool offline;
            Dictionary<string, object> root = LoadRoot(helperDir, out manifestBase, out offline);
            return ReadEntry(root, ed, manifestBase, offline, helperDir);
        }

        /// <summary>
        /// 直接取清单里的"自救通道"条目（channel 节点），与 edition 无关。
        /// 优先读 helperDir\rescue-latest.json（离线/演练）；否则读 ManifestUrl。
        /// </summary>
        public static RescueEntry FetchChannelEntry(string helperDir)
        {
            string manifestBase;
            bool offline;
            Dictionary<string, object> root = LoadRoot(helperDir, out manifestBase, out offline);
            // The returned entry's Edition is "channel", because ReadEntry stores the node name
            // there.
            return ReadEntry(root, CHANNEL_NODE, manifestBase, offline, helperDir);
        }

        /// <summary>读清单根对象（<see cref="FetchManifest"/> 与 <see cref="FetchChannelEntry"/> 共用）。</summary>
        private static Dictionary<string, object> LoadRoot(string helperDir, out string manifestBase, out bool offline)
        {
            string json;
            string localManifest = null;
            try
            {
                localManifest = Path.Combine(helperDir, "rescue-latest.json");
            }
            catch
            {
                // helperDir 为空或含非法字符时 Path.Combine 会抛错，视同本地清单不存在
            }
            // The local file wins whenever it exists. If reading or parsing it fails, the
            // exception propagates and there is no fallback to the network.
            if (!string.IsNullOrEmpty(localManifest) && File.Exists(localManifest))
            {
                // 离线演练：可选的自救描述文件
                json = File.ReadAllText(localManifest, System.Text.Encoding.UTF8);
                manifestBase = helperDir;    // url 相对路径基于 helper 目录
                offline = true;
            }
            else
            {
                // 线上清单：固定地址
                json = HttpGetString(ManifestUrl);
                manifestBase = ManifestUrl;  // url 可为相对 ManifestUrl 的路径，也可为绝对 https URL
                offline = false;
            }

            // Text that parses but is not a JSON object, such as an array or a bare string, yields
            // null here and is rejected.
            Dictionary<string, object> rootObj = Json.AsObj(Json.Parse(json));
            if (rootObj == null)
            {
                throw new Exception("自救清单返回格式不正确。");
            }
            return rootObj;
        }

        /// <summary>从清单根对象里取节点并解析出 RescueEntry（含相对路径解析）。</summary>
        private static RescueEntry ReadEntry(Dictionary<string, object> root,
                                             string nodeName,
                                             string manifestBase,
                                             bool offline,
                                             string helperDir)
        {
            Dictionary<string, object> entry = Json.AsObj(Json.Get(root, nodeName));
            if (entry == null)
            {
                throw new Exception("自救清单中没有登记 " + nodeName + " 条目。");
            }

            // Version, Sha512 and Size are copied as given and may be null or 0 when absent; only
            // url is required. Edition receives the node name, so it is "pro" when FetchManifest
            // got an empty edition.
            RescueEntry re = new RescueEntry
            {
                Edition = nodeName,
                Version = Json.GetStr(entry, "version"),
                Url = Json.GetStr(entry, "url"),
                Sha512 = Json.GetStr(entry, "sha512"),
                Size = Json.GetLong(entry, "size", 0)
            };

            if (string.IsNullOrEmpty(re.Url))
            {
                throw new Exception("自救清单缺少下载地址（url）。");
            }

            // 解析相对/绝对/file URL
            re.ResolvedUrl = ResolveUrl(manifestBase, re.Url, offline, helperDir);
            return re;
        }

        /// <summary>HTTP GET 返回完整字符串</summary>
        private static string HttpGetString(string url)
        {
            // Redirects are followed, and the response and per-read timeouts are both 60 s.
            // GetResponse throws a WebException on an error status, so callers get an exception
            // rather than an error page.
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "GET";
            req.AllowAutoRedirect = true;
            req.Timeout = 60000;
            req.ReadWriteTimeout = 60000;

            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (MemoryStream ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                return System.Text.Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// 解析 manifest 中的下载地址：
        ///   1) 形如 http:// https:// file:// —— 绝对地址，原样使用
        ///   2) 否则视为相对路径：离线模式基于 helperDir；线上模式基于清单 URL 的目录部分
        /// </summary>
        private static string ResolveUrl(string manifestBase, string url, bool offline, string helperDir)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
                url.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            if (offline)
            {
                // 离线：相对路径基于 helperDir（把 / 转成反斜杠）
                string relOff = url.Replace('/', Path.DirectorySeparatorChar);
                // Example: helperDir C:\h with url "pkg/a.zip" gives C:\h\pkg\a.zip. GetFullPath
                // also collapses ".." segments, so "../a.zip" gives C:\a.zip.
                return Path.GetFullPath(Path.Combine(helperDir, relOff));
            }

            // 线上：相对 ManifestUrl 的目录部分
            int slash = manifestBase.LastIndexOf('/');
            // Keeps everything up to and including the manifest URL's last slash. Example: a base
            // ending in /rescue/rescue-latest.json with url "/files/a.zip" yields
            // .../rescue/files/a.zip. The trimmed leading slash keeps the result under the
            // manifest's directory instead of the host root.
            string baseDir = slash >= 0 ? manifestBase.Substring(0, slash + 1) : manifestBase;
            string relUrl = url.TrimStart('/');
            return baseDir + relUrl;
        }
    }
}
