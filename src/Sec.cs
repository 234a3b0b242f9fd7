/*
 * Hashing and signing helpers used to talk to the update server and to check downloaded packs.
 * SignRequest builds a five-line canonical string, signs it with HMAC-SHA256 under the shared
 * secret and returns three headers. VerifyResponse recomputes an answer's three-line signature,
 * then checks the timestamp window and records the nonce. SeenNonces is process-wide state shared
 * by every verification and guarded by a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LorriRa
{
    /// <summary>
    /// 签名校验工具（SHA-512 / SHA-256 / HMAC-SHA256 / Base64 / nonce）。
    /// 签名协议 canonical 五行：METHOD \n pathname \n timestamp \n nonce \n bodySha256hex。
    /// </summary>
    public static class Sec
    {
        public static string ToHex(byte[] b)
        {
            StringBuilder sb = new StringBuilder(b.Length * 2);
            // Two lowercase hex digits per byte, so {0x0A, 0xFF} gives "0aff".
            foreach (byte x in b) { sb.Append(x.ToString("x2")); }
            return sb.ToString();
        }

        /// <summary>字节数组的 SHA-256（null 视为空字节）。</summary>
        public static string Sha256Hex(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return ToHex(sha.ComputeHash(data ?? new byte[0]));
            }
        }

        /// <summary>文件的 SHA-512。</summary>
        public static string Sha512HexFile(string path)
        {
            using (SHA512 sha = SHA512.Create())
            {
                // Streams the file, so a large pack is hashed without being loaded into memory;
                // the result is 128 hex characters.
                using (FileStream fs = File.OpenRead(path))
                {
                    return ToHex(sha.ComputeHash(fs));
                }
            }
        }

        /// <summary>文件的 SHA-256。</summary>
        public static string Sha256File(string path)
        {
            using (SHA256 sha = SHA256.Create())
            {
                using (FileStream fs = File.OpenRead(path))
                {
                    return ToHex(sha.ComputeHash(fs));
                }
            }
        }

        /// <summary>HMAC-SHA256，返回标准 Base64。</summary>
        public static string HmacB64(string secret, string message)
        {
            using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(secret)))
            {
                return Convert.ToBase64String(h.ComputeHash(Encoding.UTF8.GetBytes(message)));
            }
        }

        /// <summary>生成一次性 nonce（hex，每次请求独立生成）。</summary>
        public static string RandomNonce(int byteCount)
        {
            // Each byte becomes two hex characters, so SignRequest's 16 bytes give a 32-character
            // nonce.
            byte[] b = new byte[byteCount];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(b);
            }
            return ToHex(b);
        }

        /// <summary>毫秒级 Unix 时间戳。</summary>
        public static long MsNow()
        {
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        /// <summary>
        /// 给请求签名：返回要附加的请求头（x-garvotia-timestamp / x-garvotia-nonce / x-garvotia-auth）。
        /// bodySha256 仅对非空 body 计算，空 body 时为空串。
        /// </summary>
        public static Dictionary<string, string> SignRequest(string secret, string method, string pathname, byte[] bodyRaw)
        {
            long ts = MsNow();
            string nonce = RandomNonce(16);
            // An empty or null body contributes an empty fifth line rather than the hash of zero
            // bytes, and the server has to follow the same rule for signatures to match.
            string bodySha = bodyRaw != null && bodyRaw.Length > 0 ? Sha256Hex(bodyRaw) : "";
            // Example: POST to /api/check gives "POST\n/api/check\n<ms>\n<32 hex>\n<64 hex>". The
            // method is upper-cased, and pathname is used exactly as passed.
            string canonical = method.ToUpperInvariant() + "\n" + pathname + "\n" + ts + "\n" + nonce + "\n" + bodySha;
            string sig = HmacB64(secret, canonical);

            Dictionary<string, string> headers = new Dictionary<string, string>();
            headers["x-garvotia-timestamp"] = ts.ToString();
            headers["x-garvotia-nonce"] = nonce;
            headers["x-garvotia-auth"] = sig;
            return headers;
        }

        /// <summary>How far an answer's timestamp may stand from now (5 minutes either way).</summary>
        private const long ResponseMaxSkewMs = 5 * 60 * 1000;

        /// <summary>Nonces of the answers already accepted in this process.</summary>
        private static readonly HashSet<string> SeenNonces = new HashSet<string>();

        /// <summary>
        /// 服务端应答签名校验 —— canonical 三行：timestamp \n nonce \n hex(sha256(rawBodyBytes))。
        /// 校验响应头 x-garvotia-timestamp/-nonce/-auth 是否与正文匹配（确保响应未被篡改），
        /// 且 timestamp 在当前时间前后 5 分钟内、nonce 未被用过（拒绝重放的旧应答）。
        /// 返回 null = 通过；非 null = 拒绝原因。
        /// </summary>
        public static string VerifyResponse(string secret, System.Net.WebHeaderCollection headers, byte[] raw)
        {
            try
            {
                string ts = headers["x-garvotia-timestamp"];
                string nonce = headers["x-garvotia-nonce"];
                string sig = headers["x-garvotia-auth"];
                if (string.IsNullOrEmpty(ts) || string.IsNullOrEmpty(nonce) || string.IsNullOrEmpty(sig))
                {
                    return "missing-sign-headers";
                }
                // Unlike requests, the body hash is always taken here, even for an empty body.
                string canonical = ts + "\n" + nonce + "\n" + Sha256Hex(raw);
                string expected = HmacB64(secret, canonical);

                // Signature comes first, then freshness, then the nonce, so only an answer that
                // passed both earlier checks can use up a nonce.
                if (!SlowEq(expected, sig)) { return "bad-signature"; }
                // long.Parse throws on a malformed timestamp, and the catch turns that into a
                // verify-ex reason. Example: 6 minutes old is 360000 ms, which exceeds 300000 and
                // is stale.
                if (Math.Abs(MsNow() - long.Parse(ts)) > ResponseMaxSkewMs) { return "stale-timestamp"; }
                lock (SeenNonces)
                {
                    // Add returns false for a nonce already seen, so an answer replayed within
                    // this process is refused. The set grows for the life of the process.
                    return SeenNonces.Add(nonce) ? null : "replayed-nonce";
                }
            }
            catch (Exception ex)
            {
                return "verify-ex:" + ex.Message;
            }
        }

        /// <summary>恒定时间比较（避免时序侧信道）。</summary>
        private static bool SlowEq(string a, string b)
        {
            if (a == null || b == null) { return false; }
            byte[] ab = Encoding.UTF8.GetBytes(a);
            byte[] bb = Encoding.UTF8.GetBytes(b);
            // A length mismatch returns early, revealing only the length. Equal lengths are
            // compared over every byte with OR-accumulated XOR, so timing does not depend on where
            // they differ.
            if (ab.Length != bb.Length) { return false; }
            int diff = 0;
            for (int i = 0; i < ab.Length; i++) { diff |= ab[i] ^ bb[i]; }
            return diff == 0;
        }
    }
}
