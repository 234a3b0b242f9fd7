// Stand-in for the maker's update server, which can't be had here. It serves a folder of packs,
// one subfolder per edition: app-<version>.asar (the shell pack) and resources-<version>.zip (the
// resources pack). Check answers from those files (size and sha512 computed, version read from the
// file name), sign issues download URLs for a pack's key, and /dl/ serves the bytes.
// Requests must carry a valid Sec.SignRequest signature; every JSON answer is signed in turn.
// Usage: mono UpdateServer.exe <port> <packs folder>, with the secret in LORRIRA_UPDATE_SECRET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using LorriRa;

namespace LorriRa.Stubs
{
    public static class UpdateServer
    {
        private static readonly Dictionary<string, string> Tokens = new Dictionary<string, string>();

        public static void Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <port> <packs folder>");
                Environment.Exit(2);
            }
            Start(int.Parse(args[0]), args[1], Environment.GetEnvironmentVariable("LORRIRA_UPDATE_SECRET") ?? "");
            Console.WriteLine("update stand-in on http://127.0.0.1:" + args[0] + "/api serving " + Path.GetFullPath(args[1]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving root on 127.0.0.1:port; stop it with the listener's Stop.</summary>
        public static HttpListener Start(int port, string root, string secret)
        {
            HttpListener listener = new HttpListener();
            string prefix = "http://127.0.0.1:" + port + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(delegate()
            {
                while (listener.IsListening)
                {
                    HttpListenerContext ctx;
                    try { ctx = listener.GetContext(); } catch { return; }
                    ThreadPool.QueueUserWorkItem(delegate { Handle(ctx, prefix, root, secret); });
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Handle(HttpListenerContext ctx, string prefix, string root, string secret)
        {
            try
            {
                string path = ctx.Request.Url.AbsolutePath;
                if (path.StartsWith("/dl/"))
                {
                    ServeFile(ctx, path.Substring(4));
                    return;
                }
                byte[] body;
                using (MemoryStream ms = new MemoryStream())
                {
                    ctx.Request.InputStream.CopyTo(ms);
                    body = ms.ToArray();
                }
                if (!CheckSignature(ctx.Request, path, body, secret))
                {
                    Answer(ctx, 401, Err("bad-signature"), secret);
                    return;
                }
                Dictionary<string, object> req = Json.AsObj(Json.Parse(Encoding.UTF8.GetString(body))) ?? new Dictionary<string, object>();
                if (path == "/api/check")
                {
                    string edition = Json.GetStr(req, "edition");
                    if (!IsPlainName(edition))
                    {
                        Answer(ctx, 400, Err("bad-edition"), secret);
                        return;
                    }
                    Dictionary<string, object> ans = new Dictionary<string, object>();
                    ans["edition"] = edition;
                    ans["shell"] = Pack(root, edition, "app-", ".asar");
                    ans["resources"] = Pack(root, edition, "resources-", ".zip");
                    Answer(ctx, 200, ans, secret);
                }
                else if (path == "/api/sign")
                {
                    string file = KeyFile(root, Json.GetStr(req, "key"));
                    if (file == null)
                    {
                        Answer(ctx, 404, Err("unknown-key"), secret);
                        return;
                    }
                    string token = Sec.RandomNonce(16);
                    lock (Tokens) { Tokens[token] = file; }
                    Dictionary<string, object> ans = new Dictionary<string, object>();
                    ans["url"] = prefix + "dl/" + token + "/" + Uri.EscapeDataString(Path.GetFileName(file));
                    Answer(ctx, 200, ans, secret);
                }
                else
                {
                    Answer(ctx, 404, Err("not-found"), secret);
                }
            }
            catch (Exception ex)
            {
                // An answer already begun (e.g. a download the client cut off) can't be replaced: drop it.
                try { Answer(ctx, 500, Err(ex.Message), secret); }
                catch { ctx.Response.Abort(); }
            }
        }

        /// <summary>Rebuilds the client's five-line canonical string and compares its HMAC.</summary>
        private static bool CheckSignature(HttpListenerRequest r, string path, byte[] body, string secret)
        {
            string ts = r.Headers["x-garvotia-timestamp"];
            string nonce = r.Headers["x-garvotia-nonce"];
            string sig = r.Headers["x-garvotia-auth"];
            if (string.IsNullOrEmpty(ts) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(sig))
            {
                return false;
            }
            string bodySha = body.Length > 0 ? Sec.Sha256Hex(body) : "";
            string canonical = r.HttpMethod.ToUpperInvariant() + "\n" + path + "\n" + ts + "\n" + nonce + "\n" + bodySha;
            return Sec.HmacB64(secret, canonical) == sig;
        }

        /// <summary>The newest pack of one kind in root/edition, described as Check answers it.</summary>
        private static Dictionary<string, object> Pack(string root, string edition, string head, string tail)
        {
            string dir = Path.Combine(root, edition);
            if (!Directory.Exists(dir)) { return null; }
            string best = null;
            Version bestVer = null;
            foreach (string f in Directory.GetFiles(dir, head + "*" + tail))
            {
                string name = Path.GetFileName(f);
                Version v;
                if (Version.TryParse(name.Substring(head.Length, name.Length - head.Length - tail.Length), out v)
                    && (bestVer == null || v > bestVer))
                {
                    best = f;
                    bestVer = v;
                }
            }
            if (best == null) { return null; }
            Dictionary<string, object> p = new Dictionary<string, object>();
            p["key"] = edition + "/" + Path.GetFileName(best);
            p["name"] = Path.GetFileName(best);
            p["sha512"] = Sec.Sha512HexFile(best);
            p["size"] = new FileInfo(best).Length;
            p["version"] = bestVer.ToString();
            return p;
        }

        /// <summary>The served file a key names, or null when it names none.</summary>
        private static string KeyFile(string root, string key)
        {
            string[] parts = (key ?? "").Split('/');
            if (parts.Length != 2 || !IsPlainName(parts[0]) || !IsPlainName(parts[1])) { return null; }
            string file = Path.Combine(root, parts[0], parts[1]);
            return File.Exists(file) ? file : null;
        }

        private static bool IsPlainName(string s)
        {
            return !string.IsNullOrEmpty(s) && s != "." && s != ".." && s.IndexOfAny(new[] { '/', '\\' }) < 0;
        }

        private static void ServeFile(HttpListenerContext ctx, string rest)
        {
            string file;
            lock (Tokens) { Tokens.TryGetValue(rest.Split('/')[0], out file); }
            if (file == null || !File.Exists(file))
            {
                ctx.Response.StatusCode = 404;
                ctx.Response.Close();
                return;
            }
            ctx.Response.ContentType = "application/octet-stream";
            ctx.Response.ContentLength64 = new FileInfo(file).Length;
            using (FileStream fs = File.OpenRead(file))
            {
                fs.CopyTo(ctx.Response.OutputStream);
            }
            ctx.Response.Close();
        }

        private static Dictionary<string, object> Err(string reason)
        {
            Dictionary<string, object> e = new Dictionary<string, object>();
            e["error"] = reason;
            return e;
        }

        /// <summary>Sends a JSON answer signed over timestamp, nonce and the body's sha256.</summary>
        private static void Answer(HttpListenerContext ctx, int status, object obj, string secret)
        {
            byte[] raw = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(obj));
            string ts = Sec.MsNow().ToString();
            string nonce = Sec.RandomNonce(16);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.Headers["x-garvotia-timestamp"] = ts;
            ctx.Response.Headers["x-garvotia-nonce"] = nonce;
            ctx.Response.Headers["x-garvotia-auth"] = Sec.HmacB64(secret, ts + "\n" + nonce + "\n" + Sec.Sha256Hex(raw));
            ctx.Response.ContentLength64 = raw.Length;
            ctx.Response.OutputStream.Write(raw, 0, raw.Length);
            ctx.Response.Close();
        }
    }
}
