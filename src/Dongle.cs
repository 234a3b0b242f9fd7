/*
 * Reads the edition field from the install's Data\auth license file and returns it only when it is
 * exactly 'pro' or 'mid'; every other case returns the default.
 */
using System;
using System.IO;

namespace LorriRa
{
    // 授权版本：读取安装目录 Data\auth\dongle.lic 的 edition 字段，取值 {"pro","mid"}；
    // 缺失/损坏 → "pro"。只读，不写任何文件。
    public static class Dongle
    {
        public const string DEFAULT_EDITION = "pro";

        // Data/auth/dongle.lic 完整路径
        public static string LicensePath(string installDir)
        {
            return Path.Combine(installDir, "Data", "auth", "dongle.lic");
        }

        // Data/auth/dongle.lic 的 edition 字段，取值集合 {pro, mid}
        public static string ReadEdition(string installDir)
        {
            // A missing file, a parse failure, a non-object value, an unknown edition or any
            // exception all fall back to DEFAULT_EDITION, so callers get one of the two accepted
            // values.
            try
            {
                string lic = LicensePath(installDir);
                if (!File.Exists(lic))
                {
                    return DEFAULT_EDITION;
                }
                string raw = File.ReadAllText(lic, System.Text.Encoding.UTF8);
                System.Collections.Generic.Dictionary<string, object> obj = Json.AsObj(Json.Parse(raw));
                if (obj == null)
                {
                    return DEFAULT_EDITION;
                }
                string ed = Json.GetStr(obj, "edition");
                // The comparison is ordinal, so 'Pro' falls back to the default.
                if (string.Equals(ed, "pro", StringComparison.Ordinal) || string.Equals(ed, "mid", StringComparison.Ordinal))
                {
                    return ed;
                }
                return DEFAULT_EDITION;
            }
            catch
            {
                return DEFAULT_EDITION;
            }
        }
    }
}
