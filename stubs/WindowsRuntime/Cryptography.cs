/*
 * Stand-in for the Windows Runtime APIs Windows.Security.Cryptography(.Core) and the IBuffer of
 * Windows.Storage.Streams, which are part of Windows itself and do not exist here. AES-GCM is
 * handed on to BouncyCastle; buffers are plain byte arrays.
 */
using System;
using System.Runtime.InteropServices;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Windows.Storage.Streams;

namespace Windows.Storage.Streams
{
    /// <summary>
    /// IBuffer is an empty marker here; Windows gives it Capacity and Length, and this stub's
    /// buffers are plain byte arrays.
    /// </summary>
    public interface IBuffer { }
}

namespace Windows.Security.Cryptography
{
    public static class CryptographicBuffer
    {
        internal sealed class Buffer : IBuffer
        {
            internal readonly byte[] Bytes;
            internal Buffer(byte[] bytes) { Bytes = bytes; }
        }

        public static IBuffer CreateFromByteArray(byte[] value) { return new Buffer((byte[])value.Clone()); }

        /// <summary>
        /// The cast accepts only buffers made by this stub, here and in the methods below, while
        /// Windows takes any IBuffer.
        /// </summary>
        public static void CopyToByteArray(IBuffer buffer, out byte[] value) { value = (byte[])((Buffer)buffer).Bytes.Clone(); }
    }
}

namespace Windows.Security.Cryptography.Core
{
    using static Windows.Security.Cryptography.CryptographicBuffer;

    public static class SymmetricAlgorithmNames
    {
        public static string AesGcm => "AES_GCM";
    }

    public sealed class CryptographicKey
    {
        internal readonly byte[] Key;
        internal CryptographicKey(byte[] key) { Key = key; }
    }

    public sealed class SymmetricKeyAlgorithmProvider
    {
        public static SymmetricKeyAlgorithmProvider OpenAlgorithm(string algorithm)
        {
            // Only AES_GCM opens here; Windows also opens other symmetric algorithm names, such as
            // AES_CBC_PKCS7.
            if (algorithm != SymmetricAlgorithmNames.AesGcm) throw new ArgumentException("Unsupported algorithm: " + algorithm);
            return new SymmetricKeyAlgorithmProvider();
        }

        public CryptographicKey CreateSymmetricKey(IBuffer keyMaterial) { return new CryptographicKey(((Buffer)keyMaterial).Bytes); }
    }

    public static class CryptographicEngine
    {
        public static IBuffer DecryptAndAuthenticate(CryptographicKey key, IBuffer data, IBuffer nonce, IBuffer authenticationTag, IBuffer authenticatedData)
        {
            byte[] cipher = ((Buffer)data).Bytes, tag = ((Buffer)authenticationTag).Bytes;
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(false, new AeadParameters(new KeyParameter(key.Key), tag.Length * 8, ((Buffer)nonce).Bytes,
                authenticatedData == null ? null : ((Buffer)authenticatedData).Bytes));
            var input = new byte[cipher.Length + tag.Length];
            Array.Copy(cipher, input, cipher.Length);
            Array.Copy(tag, 0, input, cipher.Length, tag.Length);
            var plain = new byte[gcm.GetOutputSize(input.Length)];
            try { gcm.DoFinal(plain, gcm.ProcessBytes(input, 0, input.Length, plain, 0)); }
            // Windows reports a tag that does not verify as STATUS_AUTH_TAG_MISMATCH.
            catch (InvalidCipherTextException) { throw new COMException("The computed authentication tag did not match the input authentication tag.", unchecked((int)0xC000A002)); }
            return new Buffer(plain);
        }
    }
}
