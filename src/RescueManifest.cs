/*
 * Data holders for a rescue package's embedded manifest: version, edition, payload root, and
 * per-file path, SHA-512 and size.
 */
using System;
using System.Collections.Generic;

namespace LorriRa
{
    // 自救包内嵌清单中的单个文件
    public class RescueFile
    {
        public string Path;
        public string Sha512;
        public long Size;
    }

    // 自救包内嵌清单
    public class RescueManifest
    {
        public string Version;
        public string Edition;
        public string PayloadRoot;
        public List<RescueFile> Files;
    }
}
