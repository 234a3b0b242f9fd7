/*
 * Replaces the install's resources folder with a verified rescue package for one edition and keeps
 * the old folder as a tick-stamped backup. Run fetches the manifest entry, reuses or downloads the
 * zip, and checks size, SHA-512 and the embedded edition. It then closes the app, renames
 * resources and the current/previous version records aside, extracts and verifies, and finally
 * repairs channel components. Any failure from the renames through verification triggers Rollback.
 * LatestBackupDir, HasBackup and RestoreLastBackup let a caller restore the newest backup later.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace LorriRa
{
    // 一键自救（安全全量更新）：下载对应 edition 的自救包，**只**替换安装目录下的
    // resources 目录，绝不动 Data（授权/配置/会话），也不装依赖。
    // 替换前把当前 resources 改名保留成 resources.rescue-bak-<时间>，失败自动回滚。
    public static class FullRescue
    {
        // 全量更新主流程：读清单 → 下载自救包 → 大小/sha512 校验 → 关进程 →
        // 改名备份旧 resources → 解压新的 resources → 文件级校验 → 重建渠道组件。
        // 恢复过程中任何一步失败都回滚到旧版本。
        public static string Run(string helperDir, InstallInfo target, string edition, IUpgradeHost ui, bool launch)
        {
            string installDir = target.InstallDir;
            string resourcesDir = Path.Combine(installDir, "resources");
            string workDir = Upgrader.WorkDir();

            ui.Progress(2, "正在读取自救清单…");
            RescueEntry entry = RescueClient.FetchManifest(helperDir, edition);
            ui.Log("自救包版本：" + (entry.Version ?? "?") + "（edition=" + entry.Edition + "，" + UpdateApi.Fmt(entry.Size) + "）。");

            // The cache name combines edition and version, using 'latest' when the version is
            // absent, so CanReuse can find a matching earlier download.
            string zipPath = Path.Combine(workDir, "rescue-" + entry.Edition + "-" + (entry.Version ?? "latest") + ".zip");
            // 已下过且校验通过就直接复用，省得重下
            if (!CanReuse(zipPath, entry))
            {
                ui.Progress(5, "开始下载完整自救包…");
                FetchFile(entry.ResolvedUrl, zipPath, delegate(long done, long total)
                {
                    // Maps the download onto progress 5 to 45. With done = 30 and total = 120, 40
                    // * 30 / 120 = 10, giving 15. An unknown total stays at 5.
                    int p = total > 0 ? (int)(5 + (40L * done) / total) : 5;
                    ui.Progress(p, "下载中 " + UpdateApi.Fmt(done) + " / " + UpdateApi.Fmt(total));
                }, ui.Log);
            }
            else
            {
                ui.Log("已存在相同自救包，直接复用。");
            }

            ui.Progress(46, "正在校验自救包…");
            long size = new FileInfo(zipPath).Length;
            // These checks repeat on a reused file too. Size is checked only for a positive
            // expected size and the hash only for a non-empty one, compared without regard to
            // case.
            if (entry.Size > 0 && size != entry.Size)
            {
                throw new Exception("自救包大小不正确（期望 " + entry.Size + "，实际 " + size + "）。");
            }
            if (!string.IsNullOrEmpty(entry.Sha512))
            {
                string actual = Sec.Sha512HexFile(zipPath);
                if (!string.Equals(actual, entry.Sha512, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("自救包校验失败（sha512 不一致），文件可能损坏，请重试。");
                }
            }
            ui.Log("自救包下载完成且完整性校验通过。");

            // 再看包内清单的 edition，防止把其它版本拿来覆盖
            RescueManifest inner = ReadInnerManifest(zipPath);
            // An edition mismatch is caught before CloseApp and before any rename, so the install
            // is still unchanged when this throws.
            if (!string.Equals(inner.Edition, entry.Edition, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("自救包内嵌版本与授权版本不一致，已停止（未做任何修改）。");
            }

            // 保证进程已关、资源没占用。
            Upgrader.CloseApp(target, ui);

            // One tick value is shared by the resources backup and both record backups, so all
            // renames from one run carry the same suffix.
            string ts = DateTime.Now.Ticks.ToString();
            string backupDir = resourcesDir + ".rescue-bak-" + ts;
            string resVersions = Path.Combine(installDir, "Data", "resource-versions");
            string curJson = Path.Combine(resVersions, "current.json");
            string prevJson = Path.Combine(resVersions, "previous.json");
            // curBak and prevBak stay null unless the matching file was moved aside. Rollback
            // reads null as nothing to restore.
            string curBak = null;
            string prevBak = null;

            try
            {
                // 1) 备份：把旧目录整体改名
                ui.Progress(52, "正在备份当前程序…");
                if (Directory.Exists(resourcesDir))
                {
                    Directory.Move(resourcesDir, backupDir);
                }
                else
                {
                    ui.Log("当前 resources 目录不存在，将直接创建。");
                }
                // 同样把“当前版本记录”改名隔离保留（可回滚）
                if (File.Exists(curJson))
                {
                    curBak = curJson + ".rescue-bak-" + ts;
                    // File.Move fails when the target exists, so any leftover file with this name
                    // is removed first.
                    TryDelete(curBak);
                    File.Move(curJson, curBak);
                }
                if (File.Exists(prevJson))
                {
                    prevBak = prevJson + ".rescue-bak-" + ts;
                    TryDelete(prevBak);
                    File.Move(prevJson, prevBak);
                }

                // When resources did not exist before, it is created empty here and there is no
                // backup. A later rollback then only deletes what was extracted.
                Directory.CreateDirectory(resourcesDir);

                // 2) 解压 payload/resources/* → 完整覆盖 resources（保留内层结构）
                ui.Progress(56, "正在恢复程序文件…");
                ExtractPayload(zipPath, inner.PayloadRoot, resourcesDir, ui);

                // 3) 按包内清单逐个校验
                ui.Progress(92, "正在校验恢复结果…");
                // VerifyExtracted checks only files listed in the manifest; extra files in the
                // payload are left in place.
                VerifyExtracted(resourcesDir, inner, ui);

                ui.Progress(100, "恢复完成");
                ui.Log("程序已整体恢复到干净版本（" + inner.Version + "），授权与数据未改动。");
            }
            catch (Exception ex)
            {
                ui.Log("恢复过程出错：" + ex.Message + "，正在自动回滚…");
                // Rollback logs its own failures instead of throwing, so the caller receives this
                // wrapped exception with the original message.
                Rollback(resourcesDir, backupDir, curJson, curBak, prevJson, prevBak, ui);
                throw new Exception("自救失败，已自动回滚到自救前状态。原因：" + ex.Message);
            }

            // 重建 5 个消息渠道组件（只换渠道文件夹，配置与凭据不动）。
            // 主程序 resources 已经成功恢复，渠道重建失败不判主流程失败
            try
            {
                // Runs only after the main restore succeeded and outside its try, so a channel
                // failure is logged and never rolls resources back.
                ChannelRescue.EnsureChannels(helperDir, installDir, ui);
            }
            catch (Exception ex)
            {
                ui.Log("警告：渠道组件重建未成功（程序已恢复、数据未改动）：" + ex.Message);
                ui.Log("可在网络正常后重新运行一次一键自救，重试渠道组件。");
            }

            if (launch)
            {
                try
                {
                    Upgrader.Launch(target);
                    ui.Log("已启动柠檬虾。");
                }
                catch (Exception ex)
                {
                    ui.Log("自动启动失败，请手动打开柠檬虾：" + ex.Message);
                }
            }
            // 备份被保留（支持再次自行回滚）
            ui.Log("自救前程序已备份为：" + Path.GetFileName(backupDir) + "（确认正常后可自行删除）。");
            // Returns the embedded manifest's version, which is null when the manifest omits it.
            return inner.Version;
        }

        /// <summary>
        /// Returns true only when the cached zip exists and passes the same size and SHA-512 checks
        /// Run applies; any I/O error during the check means downloading again.
        /// </summary>
        private static bool CanReuse(string zipPath, RescueEntry entry)
        {
            try
            {
                if (!File.Exists(zipPath))
                {
                    return false;
                }
                if (entry.Size > 0 && new FileInfo(zipPath).Length != entry.Size)
                {
                    return false;
                }
                if (!string.IsNullOrEmpty(entry.Sha512)
                    && !string.Equals(Sec.Sha512HexFile(zipPath), entry.Sha512, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        // 既支持 http(s) 远程，也支持 file:// / 本地路径（离线自救）
        internal static void FetchFile(string url, string dest, Action<long, long> onProgress, Action<string> onLog)
        {
            if (url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                UpdateApi.DownloadFile(url, dest, onProgress, onLog);
                return;
            }
            string local = url;
            if (local.StartsWith("file://", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // If the file URI cannot be parsed, the original string is kept and the
                    // existence check below reports it as missing.
                    local = new Uri(local).LocalPath;
                }
                catch
                {
                }
            }
            if (!File.Exists(local))
            {
                throw new Exception("离线自救包不存在：" + local);
            }
            long total = new FileInfo(local).Length;
            if (onLog != null)
            {
                onLog("使用本地自救包：" + local + "（" + UpdateApi.Fmt(total) + "）");
            }
            // Copying into a '.part' file and renaming it afterwards means dest appears only once
            // the copy completes. The old dest is deleted first because File.Move will not
            // overwrite.
            string tmp = dest + ".part";
            TryDelete(tmp);
            using (FileStream src = File.OpenRead(local))
            using (FileStream file = new FileStream(tmp, FileMode.Create, FileAccess.Write))
            {
                UpdateApi.CopyWithProgress(src, file, total, onProgress);
            }
            TryDelete(dest);
            File.Move(tmp, dest);
            if (onProgress != null)
            {
                // A final callback with the copied length against the source length, e.g. 120 of
                // 120, lets the caller's progress reach its top value.
                onProgress(new FileInfo(dest).Length, total);
            }
        }

        // 读取下载 zip 内的 manifest.json（自救包自带的逐文件清单）
        private static RescueManifest ReadInnerManifest(string zipPath)
        {
            // The manifest must sit at the zip root, and the first matching entry is used.
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                ZipArchiveEntry entry = null;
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
                    throw new Exception("自救包中没有找到 manifest.json，包可能不正确。");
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
                    throw new Exception("自救包内嵌清单格式不正确。");
                }
                RescueManifest m = new RescueManifest();
                m.Version = Json.GetStr(root, "version");
                m.Edition = Json.GetStr(root, "edition");
                // The root is trimmed of slashes on both ends and falls back to
                // 'payload/resources' when absent, so the prefix built later has exactly one
                // separator.
                m.PayloadRoot = NormalizeRoot(Json.GetStr(root, "payloadRoot"));
                m.Files = new List<RescueFile>();
                if (string.IsNullOrEmpty(m.PayloadRoot))
                {
                    m.PayloadRoot = "payload/resources";
                }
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
                        RescueFile f = new RescueFile();
                        f.Path = Json.GetStr(fo, "path");
                        f.Sha512 = Json.GetStr(fo, "sha512");
                        f.Size = Json.GetLong(fo, "size", 0);
                        m.Files.Add(f);
                    }
                }
                // An empty file list throws, so Run never replaces resources without something to
                // verify against.
                if (m.Files.Count == 0)
                {
                    throw new Exception("自救包内嵌清单没有文件列表。");
                }
                return m;
            }
        }

        private static string NormalizeRoot(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "";
            }
            return s.Replace('\\', '/').Trim('/');
        }

        // 解压 payload/resources/* → resourcesDir
        private static void ExtractPayload(string zipPath, string payloadRoot, string resourcesDir, IUpgradeHost ui)
        {
            // Only entries under '<payloadRoot>/' are extracted, with the prefix removed:
            // 'payload/resources/a/b.txt' becomes <resourcesDir>\a\b.txt. Leading slashes are
            // trimmed from entry names before matching.
            string prefix = payloadRoot + "/";
            string resolved = Path.GetFullPath(resourcesDir);
            int extracted = 0;
            using (ZipArchive zip = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in zip.Entries)
                {
                    string full = entry.FullName.Replace('\\', '/').TrimStart('/');
                    if (!full.StartsWith(prefix, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string rel = full.Substring(prefix.Length);
                    if (rel.Length == 0)
                    {
                        continue;
                    }
                    string resRel = rel.Replace('/', Path.DirectorySeparatorChar);
                    string dest = Path.GetFullPath(Path.Combine(resolved, resRel));
                    // The resolved destination must stay inside resourcesDir. An entry that
                    // resolves outside it throws, and Run turns that into a rollback.
                    if (!dest.StartsWith(resolved + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                        && !string.Equals(dest, resolved, StringComparison.Ordinal))
                    {
                        throw new Exception("自救包含非法路径（zip-slip）：" + entry.FullName);
                    }
                    if (entry.FullName.EndsWith("/"))
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    entry.ExtractToFile(dest, true);
                    extracted++;
                    // Cancellation is polled only after a file is written, so a request made
                    // during one large file takes effect when that file finishes.
                    if (ui.IsCancelRequested())
                    {
                        // 解压中途被要求取消：外层 Run 把这当「恢复失败」处理并回滚
                        throw new Exception("已取消");
                    }
                    // Logs a count every 2000 files, e.g. at 2000 and 4000 but not at 2500.
                    if (extracted % 2000 == 0)
                    {
                        ui.Log("已恢复 " + extracted + " 个文件…");
                    }
                }
            }
            ui.Log("解压完成，共 " + extracted + " 个文件。");
        }

        /// <summary>
        /// Logs and counts missing, wrong-size and wrong-hash files. Size is checked only when the
        /// manifest gives a positive size, and the hash only when it gives one. It throws as soon
        /// as the count passes 20 (at the 21st bad file); otherwise it throws once at the end if
        /// any failed, and Run's catch then rolls back.
        /// </summary>
        private static void VerifyExtracted(string resourcesDir, RescueManifest manifest, IUpgradeHost ui)
        {
            int badCount = 0;
            foreach (RescueFile f in manifest.Files)
            {
                string p = Path.Combine(resourcesDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                if (!File.Exists(p))
                {
                    ui.Log("缺失文件：" + f.Path);
                    badCount++;
                    continue;
                }
                long len = new FileInfo(p).Length;
                if (f.Size > 0 && len != f.Size)
                {
                    ui.Log("大小不符：" + f.Path);
                    badCount++;
                    continue;
                }
                if (!string.IsNullOrEmpty(f.Sha512) && !string.Equals(Sec.Sha512HexFile(p), f.Sha512, StringComparison.OrdinalIgnoreCase))
                {
                    ui.Log("校验不符：" + f.Path);
                    badCount++;
                }
                if (badCount > 20)
                {
                    throw new Exception("恢复结果存在大量校验错误，停止并回滚。");
                }
            }
            if (badCount > 0)
            {
                throw new Exception("有 " + badCount + " 个文件校验失败，回滚。");
            }
        }

        // 失败回滚：删掉解压残留，把备份目录改回 resourcesDir，
        // 并恢复被改名隔离的 current/previous.json。
        private static void Rollback(string resourcesDir, string backupDir, string curJson, string curBak, string prevJson, string prevBak, IUpgradeHost ui)
        {
            // Steps run in order inside one try: remove the partial resources, rename the backup
            // back, then restore each record only if it was moved aside. If a step throws, the
            // rest are skipped and the log asks for a manual rename.
            try
            {
                if (Directory.Exists(resourcesDir))
                {
                    // 清掉解压残留（先去掉只读属性才能删干净）
                    ClearReadOnly(resourcesDir);
                    Directory.Delete(resourcesDir, true);
                }
                if (Directory.Exists(backupDir))
                {
                    Directory.Move(backupDir, resourcesDir);
                }
                if (curBak != null && File.Exists(curBak))
                {
                    TryDelete(curJson);
                    File.Move(curBak, curJson);
                }
                if (prevBak != null && File.Exists(prevBak))
                {
                    TryDelete(prevJson);
                    File.Move(prevBak, prevJson);
                }
                ui.Log("已回滚到自救前状态。");
            }
            catch (Exception ex)
            {
                ui.Log("回滚失败，请手动把 " + Path.GetFileName(backupDir) + " 改回 resources：" + ex.Message);
            }
        }

        // 最新一份自救备份目录（resources.rescue-bak-<时间>，按名排序即时间序）；没有返回 null
        public static string LatestBackupDir(string installDir)
        {
            string[] dirs;
            try
            {
                // Only direct children of the install folder with the backup prefix count; a
                // listing error is treated as having no backup.
                dirs = Directory.GetDirectories(installDir, "resources.rescue-bak-*", SearchOption.TopDirectoryOnly);
            }
            catch
            {
                return null;
            }
            if (dirs.Length == 0)
            {
                return null;
            }
            // 备份名是 resources.rescue-bak-<时间>，按名排序即按时间排序
            return dirs.OrderBy(p => p).LastOrDefault();
        }

        public static bool HasBackup(string installDir)
        {
            string b = LatestBackupDir(installDir);
            return b != null && Directory.Exists(b);
        }

        // 手动回滚：关进程 → 删掉坏的 resources → 把最新自救备份改回 resources。
        // 不恢复 current.json/previous.json。
        public static void RestoreLastBackup(InstallInfo target, IUpgradeHost ui)
        {
            // The newest backup is consumed by the rename below, so a second call uses the next
            // older backup, if any.
            string installDir = target.InstallDir;
            string resourcesDir = Path.Combine(installDir, "resources");
            string backupDir = LatestBackupDir(installDir);
            if (backupDir == null || !Directory.Exists(backupDir))
            {
                throw new Exception("没有找到自救前备份（resources.rescue-bak-*）。");
            }
            // The app is closed before deleting, so files under resources are not held open by the
            // running process.
            Upgrader.CloseApp(target, ui);
            if (Directory.Exists(resourcesDir))
            {
                ClearReadOnly(resourcesDir);
                Directory.Delete(resourcesDir, true);
            }
            Directory.Move(backupDir, resourcesDir);
            ui.Log("已用自救前备份恢复。");
        }

        /// <summary>
        /// Resets every file under dir to normal attributes so the recursive delete that follows is
        /// not blocked by read-only files. Errors on single files or on the listing are ignored.
        /// </summary>
        private static void ClearReadOnly(string dir)
        {
            try
            {
                foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.SetAttributes(f, FileAttributes.Normal);
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// File-level delete that ignores errors; used for single files such as partial downloads
        /// and version-record backups.
        /// </summary>
        private static void TryDelete(string p)
        {
            try
            {
                if (File.Exists(p))
                {
                    File.Delete(p);
                }
            }
            catch
            {
            }
        }
    }
}
