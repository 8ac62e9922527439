/*
 * Builds the exact ASCII byte strings that are signed in the protocol's challenge and request
 * steps, and normalizes activation codes. Each builder checks every field with strict regexes
 * before joining the fields one per line, so malformed input throws ArgumentException and no
 * message is produced. The challenge message carries the raw nonce and a 64-character access
 * token. The request message carries only the nonce's SHA-256 hex and a 32-character token.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace Feedback
{
    internal static class ActivationProtocol
    {
        internal static string NormalizeActivationCode(string code)
        {
            // Accepts 26 to 80 letters, digits, spaces or hyphens, so grouped input such as
            // "abcd-efgh ..." passes this first check; the separators are stripped on the next
            // line.
            if (code == null || !Regex.IsMatch(code, "\\A[A-Za-z0-9 -]{26,80}\\z")) throw new ArgumentException("授权码格式不正确");
            string body = code.Replace("-", "").Replace(" ", "").ToUpperInvariant();
            // After stripping and upper-casing, exactly 26 characters must remain, taken from an
            // alphabet without I, L, O or U, and the last character must be one of "048CGMRW".
            if (!Regex.IsMatch(body, "\\A[0123456789ABCDEFGHJKMNPQRSTVWXYZ]{26}\\z") || "048CGMRW".IndexOf(body[25]) < 0)
                throw new ArgumentException("授权码格式不正确");
            return body;
        }
        internal static string HashSha256Hex(byte[] data)
        {
            // Always yields 64 lower-case hex characters, the form the message lines use for
            // hashed values.
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
        private static string Hex(string value, int length)
        {
            // A null value is checked as "" and fails; only lower-case hex of exactly the given
            // length passes, and the input is returned unchanged.
            if (!Regex.IsMatch(value ?? "", "^[0-9a-f]{" + length + "}$")) throw new ArgumentException("签名标识无效");
            return value;
        }
        private static void Request(string method, string path)
        {
            if ((method != "GET" && method != "POST") || !Regex.IsMatch(path ?? "", "^/v2/[A-Za-z0-9_/-]+$"))
                throw new ArgumentException("签名路径无效");
        }
        private static string NoncePart(string nonce)
        {
            if (!Regex.IsMatch(nonce ?? "", "^[A-Za-z0-9_-]{43}$")) throw new ArgumentException("凭据编码无效");
            // Appending "=" to the 43 unpadded base64url characters gives a 44-character standard
            // base64 string. 43 × 6 = 258 bits hold the 32 bytes plus 2 spare bits.
            byte[] decoded = Convert.FromBase64String(nonce.Replace('-', '+').Replace('_', '/') + "=");
            // Re-encoding must reproduce the input, which rejects strings whose 2 spare bits are
            // nonzero, so each 32-byte nonce has exactly one accepted spelling.
            if (decoded.Length != 32 || Convert.ToBase64String(decoded).TrimEnd('=').Replace('+', '-').Replace('/', '_') != nonce)
                throw new ArgumentException("凭据编码不规范");
            return nonce;
        }
        private static byte[] Fields(params string[] items)
        {
            foreach (string item in items)
                if (item == null || Regex.IsMatch(item, "[^\\x20-\\x7e]")) throw new ArgumentException("签名字段无效");
            // Fields("A","B") gives "A\nB\n"; the trailing newline is part of the signed bytes.
            return Encoding.ASCII.GetBytes(string.Join("\n", items) + "\n");
        }
        internal static byte[] BuildChallengeMessage(string deviceId, string purpose, string challengeId, string nonce, string accessToken, string method, string path, byte[] body)
        {
            string[] purposes = {"enroll","discover","activate","session","recovery","capabilities"};
            if (Array.IndexOf(purposes, purpose) < 0) throw new ArgumentException("挑战用途无效");
            Request(method, path);
            // Field order is fixed and the body appears only as its SHA-256 hex, so a signer and a
            // verifier must pass identical bytes to match.
            return Fields("WANGPAN-AUTH-2", Hex(deviceId,32), purpose, Hex(challengeId,32), NoncePart(nonce), Hex(accessToken,64), method, path, HashSha256Hex(body));
        }
        internal static byte[] BuildRequestMessage(string challengeNonce, string challengeId, string method, string path, string timestamp, string accessToken, byte[] body, bool recovery)
        {
            // The result of NoncePart is discarded; the call is there only to validate
            // challengeNonce.
            Request(method, path); NoncePart(challengeNonce);
            // The timestamp must have 1 to 12 digits with no leading zero, and a GET must carry an
            // empty body.
            if (!Regex.IsMatch(timestamp ?? "", "^[1-9][0-9]{0,11}$") || (method == "GET" && body.Length != 0)) throw new ArgumentException("时间或请求体无效");
            // In recovery mode the label changes and the challenge id must have 64 hex characters
            // instead of 32.
            return Fields(recovery ? "WANGPAN-RECOVERY-2" : "WANGPAN-REQUEST-2", HashSha256Hex(Encoding.ASCII.GetBytes(challengeNonce)), Hex(challengeId, recovery ? 64 : 32), method, path, timestamp, Hex(accessToken,32), HashSha256Hex(body));
        }
    }
}
