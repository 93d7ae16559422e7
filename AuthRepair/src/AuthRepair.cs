/*
 * Decides whether the encrypted sign-in state in the profile can still be opened by the current
 * Windows account, and if it cannot, renames it aside after the user agrees. Main wires Run to a
 * process check and a Yes/No dialog. Run resolves the profile, following data-location.txt when
 * present, and checks every directory on the way. It then opens the state file with a handle that
 * stays open until the rename, and passes the bytes to Diagnose. Diagnose unwraps the profile key
 * from Local State with DPAPI and tries AES-GCM: null means readable, a string is a reason to
 * reset, and Stop means the file is left for support.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;
using System.Text;
using System.Windows.Forms;
using Windows.Data.Json;
using Windows.Security.Cryptography;
using Windows.Security.Cryptography.Core;

internal static class AuthRepair
{
    /// <summary>
    /// Carries a message meant for the user; Main shows it as it is, while any other exception gets
    /// one generic message.
    /// </summary>
    internal sealed class Stop : Exception
    {
        internal Stop(string message) : base(message) { }
    }

    private const string Title = "苏语本机授权修复";
    private const string ProfileName = "streamer-ai-assistant";
    private const string StateName = "secure-state.bin";
    /// <summary>
    /// Strict UTF-8 without a byte-order mark: invalid bytes throw DecoderFallbackException instead
    /// of being replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, FileShare share, IntPtr security,
        FileMode disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(
        SafeFileHandle handle, int infoClass, IntPtr info, int size);

    /// <summary>
    /// The confirmation dialog defaults to its second button, No, so pressing Enter never renames
    /// anything.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        try
        {
            Application.EnableVisualStyles();
            var appData = Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData,
                Environment.SpecialFolderOption.DoNotVerify);
            var result = Run(appData, EnsureClosed, prompt => MessageBox.Show(
                prompt, Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning,
                MessageBoxDefaultButton.Button2) == DialogResult.Yes);
            MessageBox.Show(result, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Stop exception)
        {
            MessageBox.Show(exception.Message, Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch (Exception)
        {
            MessageBox.Show(
                "检测或备份未能完成。请确认已退出苏语、数据盘可访问，再运行工具。",
                Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The Process objects are disposed before the count is checked, because only whether any exist
    /// matters.
    /// </summary>
    private static void EnsureClosed()
    {
        string[] names = { "bratalix-runtime", "苏语主播助手", ProfileName };
        foreach (var name in names)
        {
            var processes = Process.GetProcessesByName(name);
            foreach (var process in processes)
            {
                process.Dispose();
            }
            if (processes.Length != 0)
            {
                throw new Stop("请先完全退出苏语主播助手，再双击运行修复工具。");
            }
        }
    }

    /// <summary>
    /// Returns the message to show for every outcome that does not throw; ensureClosed runs both
    /// before reading and again after confirmation.
    /// </summary>
    internal static string Run(
        string appData,
        Action ensureClosed,
        Func<string, bool> confirm)
    {
        ensureClosed();
        var profile = ResolveProfile(appData);
        var authDirectory = Path.Combine(profile, "auth");
        var statePath = Path.Combine(authDirectory, StateName);
        // A missing auth directory or state file gives a message, not an exception, though both
        // checks still throw for links or names they cannot verify.
        if (!CheckDirectory(authDirectory) || !IsRegularFile(statePath))
        {
            return "当前资料目录里没有本机授权文件。请确认使用原来的 Windows 账号，再打开苏语扫码登录。";
        }

        // The handle stays open from reading through renaming and shares read access only, so the
        // file renamed is the one diagnosed and others cannot write or delete it in between.
        using (var handle = OpenState(statePath))
        using (var stream = new FileStream(handle, FileAccess.Read))
        {
            // The 1 MiB cap keeps the int cast below valid and the buffer bounded.
            if (stream.Length > 1048576L)
            {
                throw new Stop("授权文件大小异常，请联系苏语支持核对。");
            }
            var bytes = new byte[(int)stream.Length];
            using (var reader = new BinaryReader(stream, Encoding.UTF8, true))
            {
                // A short single read is treated as a stop rather than retried.
                if (reader.Read(bytes, 0, bytes.Length) != bytes.Length)
                {
                    throw new Stop("授权文件未能完整读取，请联系苏语支持核对。");
                }
            }

            var reason = Diagnose(profile, bytes);
            if (reason == null)
            {
                return "本机授权文件可正常读取，无需重置。";
            }
            var prompt = reason + "\n\n如果换过 Windows 账号，请先点「否」，回原账号打开苏语。\n\n选择「是」将在原目录保留这份授权文件的备份。重开苏语后须重新扫码，可能需要管理员审批换设备。\n\n检测位置：\n" + statePath;
            if (!confirm(prompt))
            {
                return "已取消。原授权文件保留。";
            }

            // The dialog may have stayed open a long time, so the app could have started or
            // data-location.txt changed; both are checked again, comparing paths
            // case-insensitively.
            ensureClosed();
            if (!string.Equals(ResolveProfile(appData), profile, StringComparison.OrdinalIgnoreCase) ||
                !CheckDirectory(authDirectory))
            {
                throw new Stop("资料位置发生变化，请重新运行工具。");
            }
            // Produces secure-state.bin.<yyyyMMdd-HHmmss>-<8 hex digits>.bak in the same auth
            // directory; the GUID fragment keeps two runs in the same second apart.
            var fileName = StateName + "." +
                DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) +
                "-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".bak";
            RenameFile(handle, Path.Combine(authDirectory, fileName));
            return "授权文件已备份，重置完成。\n\n请从原来的图标打开苏语，用原抖音账号扫码。如果显示「更换设备」，请联系管理员审批。\n\n备份留在故障电脑的资料目录。\n" + Path.Combine(authDirectory, fileName);
        }
    }

    /// <summary>
    /// If the default profile holds data-location.txt, the file names a base directory and the
    /// profile becomes that base plus ProfileName, e.g. D:\Data gives
    /// D:\Data\streamer-ai-assistant.
    /// </summary>
    private static string ResolveProfile(string appData)
    {
        var profile = Path.Combine(appData, ProfileName);
        var marker = Path.Combine(profile, "data-location.txt");
        if (!CheckDirectory(profile) || !IsRegularFile(marker))
        {
            return profile;
        }
        var bytes = ReadSmallFile(marker, 4096);
        // A leading FF FE selects UTF-16 little-endian that throws on invalid data; anything else
        // is strict UTF-8 with a leading BOM character removed.
        string value = bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe
            ? new UnicodeEncoding(false, true, true).GetString(bytes, 2, bytes.Length - 2)
            : Utf8.GetString(bytes).TrimStart('\uFEFF');
        value = value.Trim();
        // A marker pointing at a missing directory stops instead of falling back, since the
        // fallback would check a different profile.
        if (!CheckDirectory(value))
        {
            throw new Stop("找不到原资料盘或目录，请确认数据盘已连接。");
        }
        return Path.Combine(Path.GetFullPath(value), ProfileName);
    }

    /// <summary>
    /// Returns true only when every component exists as a plain directory and false when one is
    /// missing; it throws for anything it cannot verify. The input must start with a drive letter,
    /// colon and separator, and any later colon is refused, so C:\x passes while \\server\share and
    /// C:x throw.
    /// </summary>
    private static bool CheckDirectory(string value)
    {
        if (value.Length < 3 || value[1] != ':' || (value[2] != '\\' && value[2] != '/') ||
            value.IndexOf(':', 2) >= 0)
        {
            throw new Stop("资料位置不是可核实的本机目录，请联系苏语支持。");
        }
        var full = Path.GetFullPath(value);
        var root = Path.GetPathRoot(full);
        // Only fixed drives are accepted; removable and network drives throw.
        if (new DriveInfo(root).DriveType != DriveType.Fixed)
        {
            throw new Stop("无法核对资料所在磁盘，请确认数据盘已连接。");
        }
        var current = root;
        // Walking one component at a time catches a reparse point anywhere on the path, not only
        // at its end.
        foreach (var part in full.Substring(root.Length).Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.EndsWith(".", StringComparison.Ordinal) || part.EndsWith(" ", StringComparison.Ordinal))
            {
                throw new Stop("资料路径含无法核对的目录名称，请联系苏语支持。");
            }
            current = Path.Combine(current, part);
            var attributes = GetAttributes(current);
            // The first missing component ends the walk with false, since nothing below it can
            // exist.
            if (attributes == null)
            {
                return false;
            }
            if ((attributes.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != FileAttributes.Directory)
            {
                throw new Stop("资料路径含目录链接或类型异常，请联系苏语支持核对。");
            }
        }
        return true;
    }

    /// <summary>
    /// Only not-found errors become null; access denied and other errors propagate to Main.
    /// </summary>
    private static FileAttributes? GetAttributes(string path)
    {
        try
        {
            return File.GetAttributes(path);
        }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
    }

    /// <summary>
    /// True for an existing entry that is neither a directory nor a reparse point, false when
    /// missing, a Stop otherwise.
    /// </summary>
    private static bool IsRegularFile(string path)
    {
        var attributes = GetAttributes(path);
        if (attributes == null)
        {
            return false;
        }
        if ((attributes.Value & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
        {
            throw new Stop("发现文件链接或类型异常，请联系苏语支持核对。");
        }
        return true;
    }

    /// <summary>
    /// Sizes are checked before allocating, so an oversized file throws without being read.
    /// </summary>
    private static byte[] ReadSmallFile(string path, int maxBytes)
    {
        using (var stream = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var reader = new BinaryReader(stream))
        {
            if (stream.Length > maxBytes)
            {
                throw new Stop("资料配置大小异常，请联系苏语支持核对。");
            }
            var bytes = reader.ReadBytes((int)stream.Length);
            if (bytes.Length != stream.Length)
            {
                throw new Stop("资料配置读取不完整，请重新运行工具。");
            }
            return bytes;
        }
    }

    private static string Diagnose(string profile, byte[] bytes)
    {
        if (bytes.Length == 0)
        {
            return "检测到本机授权文件为空。";
        }
        // The first three bytes must be ASCII v10.
        if (bytes.Length < 3 || Encoding.ASCII.GetString(bytes, 0, 3) != "v10")
        {
            // A leading 0x01, or a v followed by two digits, marks an encrypted format this code
            // does not handle, so it stops; any other start counts as corruption.
            if (bytes[0] == 0x01 || (bytes.Length >= 3 && bytes[0] == 0x76 &&
                bytes[1] >= 0x30 && bytes[1] <= 0x39 && bytes[2] >= 0x30 && bytes[2] <= 0x39))
            {
                throw new Stop("此授权加密格式需要苏语支持核对，原授权文件已保留。");
            }
            return "检测到本机授权文件的格式已损坏。";
        }
        // Layout is a 3-byte prefix, 12-byte nonce, ciphertext and 16-byte tag, so 31 bytes or
        // fewer leave no ciphertext.
        if (bytes.Length <= 3 + 12 + 16)
        {
            return "检测到本机授权文件不完整。";
        }
        var localState = Path.Combine(profile, "Local State");
        if (!IsRegularFile(localState))
        {
            return "本机资料缺少用于读取旧授权的密钥。";
        }
        JsonObject root;
        if (!JsonObject.TryParse(Utf8.GetString(
            ReadSmallFile(localState, 8388608)).TrimStart('\uFEFF'), out root))
        {
            throw new Stop("本机加密配置无法核对，请联系苏语支持。原授权文件已保留。");
        }
        // Missing os_crypt or encrypted_key falls back to an empty string, which is reported as a
        // missing key.
        var encryptedKey = root.GetNamedObject("os_crypt", new JsonObject())
            .GetNamedString("encrypted_key", "");
        if (encryptedKey.Length == 0)
        {
            return "本机资料缺少用于读取旧授权的密钥。";
        }
        // Invalid base64 throws FormatException, which reaches Main's generic message.
        byte[] keyBlob = Convert.FromBase64String(encryptedKey);
        if (keyBlob.Length <= 5 || Encoding.ASCII.GetString(keyBlob, 0, 5) != "DPAPI")
        {
            throw new Stop("本机加密配置格式需要苏语支持核对，原授权文件已保留。");
        }
        byte[] profileKey;
        try
        {
            // CurrentUser scope means only the account that protected the key can unprotect it;
            // the three listed results become a reset reason, others rethrow.
            profileKey = ProtectedData.Unprotect(
                keyBlob.Skip(5).ToArray(), null, DataProtectionScope.CurrentUser);
        }
        catch (CryptographicException exception)
        {
            if (exception.HResult != unchecked((int)0x80090005) &&
                exception.HResult != unchecked((int)0x8009000B) &&
                exception.HResult != unchecked((int)0x8007000D))
            {
                throw;
            }
            return "当前 Windows 账号无法解开旧授权所用的密钥。";
        }
        try
        {
            // The unwrapped key must be exactly 32 bytes.
            if (profileKey.Length != 32)
            {
                throw new Stop("本机加密配置格式异常，原授权文件已保留。");
            }
            var algorithm = SymmetricKeyAlgorithmProvider.OpenAlgorithm(
                SymmetricAlgorithmNames.AesGcm);
            var key = algorithm.CreateSymmetricKey(
                CryptographicBuffer.CreateFromByteArray(profileKey));
            // For a 100-byte file the nonce is bytes 3 to 14, ciphertext bytes 15 to 83 (84 − 15 =
            // 69 bytes), and the tag bytes 84 to 99.
            int cipherEnd = bytes.Length - 16;
            byte[] plain;
            try
            {
                CryptographicBuffer.CopyToByteArray(
                    CryptographicEngine.DecryptAndAuthenticate(
                        key,
                        CryptographicBuffer.CreateFromByteArray(bytes.Skip(3 + 12).Take(cipherEnd - 3 - 12).ToArray()),
                        CryptographicBuffer.CreateFromByteArray(bytes.Skip(3).Take(12).ToArray()),
                        CryptographicBuffer.CreateFromByteArray(bytes.Skip(cipherEnd).ToArray()),
                        null),
                    out plain);
            }
            catch (Exception exception)
            {
                // Only these three results count as a failed decryption; any other error
                // propagates.
                if (exception.HResult != unchecked((int)0x80070017) &&
                    exception.HResult != unchecked((int)0xC000A002) &&
                    exception.HResult != unchecked((int)0x80090006))
                {
                    throw;
                }
                return "当前资料密钥无法解密本机授权文件。";
            }
            try
            {
                JsonValue ignored;
                // The plaintext only has to be valid UTF-8 JSON of any shape; its content is not
                // inspected.
                return JsonValue.TryParse(Utf8.GetString(plain), out ignored)
                    ? null : "授权内容无法解析。";
            }
            catch (DecoderFallbackException)
            {
                return "授权内容无法解析。";
            }
            finally
            {
                // Plaintext and key are wiped on every exit path, including returns and
                // exceptions.
                Array.Clear(plain, 0, plain.Length);
            }
        }
        finally
        {
            Array.Clear(profileKey, 0, profileKey.Length);
        }
    }

    /// <summary>
    /// The handle opened here is used both to read and to rename the file, so the access requested
    /// must allow both.
    /// </summary>
    private static SafeFileHandle OpenState(string path)
    {
        var handle = CreateFile(path, 0x80000000u | 0x00010000u, FileShare.Read,
            IntPtr.Zero, FileMode.Open, 0x00200000, IntPtr.Zero);
        if (!handle.IsInvalid)
        {
            return handle;
        }
        var error = Marshal.GetLastWin32Error();
        handle.Dispose();
        // Errors 32 and 33 are reported as the file being in use; any other error reaches Main's
        // generic message.
        if (error == 32 || error == 33)
        {
            throw new Stop("授权文件正在被使用。请退出苏语和其他修复窗口后重试。");
        }
        throw new Win32Exception(error);
    }

    /// <summary>
    /// Renames through the open handle using a buffer holding an 8-byte replace flag set to zero, a
    /// null root-directory pointer at offset 8, the name length in bytes at 16, the UTF-16 name
    /// from 20 and a 2-byte terminator. A 40-character destination gives 80 name bytes and a size
    /// of 20 + 80 + 2 = 102.
    /// </summary>
    private static void RenameFile(SafeFileHandle handle, string destination)
    {
        var target = Encoding.Unicode.GetBytes(destination);
        int size = 20 + target.Length + 2;
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.WriteInt64(buffer, 0, 0);
            Marshal.WriteIntPtr(buffer, 8, IntPtr.Zero);
            Marshal.WriteInt32(buffer, 16, target.Length);
            Marshal.Copy(target, 0, IntPtr.Add(buffer, 20), target.Length);
            Marshal.WriteInt16(buffer, size - 2, 0);
            if (!SetFileInformationByHandle(handle, 3, buffer, size))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }
}
