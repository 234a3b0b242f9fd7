using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace LorriRa
{
    /// <summary>Prepare 下载并校验好的外壳包（app.asar），供 Apply 使用。</summary>
    public class PreparedPayload
    {
        public string Version;
        /// <summary>Where the pack came from, for the log.</summary>
        public string Source;
        /// <summary>The payload's own temporary folder, removed by CleanupTemp.</summary>
        public string TempDir;
        public string AsarFile;
        public string Sha512;
        public long Size;
    }

    // 外壳升级/回滚，以及柠檬虾进程的关闭与启动。
    public static class Upgrader
    {
        /// <summary>The helper's working folder for downloads, the same on every run; created if missing.</summary>
        public static string WorkDir()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorriRa", "work");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The shell backup: app.asar.bak beside app.asar.</summary>
        public static string BackupPath(InstallInfo target)
        {
            return target.AsarPath + ".bak";
        }

        /// <summary>
        /// Ends every running process whose executable lies in the install folder (never the
        /// helper itself) and waits until they have exited.
        /// </summary>
        public static void CloseApp(InstallInfo target, IUpgradeHost ui)
        {
            string dir = Path.GetFullPath(target.InstallDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            int self = Process.GetCurrentProcess().Id;
            List<Process> hits = new List<Process>();
            foreach (Process p in Process.GetProcesses())
            {
                try
                {
                    if (p.Id != self && p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                    {
                        hits.Add(p);
                    }
                }
                catch
                {
                    // 无权读取的系统进程跳过
                }
            }
            if (hits.Count == 0)
            {
                ui.Log("柠檬虾未在运行。");
                return;
            }
            foreach (Process p in hits)
            {
                ui.Log("正在关闭柠檬虾进程（PID " + p.Id + "）…");
                try { p.Kill(); } catch { }
                // Polled, since Mono may answer false at once for a process it did not start.
                DateTime deadline = DateTime.Now.AddSeconds(15);
                while (!p.WaitForExit(200))
                {
                    if (DateTime.Now > deadline)
                    {
                        throw new Exception("无法关闭柠檬虾进程（PID " + p.Id + "），请手动退出后重试。");
                    }
                    System.Threading.Thread.Sleep(100);
                }
            }
            ui.Log("已关闭 " + hits.Count + " 个柠檬虾进程。");
        }

        /// <summary>Starts the install's exe with the install folder as working directory.</summary>
        public static void Launch(InstallInfo target)
        {
            ProcessStartInfo psi = new ProcessStartInfo(target.ExePath);
            psi.WorkingDirectory = target.InstallDir;
            psi.UseShellExecute = false;
            Process.Start(psi);
        }

        /// <summary>
        /// Downloads the edition's shell pack from the update server into a temporary folder and
        /// checks its sha512 and size; returns null when the user cancelled meanwhile.
        /// </summary>
        public static PreparedPayload Prepare(string helperDir, IUpgradeHost ui, string edition)
        {
            ui.Log("正在向更新服务器查询外壳版本（edition=" + edition + "）…");
            PackFile shell = UpdateApi.Check(edition).Shell;
            if (shell == null)
            {
                throw new Exception("更新服务器当前没有登记外壳包（shell 通道为空）。");
            }
            PreparedPayload payload = new PreparedPayload();
            payload.Version = shell.Version;
            payload.Sha512 = shell.Sha512;
            payload.Size = shell.Size;
            payload.TempDir = Path.Combine(WorkDir(), "shell-" + DateTime.Now.Ticks);
            payload.AsarFile = Path.Combine(payload.TempDir, "app.asar");
            Directory.CreateDirectory(payload.TempDir);
            try
            {
                ui.Log("服务器最新外壳：" + shell.Version + "（" + UpdateApi.Fmt(shell.Size) + "），正在获取下载地址…");
                string url = UpdateApi.SignDownloadUrl(shell.Key);
                payload.Source = new Uri(url).GetLeftPart(UriPartial.Authority);
                UpdateApi.DownloadFile(url, payload.AsarFile, delegate(long done, long total)
                {
                    if (ui.IsCancelRequested()) { throw new OperationCanceledException(); }
                    int p = total > 0 ? (int)(5 + (85L * done) / total) : 5;
                    ui.Progress(p, "下载中 " + UpdateApi.Fmt(done) + " / " + UpdateApi.Fmt(total));
                }, ui.Log);
                if (ui.IsCancelRequested()) { throw new OperationCanceledException(); }
                ui.Progress(92, "正在校验外壳包…");
                CheckFile(payload.AsarFile, payload);
                ui.Log("外壳包下载完成且校验通过。");
                return payload;
            }
            catch (OperationCanceledException)
            {
                CleanupTemp(payload);
                return null;
            }
            catch
            {
                CleanupTemp(payload);
                throw;
            }
        }

        /// <summary>
        /// Backs up app.asar to BackupPath, puts the payload in its place and checks it; on any
        /// failure the backup is put back and the error is thrown.
        /// </summary>
        public static void Apply(InstallInfo target, PreparedPayload payload, IUpgradeHost ui)
        {
            string bak = BackupPath(target);
            bool hadOld = File.Exists(target.AsarPath);
            ui.Progress(94, "正在备份当前外壳…");
            if (hadOld)
            {
                File.Copy(target.AsarPath, bak, true);
            }
            try
            {
                ui.Progress(96, "正在替换外壳…");
                Directory.CreateDirectory(Path.GetDirectoryName(target.AsarPath));
                File.Copy(payload.AsarFile, target.AsarPath, true);
                CheckFile(target.AsarPath, payload);
                ui.Progress(100, "外壳已更新");
                ui.Log("外壳已替换，旧版本备份为 " + Path.GetFileName(bak) + "。");
            }
            catch (Exception ex)
            {
                ui.Log("替换外壳出错：" + ex.Message + "，正在恢复原外壳…");
                if (hadOld)
                {
                    File.Copy(bak, target.AsarPath, true);
                }
                else if (File.Exists(target.AsarPath))
                {
                    File.Delete(target.AsarPath);
                }
                throw new Exception("升级失败，已恢复原外壳。原因：" + ex.Message);
            }
        }

        /// <summary>Puts BackupPath back over app.asar; throws when it cannot.</summary>
        public static void TryRestore(InstallInfo target, IUpgradeHost ui)
        {
            string bak = BackupPath(target);
            if (!File.Exists(bak))
            {
                throw new Exception("没有找到可用的外壳备份（app.asar.bak）。");
            }
            File.Copy(bak, target.AsarPath, true);
            if (new FileInfo(target.AsarPath).Length != new FileInfo(bak).Length)
            {
                throw new Exception("外壳恢复后大小与备份不一致，请重试。");
            }
            ui.Log("已用 " + Path.GetFileName(bak) + " 恢复外壳。");
        }

        /// <summary>Removes the payload's temporary folder; payload may be null.</summary>
        public static void CleanupTemp(PreparedPayload payload)
        {
            try
            {
                if (payload != null && Directory.Exists(payload.TempDir))
                {
                    Directory.Delete(payload.TempDir, true);
                }
            }
            catch
            {
            }
        }

        private static void CheckFile(string path, PreparedPayload payload)
        {
            long len = new FileInfo(path).Length;
            if (payload.Size > 0 && len != payload.Size)
            {
                throw new Exception("外壳包大小不正确（期望 " + payload.Size + "，实际 " + len + "）。");
            }
            if (!string.Equals(Sec.Sha512HexFile(path), payload.Sha512, StringComparison.OrdinalIgnoreCase))
            {
                throw new Exception("外壳包校验失败（sha512 不一致），文件可能损坏，请重试。");
            }
        }
    }
}
