/*
 * Holds a persisted, non-exportable 2048-bit RSA signing key in Windows CNG. The key is named
 * after a 32-hex device id and lives either in the TPM-backed platform provider or in the software
 * key storage provider. The factories keep at most one key per id: CreateNew refuses when a key
 * exists in either provider, and OpenExisting refuses when it finds none or both, and it never
 * creates one. An opened key signs with SHA-256 and PKCS#1 v1.5 and exposes its public half as a
 * hand-built DER SubjectPublicKeyInfo plus that structure's SHA-256 fingerprint. Dispose releases
 * the RSACng wrapper and the CNG handle.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Linq;

namespace Feedback
{
    internal sealed class DeviceKey : IDisposable
    {
        private readonly CngKey key;
        private readonly RSACng rsa;
        internal string Provider { get { return key.Provider.Provider; } }
        /// <summary>
        /// The public parameters are exported again and DER-encoded on every read.
        /// </summary>
        internal string Spki { get { return Convert.ToBase64String(EncodeSpki(rsa.ExportParameters(false))); } }
        /// <summary>
        /// The fingerprint hashes the DER bytes, not the base64 text.
        /// </summary>
        internal string Fingerprint { get { return ActivationProtocol.HashSha256Hex(Convert.FromBase64String(Spki)); } }
        private static string Name(string deviceId)
        {
            // Only 32 lower-case hex characters are accepted, which keeps the key name predictable
            // for every provider lookup.
            if (!System.Text.RegularExpressions.Regex.IsMatch(deviceId ?? "", "^[0-9a-f]{32}$")) throw new ArgumentException("服务编号无效");
            return "Wangpan.Protocol2." + deviceId;
        }
        private DeviceKey(CngKey key)
        {
            this.key = key;
            rsa = new RSACng(this.key);
            // The size check also applies to opened keys, so a key with the same name but a
            // different size is rejected.
            if (rsa.KeySize != 2048) throw new CryptographicException("设备信息大小不符");
        }
        internal static DeviceKey OpenWithProvider(string deviceId, bool tpm)
        {
            CngProvider provider = new CngProvider(tpm ? "Microsoft Platform Crypto Provider" : "Microsoft Software Key Storage Provider");
            if (!CngKey.Exists(Name(deviceId), provider, CngKeyOpenOptions.None))
                throw new CryptographicException("原设备信息不存在，请恢复授权；不会自动生成新的设备信息");
            return new DeviceKey(CngKey.Open(Name(deviceId), provider, CngKeyOpenOptions.None));
        }
        internal static DeviceKey OpenExisting(string deviceId)
        {
            // Both providers are probed so that an ambiguous state is detected before anything is
            // opened.
            bool tpm = CngKey.Exists(Name(deviceId), new CngProvider("Microsoft Platform Crypto Provider"), CngKeyOpenOptions.None);
            bool software = CngKey.Exists(Name(deviceId), new CngProvider("Microsoft Software Key Storage Provider"), CngKeyOpenOptions.None);
            // When the key exists in both providers or in neither, the method refuses instead of
            // choosing one or creating a new one.
            if (tpm && software) throw new CryptographicException("存在多个设备信息，请核对原登记；不会自动选择新的设备信息");
            if (!tpm && !software) throw new CryptographicException("原设备信息不存在，请恢复授权；不会自动生成新的设备信息");
            return OpenWithProvider(deviceId, tpm);
        }
        internal static bool Exists(string deviceId)
        {
            return CngKey.Exists(Name(deviceId), new CngProvider("Microsoft Software Key Storage Provider"), CngKeyOpenOptions.None)
                || CngKey.Exists(Name(deviceId), new CngProvider("Microsoft Platform Crypto Provider"), CngKeyOpenOptions.None);
        }
        internal static DeviceKey CreateNew(string deviceId, bool tpm)
        {
            CngProvider provider = new CngProvider(tpm ? "Microsoft Platform Crypto Provider" : "Microsoft Software Key Storage Provider");
            // Exists checks both providers whatever the tpm flag is, so creating a key in one
            // provider is refused while the other holds one.
            if (Exists(deviceId)) throw new CryptographicException("已有设备信息，应先查询登记状态");
            // ExportPolicy None keeps the private key inside the provider, and the key may only be
            // used for signing.
            CngKeyCreationParameters parameters = new CngKeyCreationParameters {
                Provider = provider, KeyCreationOptions = CngKeyCreationOptions.None,
                ExportPolicy = CngExportPolicies.None, KeyUsage = CngKeyUsages.Signing
            };
            // The CNG Length property is given as the 4-byte integer 2048.
            parameters.Parameters.Add(new CngProperty("Length", BitConverter.GetBytes(2048), CngPropertyOptions.None));
            return new DeviceKey(CngKey.Create(CngAlgorithm.Rsa, Name(deviceId), parameters));
        }
        internal string SignData(byte[] message)
        {
            // Returns the signature as standard base64; the message is hashed with SHA-256 inside
            // SignData.
            return Convert.ToBase64String(rsa.SignData(message, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        }
        public void Dispose() { rsa.Dispose(); key.Dispose(); }
        private static byte[] Concat(params byte[][] items)
        {
            System.Collections.Generic.List<byte> list = new System.Collections.Generic.List<byte>();
            foreach (byte[] item in items) list.AddRange(item);
            return list.ToArray();
        }
        private static byte[] Node(byte tag, byte[] content)
        {
            System.Collections.Generic.List<byte> length = new System.Collections.Generic.List<byte>();
            // DER length: a single byte below 128, otherwise 0x80 ORed with the byte count,
            // followed by the big-endian bytes. For example, 270 bytes becomes 0x82 0x01 0x0E.
            if (content.Length < 128) length.Add((byte)content.Length);
            else
            {
                int value = content.Length;
                System.Collections.Generic.List<byte> octets = new System.Collections.Generic.List<byte>();
                for (; value > 0; value >>= 8) octets.Insert(0, (byte)(value & 255));
                length.Add((byte)(128 | octets.Count));
                length.AddRange(octets);
            }
            return Concat(new byte[] { tag }, length.ToArray(), content);
        }
        private static byte[] Integer(byte[] value)
        {
            int offset = 0;
            while (offset < value.Length - 1 && value[offset] == 0) offset++;
            byte[] content = new byte[value.Length - offset];
            Buffer.BlockCopy(value, offset, content, 0, content.Length);
            // A zero is prepended when the high bit is set, so the INTEGER stays positive. For
            // example, a modulus starting with 0xC3 is encoded as 00 C3 ..., and exponent {1,0,1}
            // becomes 02 03 01 00 01.
            if (content[0] >= 128) content = Concat(new byte[]{0}, content);
            return Node(2, content);
        }
        private static byte[] EncodeSpki(RSAParameters parameters)
        {
            byte[] algorithm = new byte[] {48,13,6,9,42,134,72,134,247,13,1,1,1,5,0};
            // Builds SEQUENCE(algorithm bytes, BIT STRING(0 unused bits, SEQUENCE(INTEGER modulus,
            // INTEGER exponent))).
            return Node(48, Concat(algorithm, Node(3, Concat(new byte[]{0}, Node(48, Concat(Integer(parameters.Modulus), Integer(parameters.Exponent)))))));
        }
    }
}
