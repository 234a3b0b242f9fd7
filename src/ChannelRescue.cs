/*
 * Checks a fixed set of five channel component folders under the install's extensions folder and
 * rebuilds only the broken ones from a downloaded package. EnsureChannels first runs
 * IsChannelMaterialized on each name. If any fail, it fetches the channel entry, downloads the zip
 * into a per-run staging folder and checks the whole zip. It then reads the zip's own manifest,
 * extracts only the broken names, verifies every staged file against that manifest, and only then
 * swaps folders in. The staging folder is deleted in a finally block on success or failure, and
 * exceptions from these steps reach the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace LorriRa
{
    // 渠道组件（内置 5 个消息渠道）自救：只重建损坏的组件目录，不碰 openclaw.json
    // （现有账号/配置原样保留）。
    //
    // 安全约束：
    //  1) 读/删/搬/写的路径只有 Data\.openclaw\extensions 下的 5 个固定名字，
    //     以及本次自救自己建的临时目录；
    //  2) 解压目标只能是那 5 个名字之一（名单硬编码，不来自清单内容拼路径）；
    //  3) 新组件先放到临时目录并逐文件校验通过后，才“先改名旧目录→再搬新目录→最后删旧目录”，
    //     搬入失败时把旧目录改回原名。
    public static class ChannelRescue
    {
        /// <summary>
        /// The only folder names this class checks or replaces. Extraction accepts only the broken
        /// subset of this list, never names built from package contents.
        /// </summary>
        private static readonly string[] ENTRIES =
            { "dingtalk", "feishu", "openclaw-weixin", "qqbot", "wecom" };

        // node_modules 里只有这些条目时不算真正装好了依赖。
        private static readonly string[] HOISTED_SKIP = { ".bin", ".package-lock.json" };

        // 检测单个渠道组件目录是否完整；internal 便于测试直接断言。
        internal static bool IsChannelMaterialized(string extDir, out string reason)
        {
            // Checks run in a fixed order; the first failure sets reason and returns false, and
            // reason stays null only on success. Example: a folder with both JSON files but no
            // node_modules returns false with the missing-node_modules reason.
            reason = null;
            if (!Directory.Exists(extDir))
            {
                reason = "目录缺失";
                return false;
            }
            string pluginJson = Path.Combine(extDir, "openclaw.plugin.json");
            string packageJson = Path.Combine(extDir, "package.json");
            if (!File.Exists(pluginJson))
            {
                reason = "缺少 openclaw.plugin.json";
                return false;
            }
            if (!File.Exists(packageJson))
            {
                reason = "缺少 package.json";
                return false;
            }
            Dictionary<string, object> pl;
            try
            {
                // Any exception inside this try gets the same unparsable-manifest reason, whether
                // it comes from reading the file, parsing it or checking the listed entry files.
                pl = Json.AsObj(Json.Parse(File.ReadAllText(pluginJson, Encoding.UTF8)));
                if (pl == null)
                {
                    reason = "openclaw.plugin.json 无法解析";
                    return false;
                }
                // 清单里列出的入口文件都应该存在。
                List<string> entries = Json.GetStrList(pl, "extensions");
                for (int k = 0; k < entries.Count; k++)
                {
                    // Manifest entry paths use forward slashes and are resolved relative to the
                    // component folder, so 'dist/index.js' is checked at <extDir>\dist\index.js.
                    string rel = entries[k].Replace('/', Path.DirectorySeparatorChar);
                    if (!File.Exists(Path.Combine(extDir, rel)))
                    {
                        reason = "入口文件缺失 " + entries[k];
                        return false;
                    }
                }
            }
            catch
            {
                reason = "openclaw.plugin.json 无法解析";
                return false;
            }
            string mods = Path.Combine(extDir, "node_modules");
            if (!Directory.Exists(mods))
            {
                reason = "缺少 node_modules";
                return false;
            }
            // 只剩 HOISTED_SKIP 里的条目时按空目录处理。
            // A node_modules holding only .bin or .package-lock.json counts as empty, so a
            // folder where install never completed is rebuilt.
            bool realEntry = false;
            // Only the top level of node_modules is listed, and the loop stops at the first name
            // not in HOISTED_SKIP; that entry's contents are not inspected.
            string[] children = Directory.GetFileSystemEntries(mods);
            for (int a = 0; a < children.Length; a++)
            {
                string n = Path.GetFileName(children[a]);
                if (Array.IndexOf(HOISTED_SKIP, n) >= 0)
                {
                    continue;
                }
                realEntry = true;
                break;
            }
            if (!realEntry)
            {
                reason = "node_modules 为空";
                return false;
            }
            return true;
        }

        // 下载渠道包 → zip 整体校验 → 读 zip 内嵌 manifest.json 逐文件校验 →
        // 只把有问题的组件目录替换掉。
        public static void EnsureChannels(string helperDir, string installDir, IUpgradeHost ui)
        {
            // CreateDirectory does nothing when the folder exists. When it is missing, it is
            // created here, so every component then fails the check as a missing folder instead of
            // throwing.
            string extDir = Path.Combine(installDir, "Data", ".openclaw", "extensions");
            Directory.CreateDirectory(extDir);
            // 先本地检测：五个组件都完好就什么都不做（不下载）
            List<string> bad = new List<string>();
            // bad keeps the order of ENTRIES and drives extraction, verification and installation,
            // so components that passed are never downloaded over or touched.
            foreach (string e in ENTRIES)
            {
                string why;
                if (!IsChannelMaterialized(Path.Combine(extDir, e), out why))
                {
                    bad.Add(e);
                    ui.Log("渠道组件 " + e + " 异常（" + why + "），将重建。");
                }
            }
            if (bad.Count == 0)
            {
                ui.Log("5 个消息渠道组件均完好，跳过渠道自救（不下载）。");
                return;
            }
            // 本次自救专用的临时目录，结束时整体删除
            string staging = Path.Combine(extDir, ".channel-rescue-" + DateTime.Now.Ticks);
            string zipPath = Path.Combine(staging, "channel.zip");
            try
            {
                Directory.CreateDirectory(staging);
                ui.Progress(93, "检测到 " + bad.Count + " 个渠道组件缺失/损坏，读取渠道清单…");
                RescueEntry meta = RescueClient.FetchChannelEntry(helperDir);
                ui.Progress(94, "正在下载渠道组件包…");
                Action<long, long> onProgress = delegate(long done, long total)
                {
                    // Maps the download onto progress 94 to 97. With done = 50 and total = 100, 3
                    // * 50 / 100 = 1 in integer division, giving 95. A total of zero or less stays
                    // at 94.
                    int p = total > 0 ? (int)(94 + (3 * done) / total) : 94;
                    ui.Progress(p, "渠道包下载中 " + UpdateApi.Fmt(done) + " / " + UpdateApi.Fmt(total));
                };
                FullRescue.FetchFile(meta.ResolvedUrl, zipPath, onProgress, ui.Log);
                // Whole-zip checks run before anything is extracted, so a truncated or mismatched
                // download throws here and the finally block removes it.
                VerifyPackage(zipPath, meta);
                // 校验目标取自渠道 zip 内嵌的 manifest.json
                string payloadRoot;
                Dictionary<string, ManifestFile> fileMap;
                // fileMap keys are paths relative to payloadRoot that begin with the component
                // name, which is how VerifyStaged matches them against the staged layout.
                ReadInnerManifest(zipPath, out payloadRoot, out fileMap);
                string stage = Path.Combine(staging, "stage");
                Directory.CreateDirectory(stage);
                ui.Progress(97, "正在解压并校验渠道组件…");
                // 只解需要重建的组件，先放到暂存目录
                ExtractChannels(zipPath, payloadRoot, bad, stage);
                // 解压后校验
                VerifyStaged(stage, bad, fileMap);
                ui.Progress(98, "正在原子安装渠道组件…");
                // 安装（原地替换，只动这五个组件目录，配置与凭据不动）
                InstallStaged(stage, extDir, bad, ui);
                ui.Progress(99, "渠道组件已重建；网关启动时会自动重建 openclaw 依赖链接。");
            }
            finally
            {
                // TryDelete swallows errors, so a staging folder that cannot be removed does not
                // replace an exception that may already be propagating.
                TryDelete(staging);
            }
        }

        // 校验下载的 zip 本身（长度 + sha512）
        private static void VerifyPackage(string zipPath, RescueEntry meta)
        {
            // Size is compared only when the entry gives a positive size, and the hash only when
            // it gives a non-empty one. HashEqual trims both hex strings and ignores case.
            if (!File.Exists(zipPath))
            {
                throw new Exception("渠道组件包下载失败。");
            }
            if (meta.Size > 0 && new FileInfo(zipPath).Length != meta.Size)
            {
                throw new Exception("渠道组件包大小不符，已停止。");
            }
            if (!string.IsNullOrEmpty(meta.Sha512) && !HashEqual(Sec.Sha512HexFile(zipPath), meta.Sha512))
            {
                throw new Exception("渠道组件包校验失败（sha512 不匹配），已停止。");
            }
        }

        /// <summary>
        /// Expected size and SHA-512 hex for one manifest file. Size defaults to 0 when the
        /// manifest omits it, so such a file must be empty to pass VerifyStaged.
        /// </summary>
        private class ManifestFile
        {
            internal string Sha512;
            internal long Size;
        }

        // 读取渠道 zip 内嵌的 manifest.json：payloadRoot 与逐文件的 sha512/size
        private static Dictionary<string, object> ReadInnerManifest(string zipPath, out string payloadRoot, out Dictionary<string, ManifestFile> fileMap)
        {
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry entry = null;
                // Only an entry at the zip root matches, after backslashes and leading slashes are
                // normalized; the first match wins if there are several.
                foreach (ZipArchiveEntry e in zip.Entries)
                {
                    string n = e.FullName.Replace('\\', '/').TrimStart('/');
                    if (n.Equals("manifest.json", StringComparison.OrdinalIgnoreCase))
                    {
                        entry = e;
                        break;
                    }
                }
                if (entry == null)
                {
                    throw new Exception("渠道包中没有找到 manifest.json。");
                }
                string text;
                using (Stream st = entry.Open())
                using (StreamReader r = new StreamReader(st, Encoding.UTF8))
                {
                    text = r.ReadToEnd();
                }
                Dictionary<string, object> root = Json.AsObj(Json.Parse(text));
                if (root == null)
                {
                    throw new Exception("渠道包内嵌清单格式不正确。");
                }
                payloadRoot = Json.GetStr(root, "payloadRoot");
                // A missing payloadRoot falls back to the default. Trailing slashes are trimmed
                // because callers append exactly one slash to build the prefix, e.g.
                // 'payload/extensions/' becomes 'payload/extensions'.
                if (string.IsNullOrEmpty(payloadRoot))
                {
                    payloadRoot = "payload/extensions";
                }
                payloadRoot = payloadRoot.Replace('\\', '/').TrimEnd('/');
                fileMap = new Dictionary<string, ManifestFile>(StringComparer.Ordinal);
                List<object> files = Json.AsArr(Json.Get(root, "files"));
                if (files != null)
                {
                    foreach (object o in files)
                    {
                        Dictionary<string, object> fo = Json.AsObj(o);
                        if (fo == null)
                        {
                            continue;
                        }
                        string path = Json.GetStr(fo, "path");
                        // Entries that are not objects or lack a path are skipped. A duplicate
                        // path overwrites the earlier record, and keys compare case-sensitively.
                        if (string.IsNullOrEmpty(path))
                        {
                            continue;
                        }
                        ManifestFile mf = new ManifestFile();
                        mf.Sha512 = Json.GetStr(fo, "sha512");
                        mf.Size = Json.GetLong(fo, "size", 0);
                        fileMap[path.Replace('\\', '/')] = mf;
                    }
                }
                return root;
            }
        }

        // 只解渠道目录（<payloadRoot>/<name> 及子路径），且 <name> 必须是待重建的组件之一
        internal static void ExtractChannels(string zipPath, string payloadRoot, List<string> bad, string staging)
        {
            // Example: with payloadRoot 'payload/extensions', the entry
            // 'payload/extensions/<name>/package.json' yields rel '<name>/package.json' and top
            // level '<name>', and it lands at <staging>\<name>\package.json.
            string prefix = payloadRoot + "/";
            HashSet<string> rebuild = new HashSet<string>(bad, StringComparer.Ordinal);
            string resolvedStaging = Path.GetFullPath(staging);
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string full = entry.FullName.Replace('\\', '/');
                    if (!full.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string rel = full.Substring(prefix.Length);
                    if (rel.Length == 0)
                    {
                        continue;
                    }
                    // Directory entries end with a slash. Trimming it lets a bare '<name>/' entry
                    // still be classified by its top-level name.
                    bool isDir = rel.EndsWith("/");
                    string trim = isDir ? rel.TrimEnd('/') : rel;
                    if (trim.Length == 0)
                    {
                        continue;
                    }
                    string topLevel = trim.Split('/')[0];
                    if (!rebuild.Contains(topLevel))
                    {
                        // 不是待重建的组件
                        continue;
                    }
                    string dest = Path.GetFullPath(Path.Combine(staging, trim.Replace('/', Path.DirectorySeparatorChar)));
                    // The resolved destination must stay inside the staging folder, so a name
                    // whose '..' segments escape it throws instead of writing elsewhere.
                    if (!dest.StartsWith(resolvedStaging + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                        && !dest.Equals(resolvedStaging, StringComparison.Ordinal))
                    {
                        throw new Exception("渠道包包含非法路径（zip-slip）：" + entry.FullName);
                    }
                    if (isDir)
                    {
                        Directory.CreateDirectory(dest);
                    }
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(dest));
                        // Overwrite is enabled, so a repeated entry name replaces the earlier
                        // extraction instead of throwing.
                        entry.ExtractToFile(dest, true);
                    }
                }
            }
        }

        /// <summary>
        /// Makes two passes. First, every manifest file under a component being rebuilt must exist
        /// with the exact size and a matching SHA-512. Second, every staged file must appear in the
        /// manifest. Any failure throws before InstallStaged runs, so live folders stay untouched.
        /// An entry without sha512 fails, because HashEqual returns false on an empty expected
        /// value.
        /// </summary>
        private static void VerifyStaged(string staging, List<string> bad, Dictionary<string, ManifestFile> fileMap)
        {
            HashSet<string> rebuild = new HashSet<string>(bad, StringComparer.Ordinal);
            foreach (KeyValuePair<string, ManifestFile> kv in fileMap)
            {
                string rel = kv.Key;
                string topLevel = rel.Split('/')[0];
                if (!rebuild.Contains(topLevel))
                {
                    continue;
                }
                string full = Path.Combine(staging, rel.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(full))
                {
                    throw new Exception("渠道包解压后缺少文件：" + rel);
                }
                if (new FileInfo(full).Length != kv.Value.Size)
                {
                    throw new Exception("文件大小不符：" + rel);
                }
                if (!HashEqual(Sec.Sha512HexFile(full), kv.Value.Sha512))
                {
                    throw new Exception("文件校验失败：" + rel);
                }
            }
            // 暂存目录里任一个文件不在清单里都视为异常
            foreach (string f in Directory.GetFiles(staging, "*", SearchOption.AllDirectories))
            {
                // Turns staged paths back into slash-separated keys relative to staging, e.g.
                // <staging>\<name>\a\b.js becomes '<name>/a/b.js', to match the manifest's key
                // form.
                string rel = f.Substring(staging.Length).TrimStart(Path.DirectorySeparatorChar).Replace('\\', '/');
                if (!fileMap.ContainsKey(rel))
                {
                    throw new Exception("发现清单外文件：" + rel);
                }
            }
        }

        /// <summary>
        /// Swaps each component on its own: renames the live folder to a '.broken-' backup, moves
        /// the staged folder in, then deletes the backup. If the move in fails, the backup is
        /// renamed back before rethrowing. Components handled earlier in the loop stay installed
        /// when a later one fails.
        /// </summary>
        private static void InstallStaged(string staging, string extensionsDir, List<string> bad, IUpgradeHost ui)
        {
            foreach (string name in bad)
            {
                string src = Path.Combine(staging, name);
                if (!Directory.Exists(src))
                {
                    throw new Exception("暂存目录缺少 " + name);
                }
                string dest = Path.Combine(extensionsDir, name);
                string backup = null;
                if (Directory.Exists(dest))
                {
                    backup = Path.Combine(extensionsDir, name + ".broken-" + DateTime.Now.Ticks);
                    Directory.Move(dest, backup);
                }
                try
                {
                    Directory.Move(src, dest);
                }
                catch
                {
                    if (backup != null && Directory.Exists(backup))
                    {
                        Directory.Move(backup, dest);
                    }
                    throw;
                }
                if (backup != null)
                {
                    TryDelete(backup);
                }
                ui.Log("已重建渠道组件 " + name + "（仅替换代码，未改动连接配置）。");
            }
        }

        /// <summary>
        /// Removes a folder tree and ignores any error, including a missing folder.
        /// </summary>
        private static void TryDelete(string p)
        {
            try
            {
                if (Directory.Exists(p))
                {
                    Directory.Delete(p, true);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An empty value on either side counts as a mismatch, so an absent hash never passes here.
        /// </summary>
        private static bool HashEqual(string actual, string expected)
        {
            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected))
            {
                return false;
            }
            return string.Equals(actual.Trim(), expected.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
