/*
 * Checks the reasons the private AuthRepair.Diagnose gives for authorization blobs in the v10
 * layout that State seals with AES-GCM. It runs against a temporary profile whose Local State the
 * constructor fills with a DPAPI-protected key.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using Xunit;

public class AuthRepairTests
{
    readonly string profile = Programs.Temp();
    /// <summary>
    /// A fixed 32-byte key, the bytes 1 to 32; the constructor protects it with DPAPI for the
    /// current user and stores it base64-encoded behind the ASCII prefix DPAPI.
    /// </summary>
    readonly byte[] key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();

    public AuthRepairTests() { LocalState("{\"os_crypt\":{\"encrypted_key\":\"" + Convert.ToBase64String(
        Encoding.ASCII.GetBytes("DPAPI").Concat(ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser)).ToArray()) + "\"}}"); }

    void LocalState(string json) { File.WriteAllText(Path.Combine(profile, "Local State"), json); }

    // v10, a 12-byte nonce, then the ciphertext and its 16-byte tag.
    static byte[] State(byte[] key, string plain)
    {
        // With this nonce and a 128-bit tag the blob is 3 + 12 + plaintext + 16 bytes, so sealing
        // {} gives 33 bytes.
        byte[] nonce = Enumerable.Repeat((byte)7, 12).ToArray(), input = Encoding.UTF8.GetBytes(plain);
        var gcm = new GcmBlockCipher(new AesEngine());
        gcm.Init(true, new AeadParameters(new KeyParameter(key), 128, nonce));
        var sealed_ = new byte[gcm.GetOutputSize(input.Length)];
        gcm.DoFinal(sealed_, gcm.ProcessBytes(input, 0, input.Length, sealed_, 0));
        return Encoding.ASCII.GetBytes("v10").Concat(nonce).Concat(sealed_).ToArray();
    }

    string Diagnose(byte[] state) { return (string)Programs.Call(typeof(AuthRepair), "Diagnose", profile, state); }

    [Fact]
    public void ADecryptableStateGivesNoReasonAndAnotherKeysStateTheFailedDecryption()
    {
        Assert.Null(Diagnose(State(key, "{\"token\":\"abc\"}")));
        // Sealed under a key other than the one in Local State, so GCM authentication fails.
        Assert.Equal("当前资料密钥无法解密本机授权文件。", Diagnose(State(new byte[32], "{\"token\":\"abc\"}")));
        Assert.Equal("授权内容无法解析。", Diagnose(State(key, "{not json")));
    }

    [Fact]
    public void BrokenStatesGiveTheirReasonsAndAnUnknownFormatStops()
    {
        Assert.Equal("检测到本机授权文件为空。", Diagnose(new byte[0]));
        Assert.Equal("检测到本机授权文件的格式已损坏。", Diagnose(Encoding.ASCII.GetBytes("xyz").Concat(new byte[40]).ToArray()));
        // Twenty-eight bytes after v10 hold only a nonce and a tag, with no ciphertext.
        Assert.Equal("检测到本机授权文件不完整。", Diagnose(Encoding.ASCII.GetBytes("v10").Concat(new byte[28]).ToArray()));
        Assert.Throws<AuthRepair.Stop>(() => Diagnose(Encoding.ASCII.GetBytes("v11").Concat(new byte[40]).ToArray()));
    }

    [Fact]
    public void LocalStateWithoutAKeyGivesTheMissingKeyAndInvalidJsonStops()
    {
        LocalState("{\"os_crypt\":{}}");
        Assert.Equal("本机资料缺少用于读取旧授权的密钥。", Diagnose(State(key, "{}")));
        // Valid JSON whose top level is an array, which stops instead of giving the missing-key
        // reason.
        LocalState("[1,2]");
        Assert.Throws<AuthRepair.Stop>(() => Diagnose(State(key, "{}")));
    }
}
