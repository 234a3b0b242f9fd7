/*
 * Holds one found install: folder, executable and asar paths, portable flag, drive, removable
 * flag, and the asar's size and modification time.
 */
using System;

namespace LorriRa
{
    // 一台可升级的柠檬虾安装：装在哪个盘、是便携版还是安装版、当前 app.asar 大小/日期。
    public class InstallInfo
    {
        public string InstallDir;   // 含 resources 的那个目录
        public string ExePath;
        public string AsarPath;
        public bool Portable;
        public string Drive;                     // 所在盘符，用于优先匹配
        public bool Removable;                   // 是否可移动盘（U 盘）
        public long AsarSize;
        public DateTime AsarModified;

        /// <summary>
        /// Builds a one-line label from bracketed medium and kind tags, then the folder and the
        /// formatted asar size.
        /// </summary>
        public string Display
        {
            get
            {
                string med = Removable ? "U盘" : "本地盘";
                string kind = Portable ? "绿色版" : "安装版";
                return "[" + med + "·" + kind + "] " + InstallDir + "  (" + UpdateApi.Fmt(AsarSize) + ")";
            }
        }
    }
}
