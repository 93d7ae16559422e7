/*
 * Finds the single install of the companion program at the pinned Build. It takes the image paths
 * of running processes with that name or, when none run, the uninstall-registry InstallLocation
 * values and a Program Files (x86) folder, then checks that one candidate against the
 * launcher_config.json in its parent folder. Main hashes the resulting path and reports it on
 * stdout as JSON or in a UTF-16 text file. On failure it writes the last phase and the code
 * carried in the exception's Data. A separate mode runs a Win32 AccessCheck to tell whether a
 * non-administrator is refused the directory rights an update stage needs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

// Locates the installed companion program of exactly one pinned build.
internal static class CompanionLocation
{
    // Must equal launcher_config.json's cur_path.
    internal const string Build = "13.4.2.575318218";

    private const string Program = "直播伴侣.exe";
    private const uint ProcessQueryLimitedInformation = 0x1000;
    private struct GenericMapping
    {
        public uint Read, Write, Execute, All;
    }
    private const int SecurityImpersonation = 2;
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\" +
        @"Uninstall\51d76d93-5c99-52d8-8eaf-e2973435dc9b";
    /// <summary>
    /// The last step entered, reported as the error stage. It moves through lookup-running,
    /// lookup-installed, check-program, read-launcher and back to check-program, and is never
    /// reset.
    /// </summary>
    private static string phase = "lookup-running";

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeProcessHandle OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool QueryFullProcessImageName(
        SafeProcessHandle process, uint flags, StringBuilder name, ref int size);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool DuplicateToken(
        IntPtr token, int impersonationLevel, out SafeAccessTokenHandle copy);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AccessCheck(
        byte[] descriptor,
        SafeAccessTokenHandle token,
        uint requested,
        ref GenericMapping mapping,
        // Always caller-allocated; the native layer requires PRIVILEGE_SET non-null.
        [Out] byte[] privileges,
        ref uint size,
        out uint granted,
        out bool allowed);

    /// <summary>
    /// Opens the process with the limited query right only and returns its full image path. When
    /// the open fails with error 87, which is what a pid that has already exited gives, it returns
    /// null; any other failure throws Win32Exception.
    /// </summary>
    internal static string ReadImagePath(int pid)
    {
        using (var h = OpenProcess(ProcessQueryLimitedInformation, false, pid))
        {
            if (h.IsInvalid)
            {
                var err = Marshal.GetLastWin32Error();
                if (err == 87) return null;   // raced exit
                throw new Win32Exception(err);
            }
            // size is passed in and out: it enters as the capacity in characters, 32768 to cover
            // long paths, and the call rewrites it with the length written.
            int cap = 32768, size = cap;
            var sb = new StringBuilder(cap);
            // PROCESS_NAME_WIN32, not the native path form.
            if (!QueryFullProcessImageName(h, 0, sb, ref size))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            return sb.ToString();
        }
    }

    // Resolve one requested right against a security descriptor's DACL
    // under the given token.
    private static bool Allows(
        FileSystemSecurity security, SafeAccessTokenHandle token, FileSystemRights right)
    {
        // AccessCheck needs the file-specific generic mapping so that generic bits in the
        // descriptor's entries resolve to concrete file rights before they are compared with the
        // requested right.
        var mapping = new GenericMapping {
            Read = 0x120089,      // FILE_GENERIC_READ
            Write = 0x120116,     // FILE_GENERIC_WRITE
            Execute = 0x1200A0,   // FILE_GENERIC_EXECUTE
            All = (uint)FileSystemRights.FullControl
        };
        var buffer = new byte[1024];
        uint bufferSize = (uint)buffer.Length, granted;
        bool allowed;
        if (!AccessCheck(
            security.GetSecurityDescriptorBinaryForm(), token, (uint)right,
            ref mapping, buffer, ref bufferSize, out granted, out allowed))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        // The call's own success only means the check ran; allowed is the verdict for the
        // requested right.
        return allowed;
    }

    /// <summary>
    /// A path that is not drive-rooted, a stage other than create-temp or replace-asset, and a
    /// read-only asset all return false, meaning not confirmed denied.
    /// </summary>
    internal static bool DirectoryDeniesOperation(
        string asset, string stage, WindowsIdentity identity)
    {
        if (!Local(asset) || (stage != "create-temp" && stage != "replace-asset"))
            return false;
        if ((File.GetAttributes(asset) & FileAttributes.ReadOnly) != 0) return false;
        SafeAccessTokenHandle impersonation;
        // AccessCheck accepts only an impersonation token, so the identity's primary token is
        // duplicated at impersonation level and released by the using block.
        if (!DuplicateToken(identity.Token, SecurityImpersonation, out impersonation))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (impersonation)
        {
            var directory = Directory.GetAccessControl(Path.GetDirectoryName(asset));
            if (stage == "create-temp")
                return !Allows(directory, impersonation, FileSystemRights.WriteData);
            // A file can be deleted when either the parent grants delete-child or the file itself
            // grants Delete, so replacement counts as denied only when both checks refuse.
            return !Allows(
                directory, impersonation, FileSystemRights.DeleteSubdirectoriesAndFiles) &&
                !Allows(File.GetAccessControl(asset), impersonation, FileSystemRights.Delete);
        }
    }

    internal static bool ConfirmDirectoryWriteDenied(string asset, string stage)
    {
        using (var identity = WindowsIdentity.GetCurrent())
        {
            // Administrators short-circuit to false before any token or ACL work, so they always
            // get unconfirmed.
            return !new WindowsPrincipal(identity)
                .IsInRole(WindowsBuiltInRole.Administrator) &&
                DirectoryDeniesOperation(asset, stage, identity);
        }
    }

    private static bool Local(string path)
    {
        // Accepts only drive-letter paths such as C:\x. UNC paths, relative paths, a bare C: and
        // paths with invalid characters fail.
        return !string.IsNullOrEmpty(path) && path.Length > 2 && char.IsLetter(path[0]) &&
               path[1] == ':' && path[2] == '\\' &&
               path.IndexOfAny(Path.GetInvalidPathChars()) < 0;
    }

    private static bool IsFile(string file)
    {
        // A missing file or folder gives false; access and other IO errors propagate.
        try { return (File.GetAttributes(file) & FileAttributes.Directory) == 0; }
        catch (FileNotFoundException) { return false; }
        catch (DirectoryNotFoundException) { return false; }
    }

    // A registry root holding one of the two known files is the normal
    // installation shape; Select validates the final file, not this heuristic.
    internal static void AddInstalled(HashSet<string> installed, string root)
    {
        if (!Local(root)) return;
        // The root is normalised and its trailing backslash trimmed, so C:\a\ and C:\A found in
        // different hives collapse to one entry in the case-insensitive set.
        if (IsFile(Path.Combine(root, @"直播伴侣 Launcher.exe"))
            || IsFile(Path.Combine(root, "launcher_config.json")))
            installed.Add(Path.GetFullPath(root).TrimEnd('\\'));
    }

    /// <summary>
    /// Builds the coded failure that Main reads from Data. The version is kept only when it is four
    /// dot-separated runs of 1 to 10 digits, so 13.4.2.575318218 is kept while 13.4 is dropped.
    /// </summary>
    private static InvalidDataException Issue(string code, string version = null)
    {
        var e = new InvalidDataException();
        e.Data["code"] = code;
        if (version != null && Regex.IsMatch(version, @"\A\d{1,10}(\.\d{1,10}){3}\z"))
            e.Data["version"] = version;
        return e;
    }

    // Runtime IO/registry/process failures propagate as their own faults.
    private static string Discover()
    {
        // Paths are compared case-insensitively, so several processes started from one executable
        // count as a single candidate.
        var running = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in Process.GetProcessesByName(
            Path.GetFileNameWithoutExtension(Program)))
            using (p)
            {
                var path = ReadImagePath(p.Id);
                if (path != null) running.Add(path);
            }
        var installed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Registry and folder lookup run only when no matching process exists, which is how a
        // running copy takes precedence.
        if (running.Count == 0)
        {
            // HKCU 64→32 first, then HKLM, presence-verified.
            phase = "lookup-installed";
            foreach (var hive in new[] { RegistryHive.CurrentUser,
                                         RegistryHive.LocalMachine })
            foreach (var view in new[] { RegistryView.Registry64,
                                         RegistryView.Registry32 })
            using (var baseKey = RegistryKey.OpenBaseKey(hive, view))
            using (var key = baseKey.OpenSubKey(UninstallKey))
            {
                var root = key == null
                    ? null : key.GetValue("InstallLocation") as string;
                AddInstalled(installed, root);
            }
            var programFiles = Environment.GetFolderPath(
                Environment.SpecialFolder.ProgramFilesX86);
            if (Local(programFiles))
                AddInstalled(installed, Path.Combine(
                    programFiles, "webcast_mate"));
        }
        return Select(running, installed);
    }

    /// <summary>Resolve the authority (running ∨ installed, running wins)
    /// and validate one install, naming (in Data) the fact that fails.</summary>
    internal static string Select(
        HashSet<string> running, HashSet<string> installed)
    {
        // Exactly one candidate must remain: none gives NO_INSTALL, and two distinct paths give
        // MULTIPLE_INSTALLS.
        var candidates = running.Count > 0 ? running : installed;
        if (candidates.Count == 0) throw Issue("NO_INSTALL");
        if (candidates.Count > 1) throw Issue("MULTIPLE_INSTALLS");
        foreach (var executable in candidates)
        {
            phase = "check-program";
            if (!Local(executable)) throw Issue("INVALID_LOCATION");
                // A discovered process image is the exact file under inspection;
                // an installation record is a root combined with the build.
                var real = running.Count == 0
                    ? Path.Combine(executable, Build, Program) : executable;
                // For a root C:\R the file is C:\R\13.4.2.575318218 followed by Program. Its
                // directory must therefore be named Build and its parent must hold
                // launcher_config.json, and a running image is judged by the same shape.
                var folder = new FileInfo(real).Directory;
                if (folder == null || folder.Parent == null ||
                    !string.Equals(Path.GetFileName(real), Program,
                                   StringComparison.OrdinalIgnoreCase))
                    throw Issue("INVALID_LOCATION");
                // The folder name is checked before the config is read, so a running copy from
                // another build folder fails as VERSION_MISMATCH and names that folder.
                if (folder.Name != Build)
                    throw Issue("VERSION_MISMATCH", folder.Name);
                phase = "read-launcher";
                var config = Path.Combine(folder.Parent.FullName,
                                          "launcher_config.json");
                // A missing or unreadable config throws its own IO exception, which Main maps to a
                // WIN32_ code.
                var json = File.ReadAllText(config);
                Dictionary<string, object> document;
                try
                {
                    document = new JavaScriptSerializer()
                        .Deserialize<Dictionary<string, object>>(json);
                }
                catch (ArgumentException) { throw Issue("INVALID_JSON"); }
                catch (InvalidOperationException) { throw Issue("INVALID_JSON"); }
                // The top level must be an object with a string cur_path, else INVALID_JSON.
                // need_update may be absent, but when present only boolean false passes, so true,
                // null or the string false give UPDATE_PENDING before the version is compared.
                if (document == null ||
                    !document.TryGetValue("cur_path", out object path) ||
                    !(path is string))
                    throw Issue("INVALID_JSON");
                // The launcher must not have an update pending.
                if (document.TryGetValue("need_update", out object pending) &&
                    !Equals(pending, false))
                    throw Issue("UPDATE_PENDING");
                // The comparison is exact and case-sensitive against Build.
                if (!Equals(path, Build))
                    throw Issue("VERSION_MISMATCH", path as string);
                phase = "check-program";
                // The program file is tested last, and a folder with that name also counts as
                // MAIN_MISSING.
                if (!IsFile(real)) throw Issue("MAIN_MISSING");
                return Path.GetFullPath(real);
        }
        throw new InvalidDataException();    // unreachable after the guards above
    }

    /// <summary>
    /// Exit codes are 0 for success, 1 for failure and 2 for an unrecognised argument list.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            // Takes the stage then the asset path and returns before discovery; its failures exit
            // 1 with no stderr report.
            if (args.Length == 3 && args[0] == "--check-directory-rights")
            {
                Console.Write(ConfirmDirectoryWriteDenied(args[2], args[1])
                    ? "denied" : "unconfirmed");
                return 0;
            }
            // Discovery runs before the usage check, so unrecognised arguments exit 1 if discovery
            // fails and 2 otherwise.
            var location = Discover();
            string digest;
            // The identity is SHA-256 over the UTF-8 bytes of the upper-cased path, written as 64
            // lowercase hex digits, so paths differing only in case share one identity.
            using (var sha = SHA256.Create())
                digest = BitConverter.ToString(sha.ComputeHash(
                    Encoding.UTF8.GetBytes(location.ToUpperInvariant())))
                    .Replace("-", "").ToLowerInvariant();
            // Writes the path and the digest as two CRLF-separated lines beside this executable.
            if (args.Length == 1 && args[0] == "--wizard")
            {
                // UTF-16 LE without BOM, not the default encoding.
                File.WriteAllText(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                 "companion-location.txt"),
                    location + "\r\n" + digest, new UnicodeEncoding(false, false));
            }
            else if (args.Length == 0)
            {
                // Exact property names; UTF-8 without BOM keeps stdout byte-stable.
                Console.OutputEncoding = new UTF8Encoding(false);
                Console.Write(new JavaScriptSerializer().Serialize(
                    new { executable = location, identity = digest }));
            }
            else return 2;                       // usage
            return 0;
        }
        catch (Exception error)
        {
            // Other modes exit 1 without giving a reason.
            if (args.Length == 0)                // wire callers only
            {
                var win32 = error as Win32Exception;
                // A code stored by Issue comes first, then a Win32Exception's native code.
                var code = error.Data["code"] as string ?? (win32 == null
                    ? null : "WIN32_" + win32.NativeErrorCode);
                // Any other exception whose HResult carries the 0x8007 prefix reuses its low word,
                // so a FileNotFoundException at 0x80070002 becomes WIN32_2; everything else is
                // LOOKUP_FAILED.
                if (code == null &&
                    ((error.HResult >> 16) & 0xFFFF) == 0x8007)
                    code = "WIN32_" + (error.HResult & 0xFFFF);
                Console.Error.Write(new JavaScriptSerializer().Serialize(
                    new {
                        stage = phase,
                        code = code ?? "LOOKUP_FAILED",
                        // Issue stores only a four-part version, never an
                        // arbitrary string.
                        version = error.Data["version"]
                    }));
            }
            return 1;                            // failure
        }
    }
}
