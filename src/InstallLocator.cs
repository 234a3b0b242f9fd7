using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LorriRa
{
    // 查找柠檬虾安装：含「柠檬虾.exe」的那一层目录就是一台安装（resources 缺失也算，供自救修复）。
    public static class InstallLocator
    {
        private const string EXE_NAME = "柠檬虾.exe";

        /// <summary>
        /// Looks on every ready drive, in its root and in folders up to two levels below it, and
        /// returns every install found: those on preferDrive (null for none) first, then those on
        /// removable drives. Unreadable drives and folders are skipped.
        /// </summary>
        public static List<InstallInfo> Scan(string preferDrive)
        {
            DriveInfo[] drives = ReadyDrives();
            List<InstallInfo> found = new List<InstallInfo>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DriveInfo d in drives)
            {
                Walk(d.RootDirectory.FullName, 0, drives, found, seen);
            }
            return found
                .OrderByDescending(i => preferDrive != null && string.Equals(i.Drive, preferDrive, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(i => i.Removable)
                .ToList();
        }

        /// <summary>
        /// The install in the folder the user picked (not searched below); throws with a message
        /// for the user when the folder holds no 柠檬虾.exe.
        /// </summary>
        public static InstallInfo FromDirectory(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(Path.Combine(path, EXE_NAME)))
            {
                throw new Exception("所选文件夹中没有「" + EXE_NAME + "」，请选择含「" + EXE_NAME + "」的那一层文件夹。");
            }
            return Read(Path.GetFullPath(path), ReadyDrives());
        }

        private static DriveInfo[] ReadyDrives()
        {
            List<DriveInfo> list = new List<DriveInfo>();
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try
                {
                    if (d.IsReady) { list.Add(d); }
                }
                catch
                {
                    // 读不了的盘跳过
                }
            }
            return list.ToArray();
        }

        private static void Walk(string dir, int depth, DriveInfo[] drives, List<InstallInfo> found, HashSet<string> seen)
        {
            try
            {
                string full = Path.GetFullPath(dir);
                if (File.Exists(Path.Combine(full, EXE_NAME)) && seen.Add(full))
                {
                    found.Add(Read(full, drives));
                }
                if (depth >= 2)
                {
                    return;
                }
                foreach (string sub in Directory.GetDirectories(dir))
                {
                    Walk(sub, depth + 1, drives, found, seen);
                }
            }
            catch
            {
                // 无权限或已拔出的目录跳过
            }
        }

        private static InstallInfo Read(string dir, DriveInfo[] drives)
        {
            InstallInfo i = new InstallInfo();
            i.InstallDir = dir;
            i.ExePath = Path.Combine(dir, EXE_NAME);
            i.AsarPath = Path.Combine(dir, "resources", "app.asar");
            // 安装版在 exe 旁边带卸载程序；没有就是绿色版
            i.Portable = Directory.GetFiles(dir, "Uninstall *.exe").Length == 0;
            // The drive is the one whose root is the longest prefix of the folder.
            DriveInfo best = null;
            int bestLen = -1;
            foreach (DriveInfo d in drives)
            {
                string root = d.RootDirectory.FullName.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
                if ((dir + Path.DirectorySeparatorChar).StartsWith(root, StringComparison.OrdinalIgnoreCase) && root.Length > bestLen)
                {
                    best = d;
                    bestLen = root.Length;
                }
            }
            i.Drive = best != null ? best.Name : Path.GetPathRoot(dir);
            i.Removable = best != null && best.DriveType == DriveType.Removable;
            if (File.Exists(i.AsarPath))
            {
                FileInfo fi = new FileInfo(i.AsarPath);
                i.AsarSize = fi.Length;
                i.AsarModified = fi.LastWriteTime;
            }
            return i;
        }
    }
}
