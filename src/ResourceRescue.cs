/*
 * Manages the hot-update resource pointers under Data\resource-versions. current.json names the
 * version directory in use, and previous.json names the one kept for rollback. Status and
 * CanRollback only read the pointers. Rollback swaps them, and ResetToBuiltin backs them up and
 * deletes them. Redownload verifies a resources pack, unpacks it into versions\res-<version> and
 * repoints current, demoting the old current to previous. Every pointer write goes through
 * AtomicWriteJson, and pointers are serialised by the small WriteJson writer here and read back
 * through Json.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace LorriRa
{
    /// <summary>
    /// 资源指针状态。
    ///
    /// 指针位于 客户端安装目录\Data\resource-versions\ 下：
    ///   current.json   { version, dir, entries(数组), appliedAt }
    ///   previous.json  { version, dir, entries, savedAt }
    /// 每版资源是一个版本目录：versions\res-&lt;版本号&gt;\。
    /// </summary>
    public class ResourceStatus
    {
        /// <summary>current 指针的版本号（null = 指针不存在）</summary>
        public string CurrentVersion;

        /// <summary>previous 指针的版本号（null = 无备份）</summary>
        public string PreviousVersion;

        /// <summary>current 指针指向的目录是否还在（true = 当前在用正常）</summary>
        public bool CurrentDirExists;

        /// <summary>previous 指针指向的目录是否还在（true = 还能回滚）</summary>
        public bool PreviousDirExists;
    }

    /// <summary>
    /// 资源包救援：
    ///   ① 回滚到上一版 —— Rollback：previous → current，原 current 降级为 previous。
    ///   ② 回退到内置资源 —— ResetToBuiltin：备份并删除 current/previous 指针。
    ///   ③ 重新下载资源 —— Redownload：优先用 helperDir 下的 resources-*.zip，否则按更新服务器的
    ///      resources 通道下载 → sha512 校验 → 解压成新的 versions\res-&lt;ver&gt;\ 目录 → 更新 current/previous 指针。
    /// </summary>
    public static class ResourceRescue
    {
        /// <summary>定位资源指针目录（&lt;安装目录&gt;\Data\resource-versions）</summary>
        public static string RvDir(string installDir)
        {
            // VersionsDir, CurrentFile and PreviousFile all build on this path.
            return Path.Combine(installDir, "Data", "resource-versions");
        }

        private static string VersionsDir(string installDir)
        {
            return Path.Combine(RvDir(installDir), "versions");
        }

        private static string CurrentFile(string installDir)
        {
            return Path.Combine(RvDir(installDir), "current.json");
        }

        private static string PreviousFile(string installDir)
        {
            return Path.Combine(RvDir(installDir), "previous.json");
        }

        // ===================== 只读：状态 =====================

        /// <summary>读当前资源指针状态。</summary>
        public static ResourceStatus Status(string installDir)
        {
            // Fields stay null or false for a pointer that is missing or unreadable, so a null
            // CurrentVersion cannot tell a missing file from a corrupt one. A pointer without a
            // dir key reports false, since Directory.Exists returns false for null.
            ResourceStatus r = new ResourceStatus();
            Dictionary<string, object> cur = ReadPointer(CurrentFile(installDir));
            Dictionary<string, object> prv = ReadPointer(PreviousFile(installDir));
            if (cur != null)
            {
                r.CurrentVersion = Str(cur, "version");
                r.CurrentDirExists = Directory.Exists(Str(cur, "dir"));
            }
            if (prv != null)
            {
                r.PreviousVersion = Str(prv, "version");
                r.PreviousDirExists = Directory.Exists(Str(prv, "dir"));
            }
            return r;
        }

        /// <summary>能不能一键回滚（previous 指针存在且其指向的目录还在）</summary>
        public static bool CanRollback(string installDir)
        {
            Dictionary<string, object> prv = ReadPointer(PreviousFile(installDir));
            return prv != null && Directory.Exists(Str(prv, "dir"));
        }

        /// <summary>
        /// Returns null when the file is absent, unreadable or not a JSON object, and every caller
        /// treats all of these as no pointer.
        /// </summary>
        private static Dictionary<string, object> ReadPointer(string file)
        {
            try
            {
                if (!File.Exists(file)) { return null; }
                return Json.AsObj(Json.Parse(File.ReadAllText(file, Encoding.UTF8)));
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Null-tolerant, so fields can be read from a pointer that failed to load.
        /// </summary>
        private static string Str(Dictionary<string, object> d, string key)
        {
            return d == null ? null : Json.GetStr(d, key);
        }

        /// <summary>取 entries 列表（没带就目录列举一次兜底）。</summary>
        private static List<string> EntriesOf(Dictionary<string, object> d, string dir)
        {
            // A non-empty stored list wins. An empty one triggers a one-level listing of dir,
            // folders first and then files, the same order Redownload writes. Example: a dir
            // holding folder ui and file a.pak gives [ui, a.pak].
            List<string> arr = Json.GetStrList(d, "entries");
            if (arr.Count > 0) { return arr; }
            List<string> list = new List<string>();
            try
            {
                foreach (string p in Directory.GetDirectories(dir))
                {
                    list.Add(Path.GetFileName(p));
                }
                foreach (string p in Directory.GetFiles(dir))
                {
                    list.Add(Path.GetFileName(p));
                }
            }
            catch
            {
                // 目录不可读时给空列表，不影响指针/回滚逻辑
            }
            return list;
        }

        // ===================== ① 回滚到上一版 =====================

        /// <summary>
        /// 回滚：previous → current；原 current 降级为 previous。
        /// 指针文件用 AtomicWriteJson 写入。
        /// </summary>
        public static string Rollback(string installDir, IUpgradeHost ui)
        {
            // Both checks run before anything is written, so a missing previous pointer or a
            // deleted previous directory leaves both pointers untouched.
            Dictionary<string, object> prv = ReadPointer(PreviousFile(installDir));
            if (prv == null)
            {
                throw new Exception("没有找到上一版资源指针（previous.json）。");
            }
            string prvDir = Str(prv, "dir");
            if (!Directory.Exists(prvDir))
            {
                throw new Exception("上一版资源目录已不存在，无法回滚：" + prvDir);
            }

            Dictionary<string, object> cur = ReadPointer(CurrentFile(installDir));
            string newVersion = Str(prv, "version");

            // Entries carry over from previous, or are re-listed from its directory when previous
            // had none.
            List<string> entries = EntriesOf(prv, prvDir);
            Dictionary<string, object> newCurP = new Dictionary<string, object>();
            newCurP["version"] = newVersion;
            newCurP["dir"] = prvDir;
            newCurP["entries"] = entries;
            newCurP["appliedAt"] = MsNow();      // 回滚刷新 appliedAt
            // rolledBack marks a pointer made by rollback. Redownload's pointer omits the key, so
            // a later redownload clears it.
            newCurP["rolledBack"] = true;

            // Current is written first, so if a later step fails the client already points at the
            // restored version. The worst case is a previous.json that still names that same
            // directory.
            AtomicWriteJson(CurrentFile(installDir), newCurP);

            // The old current becomes previous only if its directory still exists, so a second
            // Rollback swaps the two versions back. Otherwise previous.json is removed, since it
            // would now name the same directory as current.
            if (cur != null)
            {
                string curDir = Str(cur, "dir");
                if (Directory.Exists(curDir))
                {
                    Dictionary<string, object> newPrv = new Dictionary<string, object>();
                    newPrv["version"] = Str(cur, "version");
                    newPrv["dir"] = curDir;
                    newPrv["entries"] = EntriesOf(cur, curDir);
                    newPrv["savedAt"] = MsNow();
                    AtomicWriteJson(PreviousFile(installDir), newPrv);
                }
                else
                {
                    // 原 current 目录已不存在：无可降级，删掉 previous
                    TryDelete(PreviousFile(installDir));
                }
            }
            else
            {
                // current 不存在（罕见）：只能删 previous
                TryDelete(PreviousFile(installDir));
            }

            ui.Log("资源指针已回滚到版本 " + newVersion + "。");
            return newVersion;
        }

        // ===================== ② 回退到资源内置 =====================

        /// <summary>
        /// 重置为安装包内置资源：删掉 current/previous 指针（改名 .reset-bak 保留一份）。
        /// </summary>
        public static void ResetToBuiltin(string installDir, IUpgradeHost ui)
        {
            string cur = CurrentFile(installDir);
            string prv = PreviousFile(installDir);
            // Throws only when neither file exists; if just one exists, it is still backed up and
            // removed.
            if (!File.Exists(cur) && !File.Exists(prv))
            {
                throw new Exception("当前没有热更资源指针，本来就使用出厂内置资源，无需重置。");
            }
            // Only the pointer files are touched; the version directories under versions stay on
            // disk. BackupPointer swallows its own errors, and TryDelete then removes whatever it
            // could not rename.
            BackupPointer(cur);
            BackupPointer(prv);
            TryDelete(cur);
            TryDelete(prv);
            ui.Log("已移除热更指针（已备份为 .reset-bak），客户端将回退到出厂内置资源。");
        }

        /// <summary>把指针改名备份（已有 .reset-bak 则先删），保证"重置"幂等且可回看。</summary>
        private static void BackupPointer(string file)
        {
            try
            {
                if (!File.Exists(file)) { return; }
                string bak = file + ".reset-bak";
                // File.Move fails when the destination exists, so any earlier backup is deleted
                // first and the newest pointer replaces it.
                TryDelete(bak);
                File.Move(file, bak);
            }
            catch
            {
                // 改名失败就放弃备份，后面的 TryDelete 会删源文件（重置语义不变）
            }
        }

        // ===================== ③ 重新下载资源 =====================

        /// <summary>
        /// 重新下载资源包：走更新 API 拿 resources 通道信息 → 下载（或用同目录离线包）→ sha512 校验 → 解压成新的
        /// versions\res-&lt;ver&gt; 版本目录 → 原子化更新 current/previous 指针。
        /// </summary>
        public static string Redownload(string helperDir, string installDir, string edition, IUpgradeHost ui)
        {
            string work = Upgrader.WorkDir();
            ui.Progress(2, "正在检查对版资源包（edition=" + edition + "）…");
            // The server's resources pack supplies the version, name, hash and size used below,
            // even when a local pack is chosen.
            UpdateInfo info = UpdateApi.Check(edition);
            PackFile res = info.Resources;
            if (res == null)
            {
                throw new Exception("更新服务器当前没有登记资源包（resources 通道为空）。");
            }

            // 同目录离线包优先（取最新修改的 resources-*.zip）
            string localPack = null;
            try
            {
                if (!string.IsNullOrEmpty(helperDir))
                {
                    // Only top-level resources-*.zip files count, and the newest by last-write
                    // time is taken. Its name is not compared with the server version; the sha512
                    // check below is what ties it to the server's pack. Any listing error just
                    // means there is no local pack.
                    localPack = Directory.GetFiles(helperDir, "resources-*.zip", SearchOption.TopDirectoryOnly)
                        .OrderByDescending(p => File.GetLastWriteTime(p))
                        .FirstOrDefault();
                }
            }
            catch { }

            string dlPath;
            if (!string.IsNullOrEmpty(localPack) && File.Exists(localPack))
            {
                dlPath = localPack;
                ui.Log("使用同目录离线资源包：" + Path.GetFileName(localPack));
            }
            else
            {
                // DownloadFile writes through a .part file, so dlPath appears only once the
                // download is complete.
                dlPath = Path.Combine(work, res.Name);
                ui.Log("服务器最新资源：" + res.Version + "（" + UpdateApi.Fmt(res.Size) + "），正在获取下载地址…");
                string dlUrl = UpdateApi.SignDownloadUrl(res.Key);
                ui.Progress(8, "开始下载资源包…");
                UpdateApi.DownloadFile(dlUrl, dlPath,
                    delegate(long downloaded, long total)
                    {
                        // Download fills 8–78 % of overall progress. Example: 30 MB of 60 MB gives
                        // 8 + 70 × 0.5 = 43. With an unknown total (≤ 0) it stays at 8.
                        int pct = total > 0 ? (int)(8 + 70.0 * downloaded / total) : 8;
                        ui.Progress(pct, "下载中 " + UpdateApi.Fmt(downloaded) + " / " + UpdateApi.Fmt(total));
                    },
                    ui.Log);
            }

            // 完整性校验（sha512 强制 + 大小兜底）
            ui.Progress(80, "正在校验资源包完整性…");
            // The hash is checked for a local pack too, so a local zip that differs from the
            // server's current pack is rejected. A null Sha512 from the server never matches a
            // computed hash.
            string actual = Sec.Sha512HexFile(dlPath);
            long fsize = new FileInfo(dlPath).Length;
            if (!string.Equals(actual, res.Sha512, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("资源包校验失败（sha512 不一致），文件可能损坏，请重试。");
            }
            // Size is checked only when the server gave one, since 0 means unknown.
            if (res.Size > 0 && fsize != res.Size)
            {
                throw new Exception("资源包大小不正确（期望 " + res.Size + "，实际 " + fsize + "）。");
            }

            // 解压到新的 versions\res-<ver> 目录（暂存 .stage → rename）
            string verDir = VersionsDir(installDir);
            Directory.CreateDirectory(verDir);
            string version = res.Version;
            // Ticks give each run its own staging name. Staging inside versions keeps the later
            // Directory.Move on the same volume.
            string stageDir = Path.Combine(verDir, ".stage-rescue-" + DateTime.Now.Ticks);
            // The folder name comes straight from the server's version string, so redownloading
            // the same version replaces that folder.
            string destVer = Path.Combine(verDir, "res-" + version);
            Directory.CreateDirectory(stageDir);
            try
            {
                ui.Progress(84, "正在解压资源包…");
                //（逐条解压而非 ExtractToDirectory：目标目录可能已存在文件，后者会报冲突）
                ExtractZip(dlPath, stageDir, ui);

                // 目标目录已存在 → 清掉再 rename
                if (Directory.Exists(destVer))
                {
                    ui.Log("目标版本目录已存在，先清理再替换…");
                    DeleteTreeWithRetry(destVer);
                }
                // From here on, the new version directory stays on disk even if a pointer write
                // below fails. The finally block only cleans up staging.
                Directory.Move(stageDir, destVer);

                // 生成 entries（解压后的一级子目录名 + 一级文件名）
                List<string> entries = new List<string>();
                // Listed fresh from the unpacked tree, top-level folders first and then files, the
                // same order EntriesOf uses.
                foreach (string p in Directory.GetDirectories(destVer))
                {
                    entries.Add(Path.GetFileName(p));
                }
                foreach (string p in Directory.GetFiles(destVer))
                {
                    entries.Add(Path.GetFileName(p));
                }

                // 先把当前 current（若有）备份成 previous，再写新 current
                Dictionary<string, object> curOld = ReadPointer(CurrentFile(installDir));
                if (curOld != null)
                {
                    string oldDir = Str(curOld, "dir");
                    // The old current is demoted only if it names a different directory that still
                    // exists. When it already pointed at this res-<version>, previous.json is left
                    // as it was. Full paths are compared ignoring case, as Windows paths do.
                    if (oldDir != null && !string.Equals(Path.GetFullPath(oldDir), Path.GetFullPath(destVer), StringComparison.OrdinalIgnoreCase)
                        && Directory.Exists(oldDir))
                    {
                        Dictionary<string, object> newPrv = new Dictionary<string, object>();
                        newPrv["version"] = Str(curOld, "version");
                        newPrv["dir"] = oldDir;
                        newPrv["entries"] = EntriesOf(curOld, oldDir);
                        newPrv["savedAt"] = MsNow();
                        // Unlike Rollback, previous is written before current here, so a failure
                        // between the two leaves previous naming the still-current directory.
                        AtomicWriteJson(PreviousFile(installDir), newPrv);
                    }
                }

                Dictionary<string, object> newP = new Dictionary<string, object>();
                newP["version"] = version;
                newP["dir"] = destVer;
                newP["entries"] = entries;
                newP["appliedAt"] = MsNow();
                AtomicWriteJson(CurrentFile(installDir), newP);

                ui.Log("资源包已应用，当前资源版本 " + version + "。");
            }
            finally
            {
                TryDelete(stageDir);
                // Staging remains only if extraction or the move failed. It is then removed
                // recursively, with errors ignored.
                try { if (Directory.Exists(stageDir)) { Directory.Delete(stageDir, true); } } catch { }
            }

            // 下载包清理：本地离线包保留，服务器下载的清掉
            if (!string.Equals(dlPath, localPack, StringComparison.OrdinalIgnoreCase))
            {
                // A server download is removed after use, but a local pack is kept for reuse; the
                // test compares the exact path strings.
                TryDelete(dlPath);
            }
            return version;
        }

        /// <summary>
        /// ZIP 逐条解压（覆盖已有文件），拒绝落在目标目录之外的条目（zip-slip）。
        /// </summary>
        private static void ExtractZip(string zipPath, string destRoot, IUpgradeHost ui)
        {
            // Resolved once, so the prefix test below compares two full paths.
            string rootFull = Path.GetFullPath(destRoot);
            using (ZipArchive arch = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in arch.Entries)
                {
                    // Both slash kinds become the platform separator and leading separators are
                    // dropped, so "/a/b.txt" is treated as a/b.txt under the root.
                    string inner = entry.FullName.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                    if (inner.Length == 0) { continue; }
                    string dest = Path.GetFullPath(Path.Combine(rootFull, inner));
                    // Appending the separator stops a sibling such as <root>x from passing
                    // StartsWith. Example: "../x.txt" resolves outside the root and throws, while
                    // "a/b.txt" lands at <root>\a\b.txt.
                    if (!dest.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.Ordinal) &&
                        !string.Equals(dest, rootFull, StringComparison.Ordinal))
                    {
                        throw new Exception("资源包含非法路径（zip-slip）：" + entry.FullName);
                    }
                    // Names ending in a slash are directory markers, and creating them keeps empty
                    // folders from the archive.
                    if (entry.FullName.EndsWith("/") || entry.FullName.EndsWith("\\"))
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    // Overwrite is on, so a later entry with the same path replaces an earlier
                    // one.
                    entry.ExtractToFile(dest, true);
                }
            }
        }

        /// <summary>带重试的递归删（应对文件被杀软/资源管理器短暂占用）。</summary>
        private static void DeleteTreeWithRetry(string dir)
        {
            // Makes three attempts 500 ms apart, retrying only on IOException and rethrowing the
            // third failure. Other exceptions, such as access denied, propagate at once and abort
            // Redownload before any pointer changes.
            for (int i = 0; i < 3; i++)
            {
                try
                {
                    // Directory.Delete refuses read-only files, so the flags are reset on every
                    // attempt.
                    ClearReadOnly(dir);
                    Directory.Delete(dir, true);
                    return;
                }
                catch (IOException)
                {
                    if (i == 2) { throw; }
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>递归清 Readonly（应对 zip 内带 readonly 标志的文件）。</summary>
        private static void ClearReadOnly(string dir)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    // Per-file errors are ignored, so one locked file does not stop the rest from
                    // being cleared.
                    try { File.SetAttributes(f, FileAttributes.Normal); } catch { }
                }
            }
            catch { }
        }

        // ===================== 共用：原子写 JSON / 时间 / 安全删 =====================

        /// <summary>
        /// 写 JSON：先写 .tmp-&lt;tick&gt;，再用它替换旧文件（File.Replace，无旧文件时 Move）。
        /// </summary>
        private static void AtomicWriteJson(string file, Dictionary<string, object> obj)
        {
            // The temporary file sits next to the target, so the Replace or Move stays on the same
            // volume. File.Replace swaps it in at once, so the old file stays whole until then.
            string tmp = file + ".tmp-" + DateTime.Now.Ticks;
            // Writes UTF-8 with no byte-order mark, and the tick suffix gives each write its own
            // temp name.
            File.WriteAllText(tmp, ToJson(obj), new UTF8Encoding(false));
            try
            {
                // File.Replace needs an existing target, hence Move for the first write. On
                // failure, the temp file is removed and the error rethrown, leaving the old
                // pointer in place.
                if (File.Exists(file)) { File.Replace(tmp, file, null); }
                else { File.Move(tmp, file); }
            }
            catch { TryDelete(tmp); throw; }
        }

        private static string ToJson(object o)
        {
            StringBuilder sb = new StringBuilder();
            WriteJson(sb, o);
            return sb.ToString();
        }

        /// <summary>
        /// Covers only the shapes pointers use: string-keyed dictionaries, List&lt;string&gt;,
        /// bool, long and int; anything else is written as quoted ToString(). Example: version
        /// "1.2", entries [ui], appliedAt 123, rolledBack true become
        /// {"version":"1.2","entries":["ui"],"appliedAt":123,"rolledBack":true}.
        /// </summary>
        private static void WriteJson(StringBuilder sb, object o)
        {
            if (o == null) { sb.Append("null"); return; }
            if (o is Dictionary<string, object>)
            {
                Dictionary<string, object> d = (Dictionary<string, object>)o;
                sb.Append('{');
                bool first = true;
                foreach (KeyValuePair<string, object> kv in d)
                {
                    if (!first) { sb.Append(','); }
                    first = false;
                    sb.Append('"').Append(Escape(kv.Key)).Append("\":");
                    WriteJson(sb, kv.Value);
                }
                sb.Append('}');
                return;
            }
            if (o is List<string>)
            {
                List<string> list = (List<string>)o;
                sb.Append('[');
                for (int i = 0; i < list.Count; i++)
                {
                    if (i > 0) { sb.Append(','); }
                    sb.Append('"').Append(Escape(list[i])).Append('"');
                }
                sb.Append(']');
                return;
            }
            if (o is bool)
            {
                sb.Append((bool)o ? "true" : "false");
                return;
            }
            // 数字：long（毫秒时间戳）按数字输出（不加引号）
            if (o is long || o is int)
            {
                sb.Append(o.ToString());
                return;
            }
            sb.Append('"').Append(Escape(o.ToString())).Append('"');
        }

        private static string Escape(string s)
        {
            // A null list item therefore becomes "", while a null dictionary value is written as
            // null by WriteJson.
            if (string.IsNullOrEmpty(s)) { return ""; }
            StringBuilder sb = new StringBuilder();
            // Only quote, backslash, newline, carriage return and tab are escaped. Non-ASCII text
            // is written as is, which the UTF-8 file keeps intact.
            foreach (char c in s)
            {
                if (c == '"') { sb.Append("\\\""); continue; }
                if (c == '\\') { sb.Append("\\\\"); continue; }
                if (c == '\n') { sb.Append("\\n"); continue; }
                if (c == '\r') { sb.Append("\\r"); continue; }
                if (c == '\t') { sb.Append("\\t"); continue; }
                sb.Append(c);
            }
            return sb.ToString();
        }

        private static long MsNow()
        {
            // Gives milliseconds since the Unix epoch in UTC, by the same formula as Sec.MsNow.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static void TryDelete(string p)
        {
            // Handles files only and ignores a missing file or any delete error.
            try { if (File.Exists(p)) { File.Delete(p); } } catch { }
        }
    }
}
