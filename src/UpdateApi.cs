using System;
using System.IO.Compression;

namespace LorriRa
{
    /// <summary>
    /// Size 0 means no size check is done in Redownload.
    /// </summary>
    public class PackFile
    {
        public string Key;
        public string Name;
        public string Sha512;
        public long Size;
        public string Sig;
        public string Version;
        public string MinSupported;
    }

    public class UpdateInfo
    {
        public string Edition;
        public PackFile Shell;
        /// <summary>
        /// A null Resources value means no resource pack is registered, and Redownload rejects it.
        /// </summary>
        public PackFile Resources;
    }
}
