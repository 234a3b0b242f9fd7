using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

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

    /// <summary>
    /// 更新服务器客户端：查对版外壳/资源包、换取下载地址、下载文件。
    /// 每个请求带 Sec.SignRequest 签名头，每个应答先过 Sec.VerifyResponse 再解析。
    /// 服务器地址与共享密钥取自环境变量 LORRIRA_UPDATE_URL / LORRIRA_UPDATE_SECRET。
    /// </summary>
    public static class UpdateApi
    {
        /// <summary>The server's base address, from LORRIRA_UPDATE_URL.</summary>
        private static string BaseUrl
        {
            get { return (Environment.GetEnvironmentVariable("LORRIRA_UPDATE_URL") ?? "https://update.example/api").TrimEnd('/'); }
        }

        /// <summary>The secret shared with the server, from LORRIRA_UPDATE_SECRET.</summary>
        private static string Secret
        {
            get { return Environment.GetEnvironmentVariable("LORRIRA_UPDATE_SECRET") ?? ""; }
        }

        /// <summary>A readable size: B, KB, MB or GB.</summary>
        public static string Fmt(long n)
        {
            if (n < 1024) { return n + " B"; }
            if (n < 1024L * 1024) { return (n / 1024.0).ToString("0.0") + " KB"; }
            if (n < 1024L * 1024 * 1024) { return (n / 1048576.0).ToString("0.0") + " MB"; }
            return (n / 1073741824.0).ToString("0.00") + " GB";
        }

        /// <summary>Asks the server for the edition's current shell and resources packs.</summary>
        public static UpdateInfo Check(string edition)
        {
            Dictionary<string, object> root = Call("check", "edition", edition);
            UpdateInfo info = new UpdateInfo();
            info.Edition = Json.GetStr(root, "edition");
            info.Shell = ReadPack(Json.AsObj(Json.Get(root, "shell")));
            info.Resources = ReadPack(Json.AsObj(Json.Get(root, "resources")));
            return info;
        }

        /// <summary>Asks the server for a download URL for the pack with this Key.</summary>
        public static string SignDownloadUrl(string key)
        {
            string url = Json.GetStr(Call("sign", "key", key), "url");
            if (string.IsNullOrEmpty(url))
            {
                throw new Exception("更新服务器没有返回下载地址。");
            }
            return url;
        }

        /// <summary>
        /// Downloads url to dest through dest.part, reporting (done, total) as it goes (total &lt;= 0
        /// when unknown); dest appears only once the download is complete.
        /// </summary>
        public static void DownloadFile(string url, string dest, Action<long, long> onProgress, Action<string> onLog)
        {
            if (onLog != null) { onLog("开始下载：" + url); }
            string tmp = dest + ".part";
            try
            {
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
                req.Method = "GET";
                req.AllowAutoRedirect = true;
                req.Timeout = 60000;
                req.ReadWriteTimeout = 60000;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (Stream src = resp.GetResponseStream())
                using (FileStream file = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                {
                    long total = resp.ContentLength;
                    long got = CopyWithProgress(src, file, total, onProgress);
                    if (total > 0 && got != total)
                    {
                        throw new Exception("下载不完整（期望 " + total + "，实际 " + got + "）。");
                    }
                }
                if (File.Exists(dest)) { File.Delete(dest); }
                File.Move(tmp, dest);
            }
            catch
            {
                try { if (File.Exists(tmp)) { File.Delete(tmp); } } catch { }
                throw;
            }
        }

        /// <summary>
        /// Copies src to dst, reporting (done, total) about once per MiB and at the final byte;
        /// returns the number of bytes copied.
        /// </summary>
        internal static long CopyWithProgress(Stream src, Stream dst, long total, Action<long, long> onProgress)
        {
            byte[] buf = new byte[65536];
            long got = 0;
            long lastReport = 0;
            int n;
            while ((n = src.Read(buf, 0, buf.Length)) > 0)
            {
                dst.Write(buf, 0, n);
                got += n;
                if (onProgress != null && (got - lastReport > 1048576 || got == total))
                {
                    onProgress(got, total);
                    lastReport = got;
                }
            }
            return got;
        }

        private static PackFile ReadPack(Dictionary<string, object> o)
        {
            if (o == null) { return null; }
            PackFile p = new PackFile();
            p.Key = Json.GetStr(o, "key");
            p.Name = Json.GetStr(o, "name");
            p.Sha512 = Json.GetStr(o, "sha512");
            p.Size = Json.GetLong(o, "size", 0);
            p.Sig = Json.GetStr(o, "sig");
            p.Version = Json.GetStr(o, "version");
            p.MinSupported = Json.GetStr(o, "minSupported");
            return p;
        }

        /// <summary>
        /// POSTs a signed JSON body {field: value} to BaseUrl/name, refuses an answer whose
        /// signature does not match, and returns the parsed object.
        /// </summary>
        private static Dictionary<string, object> Call(string name, string field, string value)
        {
            Uri uri = new Uri(BaseUrl + "/" + name);
            Dictionary<string, string> body = new Dictionary<string, string>();
            body[field] = value;
            byte[] bodyRaw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = "POST";
            req.ContentType = "application/json";
            req.Timeout = 30000;
            foreach (KeyValuePair<string, string> h in Sec.SignRequest(Secret, "POST", uri.AbsolutePath, bodyRaw))
            {
                req.Headers[h.Key] = h.Value;
            }
            HttpWebResponse resp;
            try
            {
                using (Stream rs = req.GetRequestStream()) { rs.Write(bodyRaw, 0, bodyRaw.Length); }
                resp = (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                if (ex.Response == null) { throw new Exception("无法连接更新服务器：" + ex.Message); }
                resp = (HttpWebResponse)ex.Response;
            }
            using (resp)
            using (MemoryStream ms = new MemoryStream())
            {
                resp.GetResponseStream().CopyTo(ms);
                byte[] raw = ms.ToArray();
                string text = Encoding.UTF8.GetString(raw);
                // A refusal is reported as it came, since the reason is all the user gets from it.
                if ((int)resp.StatusCode >= 400)
                {
                    throw new Exception("更新服务器拒绝了请求（HTTP " + (int)resp.StatusCode + "）：" + text);
                }
                string bad = Sec.VerifyResponse(Secret, resp.Headers, raw);
                if (bad != null)
                {
                    throw new Exception("更新服务器应答签名校验失败（" + bad + "），已拒绝。");
                }
                Dictionary<string, object> root = Json.AsObj(Json.Parse(text));
                if (root == null)
                {
                    throw new Exception("更新服务器返回格式不正确。");
                }
                return root;
            }
        }
    }
}
