/*
 * Runs as a command-line helper whose job is chosen in Main. It can report CPU, memory, handle and
 * thread figures as JSON for a list of process IDs. It can add or remove one device's per-user
 * camera registration in the 64-bit HKCU classes hive. It can also pump fixed-size 1080x1920
 * frames from standard input into named shared memory. Registration checks every existing route
 * with CanUseRegistration and OwnsMissingRegistration, snapshots retired device entries, writes
 * the new keys, and deletes the retired ones with rollback on failure. Sending pairs a reader loop
 * that converts and swaps frames with a timed worker thread that republishes the newest frame
 * under a cross-process mutex, and the deviceIndex chosen in Main names every shared object.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using Microsoft.Win32;

// Paced IPC bridge: Windows clients receive regular frames of the
// Bratalix Voice vertical aspect.
internal static class CameraBridge
{
    /// <summary>
    /// Only these indexes can be registered or streamed; Main rejects any other, and only they
    /// trigger retired-entry migration in ApplyRegistration.
    /// </summary>
    internal static readonly int[] FormalDevices = { 0, 1, 7 };
    /// <summary>
    /// Indexes whose entries are only read, verified and deleted during migration, never created by
    /// this code.
    /// </summary>
    internal static readonly int[] RetiredDevices = { 2, 3, 4, 5, 6 };
    private const int Width = 1080;
    private const int Height = 1920;
    /// <summary>
    /// 1080 × 1920 × 4 = 8,294,400 bytes per frame at four bytes per pixel; the shared data block
    /// adds a 32-byte header.
    /// </summary>
    private const int Bytes = Width * Height * 4;
    /// <summary>
    /// Friendly names indexed by device index; the array length, 8, bounds the index Main accepts
    /// and the loops in ApplyRegistration.
    /// </summary>
    internal static readonly string[] CameraNames = {
        "功能画面-lorvitec", "备用画面-lorvitec",
        "头像锐评-lorvitec", "动态歌词-lorvitec",
        "透明歌词-lorvitec", "头像锐评分区A-lorvitec",
        "头像锐评分区B-lorvitec", "工具库-lorvitec"
    };
    // Original camera and property identities for index zero. Device indexes
    // two through six remain available as retired upgrade migration sources.
    private const string BaseCameraId = "{7D063F30-A8A2-4BF2-A963-83BE16950E10}";
    internal const string PropertiesId = "{7D063F30-A8A2-4BF2-A963-83BE16950E11}";
    /// <summary>
    /// Registry category whose Instance subkeys list each camera with FriendlyName, CLSID and
    /// DevicePath values; whether a subkey exists here is how the code decides a device is still
    /// registered.
    /// </summary>
    internal const string CategoryRoot = @"CLSID\{860BB310-5D01-11D0-BD3B-00A0C911CE86}\Instance\";
    /// <summary>
    /// Folder under Program Files where MachineFilterMatches expects a machine-wide copy of the
    /// DLL.
    /// </summary>
    internal const string MachineComponentDirectory = "BratalixVirtualCamera";
    /// <summary>
    /// Set only by Main from the optional third argument and read by SharedName, Registration and
    /// the send path; stays 0 when no index is given.
    /// </summary>
    private static int deviceIndex = 0;
    /// <summary>
    /// Overwritten by Main's TryParse; only 30 or 60 ever reach Send.
    /// </summary>
    private static int targetFps = 30;
    /// <summary>
    /// Cleared by the reader when input ends so the pacing thread leaves its loop; volatile so the
    /// worker sees the change.
    /// </summary>
    private static volatile bool running = true;

    /// <summary>
    /// Requests 1 ms system timer resolution so the Thread.Sleep fallback in the pacing loop is not
    /// coarse; Send pairs begin and end.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint timeBeginPeriod(uint period);
    [DllImport("winmm.dll")] private static extern uint timeEndPeriod(uint period);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr CreateWaitableTimerEx(IntPtr attributes, string name, uint flags, uint access);
    [DllImport("kernel32.dll")]
    private static extern bool SetWaitableTimer(IntPtr timer, ref long due, int period, IntPtr callback, IntPtr argument, bool resume);
    [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint timeout);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

    internal static string DeviceId(int index)
    {
        byte[] bytes = new Guid(BaseCameraId).ToByteArray();
        // Index 0 keeps the base GUID; others add index + 1 to the last byte, which is 0x10 in the
        // base, so index 1 gives ...0E12 and index 7 gives ...0E18, stepping over ...0E11, the
        // PropertiesId.
        if (index != 0) bytes[15] = (byte)(bytes[15] + index + 1);
        return new Guid(bytes).ToString("B").ToUpperInvariant();
    }

    /// <summary>
    /// DevicePath value written into and expected from each category entry; compared ordinally
    /// elsewhere, so case matters.
    /// </summary>
    internal static string DevicePath(int index)
    {
        return "bratalix:camera-test:" + index.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Index 0 gets no suffix, so its producer mutex is BratalixVoiceCamera_Producer while index
    /// 7's is BratalixVoiceCamera_Producer7.
    /// </summary>
    private static string SharedName(string part)
    {
        return "BratalixVoiceCamera_" + part + (deviceIndex == 0
            ? "" : deviceIndex.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns 0 on success and 1 on any exception, whose type and message go to standard error;
    /// results go to standard output as one JSON line.
    /// </summary>
    private static int Main(string[] args)
    {
        try
        {
            // Handled before any index parsing, so a PID list never goes through the device-index
            // checks.
            if (args.Length == 2 && args[0] == "resources")
            {
                Resources(args[1]);
                return 0;
            }
            // With two arguments deviceIndex stays 0; with three, a non-number or out-of-range
            // index is rejected here.
            if (args.Length == 3 && (!int.TryParse(args[2], out deviceIndex) ||
                    deviceIndex < 0 || deviceIndex >= CameraNames.Length))
                throw new ArgumentException("Unknown camera device index.");
            // Indexes that passed the range check but are retired, 2 through 6, are still refused.
            if (Array.IndexOf(FormalDevices, deviceIndex) < 0)
                throw new ArgumentException("Unknown formal camera device index.");
            if ((args.Length == 2 || args.Length == 3) &&
                (args[0] == "register" || args[0] == "unregister"))
            {
                // The DLL path is made absolute so CanUseRegistration's direct comparisons with
                // registry paths line up; the result reports whether the machine-wide copy
                // matched.
                bool machine = Registration(args[0] == "register",
                    Path.GetFullPath(args[1]));
                Console.WriteLine("{\"ok\":true,\"operation\":\"" + args[0] +
                    "\",\"machineRegistration\":" +
                    (machine ? "true" : "false") + "}");
            }
            else if ((args.Length == 2 || args.Length == 3) &&
                     args[0] == "send" &&
                     int.TryParse(args[1], out targetFps) &&
                     (targetFps == 30 || targetFps == 60))
            {
                // Runs until standard input closes, then returns so Main exits with 0.
                Send();
            }
            else
            {
                throw new ArgumentException(
                    "Use register <dll> [index], unregister <dll> [index], or send <30|60> [index].");
            }
            return 0;
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.GetType().Name + ": " + error.Message);
            return 1;
        }
    }

    /// <summary>
    /// Any entry that is not a positive integer fails the whole command, while a PID with no live
    /// process yields {"pid":N,"unavailable":true} instead of figures; "resources 1234,5678" prints
    /// {"processes":[{...},{...}],"probeCpuSeconds":...,"probeElapsedMs":...}.
    /// </summary>
    private static void Resources(string requested)
    {
        var rows = new System.Text.StringBuilder();
        foreach (string value in requested.Split(','))
        {
            int pid;
            if (!int.TryParse(value, out pid) || pid <= 0)
                throw new ArgumentException("Invalid resource PID.");
            // Comma only between objects so the array stays valid JSON.
            if (rows.Length != 0) rows.Append(',');
            rows.Append("{\"pid\":").Append(pid);
            int start = rows.Length;
            try
            {
                using (Process process = Process.GetProcessById(pid))
                {
                    // Private memory is reported in MiB with three decimals: 52,428,800 bytes /
                    // 1,048,576 gives "50.000".
                    rows.Append(",\"handles\":").Append(process.HandleCount)
                        .Append(",\"threads\":").Append(process.Threads.Count)
                        .Append(",\"privateMiB\":")
                        .Append((process.PrivateMemorySize64 / 1048576.0).ToString(
                            "F3", CultureInfo.InvariantCulture))
                        .Append(",\"cpuSeconds\":")
                        .Append(process.TotalProcessorTime.TotalSeconds.ToString(
                            "F6", CultureInfo.InvariantCulture));
                }
            }
            // Figures read before the process exited are dropped with the marker.
            catch (ArgumentException) { rows.Length = start; rows.Append(",\"unavailable\":true"); }
            catch (InvalidOperationException) {
                rows.Length = start; rows.Append(",\"unavailable\":true"); }
            rows.Append('}');
        }
        // Also reports this helper's own CPU time and lifetime, measured from its start time to
        // the current local time.
        using (Process probe = Process.GetCurrentProcess())
        {
            Console.WriteLine("{\"processes\":[" + rows + "],\"probeCpuSeconds\":" +
                probe.TotalProcessorTime.TotalSeconds.ToString(
                    "F6", CultureInfo.InvariantCulture) +
                ",\"probeElapsedMs\":" +
                (DateTime.Now - probe.StartTime).TotalMilliseconds.ToString(
                    "F3", CultureInfo.InvariantCulture) + "}");
        }
    }

    /// <summary>
    /// The machine-wide check runs only for installs, and its result is passed to ApplyRegistration
    /// as repairMissing, so retired-entry migration and adoption of deleted per-user DLLs happen
    /// only when the Program Files copy is verified.
    /// </summary>
    private static bool Registration(bool install, string dll)
    {
        Mutex producer;
        // An existing producer mutex means a send for this index is streaming, so removal is
        // refused; the handle is only a probe and is closed at once.
        if (!install && Mutex.TryOpenExisting(SharedName("Producer"), out producer))
        {
            producer.Dispose();
            throw new InvalidOperationException(
                "Close this camera's test window before removing the device.");
        }
        bool machine = install && MachineFilterMatches(dll, deviceIndex);
        // The 64-bit view is opened explicitly so the keys land in the 64-bit hive whatever
        // bitness this process runs as.
        using (RegistryKey root = RegistryKey.OpenBaseKey(
            RegistryHive.CurrentUser, RegistryView.Registry64))
        using (RegistryKey classes = root.CreateSubKey(@"Software\Classes"))
            ApplyRegistration(classes, install, dll, deviceIndex, machine);
        return machine;
    }

    /// <summary>
    /// True only when HKLM already holds a complete, consistent entry for this index pointing into
    /// Program Files\BratalixVirtualCamera under dll's file name, and that file matches dll by
    /// path, folder or content.
    /// </summary>
    private static bool MachineFilterMatches(string dll, int index)
    {
        // Existing camera consumers may still be running after an upgrade.
        // Replacing the HKLM pointer at product scope orphans those sessions.
        // Keep them on the proven CU-only route.
        if (Array.IndexOf(FormalDevices, index) < 0) return false;
        using (RegistryKey root = RegistryKey.OpenBaseKey(
            RegistryHive.LocalMachine, RegistryView.Registry64))
        using (RegistryKey classes = root.OpenSubKey(@"Software\Classes"))
        {
            // No Software\Classes under HKLM means there is no machine entry to match.
            if (classes == null) return false;
            // Any retired device still registered machine-wide disqualifies the match.
            foreach (int retired in RetiredDevices)
                using (RegistryKey retiredItem = classes.OpenSubKey(
                    CategoryRoot + DeviceId(retired)))
                    if (retiredItem != null) return false;
            using (RegistryKey clsid = classes.OpenSubKey(
                    @"CLSID\" + DeviceId(index) + @"\InprocServer32"))
            using (RegistryKey properties = classes.OpenSubKey(
                    @"CLSID\" + PropertiesId + @"\InprocServer32"))
            using (RegistryKey item = classes.OpenSubKey(
                    CategoryRoot + DeviceId(index)))
            {
                // Device server, shared property server and category entry must all be present.
                if (clsid == null || properties == null || item == null)
                    return false;
                string expectedDirectory = Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ProgramFiles), MachineComponentDirectory);
                string expected = Path.Combine(expectedDirectory,
                    Path.GetFileName(dll));
                // Both server defaults must equal the expected path case-insensitively, while
                // DevicePath and FriendlyName must match exactly.
                return string.Equals(clsid.GetValue("") as string, expected,
                        StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(properties.GetValue("") as string, expected,
                        StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.GetValue("CLSID") as string,
                        DeviceId(index), StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(item.GetValue("DevicePath") as string,
                        DevicePath(index), StringComparison.Ordinal) &&
                    string.Equals(item.GetValue("FriendlyName") as string,
                        CameraNames[index], StringComparison.Ordinal) &&
                    CanUseRegistration(expected, dll, true);
            }
        }
    }

    /// <summary>
    /// Decides whether an existing server path may be overwritten with dll, accepting in order:
    /// nothing registered; the same path; a BratalixVoiceCamera64-*.dll in dll's folder; or, with
    /// relocate set, a same-named file elsewhere whose length and SHA-256 equal dll's. Any I/O,
    /// permission or path error returns false.
    /// </summary>
    private static bool CanUseRegistration(string registered, string dll, bool relocate)
    {
        if (registered == null) return true;
        try
        {
            // GetFullPath normalises relative or differently spelled registered values before
            // comparing.
            if (string.Equals(Path.GetFullPath(registered), dll, StringComparison.OrdinalIgnoreCase))
                return true;
            bool sameProduct = Path.GetFileName(registered).StartsWith(
                    "BratalixVoiceCamera64-", StringComparison.OrdinalIgnoreCase) &&
                Path.GetExtension(registered).Equals(".dll", StringComparison.OrdinalIgnoreCase);
            if (!sameProduct) return false;
            if (string.Equals(Path.GetDirectoryName(Path.GetFullPath(registered)),
                Path.GetDirectoryName(dll), StringComparison.OrdinalIgnoreCase))
                return true;
            // Length is compared first so differing files are rejected without hashing.
            if (!relocate || !string.Equals(Path.GetFileName(registered),
                Path.GetFileName(dll), StringComparison.OrdinalIgnoreCase) ||
                !File.Exists(registered) || !File.Exists(dll) ||
                new FileInfo(registered).Length != new FileInfo(dll).Length)
                return false;
            // ComputeHash starts afresh on each call, so one SHA256 instance serves both files.
            using (SHA256 hash = SHA256.Create())
            using (FileStream left = File.OpenRead(registered))
            using (FileStream right = File.OpenRead(dll))
                return Convert.ToBase64String(hash.ComputeHash(left)) ==
                    Convert.ToBase64String(hash.ComputeHash(right));
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
    }

    // Deleted per-user temporaries are owned only when they match a product
    // DLL shape on a fixed drive and VideoInput still holds this product's
    // device identity.
    internal static bool OwnsMissingRegistration(RegistryKey classes,
        string registered, int? index, string machineDirectory = null)
    {
        // Requires a drive-letter path such as C:\x; UNC and relative paths are never owned.
        if (string.IsNullOrEmpty(registered) || registered.Length < 4 ||
            registered[1] != ':' || registered[2] != '\\') return false;
        // DriveInfo is given the root, e.g. "D:\" from D:\app\file.
        if (new DriveInfo(registered.Substring(0, 3)).DriveType != DriveType.Fixed)
            return false;
        string name = Path.GetFileName(registered);
        if (!name.StartsWith("BratalixVoiceCamera64-", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(Path.GetExtension(name), ".dll",
                StringComparison.OrdinalIgnoreCase)) return false;
        // Directory must end in \resources\native\virtual-camera or equal machineDirectory; a null
        // machineDirectory never matches, leaving only the suffix rule.
        string directory = Path.GetDirectoryName(registered);
        if (directory == null || (
            !directory.EndsWith(@"\resources\native\virtual-camera",
                StringComparison.OrdinalIgnoreCase) &&
            !string.Equals(directory, machineDirectory, StringComparison.OrdinalIgnoreCase)))
            return false;
        try
        {
            // If the file still exists it is a live foreign registration, not a deleted one, so
            // ownership is refused; only not-found errors fall through.
            File.GetAttributes(registered);
            return false;
        }
        catch (FileNotFoundException) { }
        catch (DirectoryNotFoundException) { }
        // With an index only that device's category entry counts; without one, as for the shared
        // property server, any formal device's entry is enough.
        if (index != null) return HasProductIdentity(classes, index.Value);
        foreach (int known in FormalDevices)
            if (HasProductIdentity(classes, known)) return true;
        return false;
    }

    /// <summary>
    /// True when the category entry for index exists and its CLSID and DevicePath values equal what
    /// this code writes.
    /// </summary>
    private static bool HasProductIdentity(RegistryKey classes, int index)
    {
        string item = DeviceId(index);
        using (RegistryKey produced = classes.OpenSubKey(CategoryRoot + item))
            return produced != null &&
                string.Equals(produced.GetValue("CLSID") as string, item,
                    StringComparison.OrdinalIgnoreCase) &&
                string.Equals(produced.GetValue("DevicePath") as string,
                    DevicePath(index), StringComparison.Ordinal);
    }

    /// <summary>
    /// Indexes 0 and 1 are compared against earlier friendly names, all others against CameraNames;
    /// indexes outside 0 to 7 throw.
    /// </summary>
    internal static bool LegacyNameMatches(int index, string name)
    {
        string[] legacy = { "声鉴助手-lorvitec", "读文AI-lorvitec" };
        return string.Equals(name, index < 2 ? legacy[index] : CameraNames[index],
            StringComparison.Ordinal);
    }

    /// <summary>
    /// Verifies each registered retired device and returns snapshots of its category and
    /// InprocServer32 keys, keyed by subkey path, for deletion and rollback. It throws on the first
    /// entry that fails, so the caller writes nothing, and devices with no category entry are
    /// skipped, so an empty result means nothing to migrate.
    /// </summary>
    internal static Dictionary<string, Dictionary<string, string>>
        ReadRetiredRegistrations(RegistryKey classes, string dll,
            string previous = null, bool repairMissing = false)
    {
        var snapshots = new Dictionary<string, Dictionary<string, string>>();
        foreach (int retired in RetiredDevices)
        {
            string item = CategoryRoot + DeviceId(retired);
            string clsid = @"CLSID\" + DeviceId(retired) + @"\InprocServer32";
            using (RegistryKey registered = classes.OpenSubKey(item))
            using (RegistryKey server = classes.OpenSubKey(clsid))
            using (RegistryKey identity = classes.OpenSubKey(@"CLSID\" + DeviceId(retired)))
            {
                if (registered == null) continue;
                string value = server == null ? null : server.GetValue("") as string;
                // The server path must be previous, usable for dll, or, when repairing, a deleted
                // product DLL; the CLSID key itself must hold no values and only the
                // InprocServer32 subkey.
                if (value == null || (
                    !string.Equals(value, previous, StringComparison.OrdinalIgnoreCase) &&
                    !CanUseRegistration(value, dll, true) &&
                    (!repairMissing || !OwnsMissingRegistration(
                        classes, value, retired, null))) ||
                    identity.ValueCount != 0 || identity.SubKeyCount != 1)
                    throw new InvalidOperationException(
                        "Legacy camera ownership could not be verified.");
                // Exact values the category entry must hold; any extra or differing value counts
                // as foreign.
                var categoryValues = new Dictionary<string, string> {
                    { "FriendlyName", CameraNames[retired] },
                    { "CLSID", DeviceId(retired) },
                    { "DevicePath", DevicePath(retired) } };
                foreach (var snapshot in new[] {
                    new KeyValuePair<string, Dictionary<string, string>>(item, categoryValues),
                    new KeyValuePair<string, Dictionary<string, string>>(clsid,
                        new Dictionary<string, string> {
                            { "", value }, { "ThreadingModel", "Both" } }) })
                    using (RegistryKey key = classes.OpenSubKey(snapshot.Key))
                    {
                        // No subkeys, and the value count must equal the expected count, so the
                        // right names plus one extra value still fail.
                        if (key == null || key.SubKeyCount != 0 ||
                            key.ValueCount != snapshot.Value.Count)
                            throw new InvalidOperationException(
                                "Legacy camera registration is incomplete.");
                        // Every value must be a string and match case-insensitively, the server
                        // path included.
                        foreach (var expected in snapshot.Value)
                            if (key.GetValueKind(expected.Key) !=
                                    RegistryValueKind.String ||
                                !string.Equals(key.GetValue(expected.Key) as string,
                                    expected.Value, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException(
                                    "Legacy camera registration has foreign values.");
                        // Keyed by full subkey path, which DeleteSubKey and the rollback in
                        // ApplyRegistration use directly.
                        snapshots.Add(snapshot.Key, snapshot.Value);
                    }
                // Same suffix scheme as SharedName, e.g. BratalixVoiceCamera_Producer3 for retired
                // index 3, so a still-running legacy sender blocks migration.
                string legacySuffix = retired == 0 ? ""
                    : retired.ToString(CultureInfo.InvariantCulture);
                Mutex legacyProducer;
                if (Mutex.TryOpenExisting("BratalixVoiceCamera_Producer" + legacySuffix,
                        out legacyProducer))
                {
                    legacyProducer.Dispose();
                    throw new InvalidOperationException(
                        "Close the legacy camera before migration.");
                }
            }
        }
        return snapshots;
    }

    /// <summary>
    /// Checks and then writes or removes one device's per-user keys under classes. Every check,
    /// including retired-entry verification and both server routes, finishes before any write, and
    /// validateOnly stops right after them. Install writes both InprocServer32 keys and the
    /// category entry, repoints other matching devices to dll, and finally deletes retired
    /// snapshots.
    /// </summary>
    internal static void ApplyRegistration(RegistryKey classes, bool install,
        string dll, int index, bool repairMissing = false,
        bool validateOnly = false)
    {
        string item = DeviceId(index);
        string category = CategoryRoot + item;
        // A missing DLL fails before any registry access here.
        if (install && !File.Exists(dll))
            throw new FileNotFoundException("Camera DLL not found.");
        // ReadRetiredRegistrations throws if any retired entry is not provably this product's.
        var retiredSnapshots = install && repairMissing &&
                Array.IndexOf(FormalDevices, index) >= 0
            ? ReadRetiredRegistrations(classes, dll, null, true)
            : new Dictionary<string, Dictionary<string, string>>();
        // Resolve every existing route before validateOnly is allowed to
        // return, including the absent-entry repair preview.
        foreach (string server in new[] { item, PropertiesId })
        using (RegistryKey key = classes.OpenSubKey(@"CLSID\" + server + @"\InprocServer32"))
        {
            string registered = key == null ? null : key.GetValue("") as string;
            // Install passes relocate true so a hash-identical copy elsewhere can be replaced;
            // removal passes false, touching only same-path or same-folder routes.
            // Owned-but-missing adoption applies only on install with repairMissing, using dll's
            // folder as the accepted machine directory.
            if (!CanUseRegistration(registered, dll, install) &&
                    (!install || !repairMissing ||
                     !OwnsMissingRegistration(classes, registered,
                         server == item ? index : (int?)null,
                         Path.GetDirectoryName(dll))))
                throw new InvalidOperationException("Camera registration belongs to another path; leaving it unchanged.");
        }
        if (validateOnly) return;
        if (install)
        {
            // Both the device CLSID and the shared property CLSID point at dll.
            foreach (string server in new[] { item, PropertiesId })
                using (RegistryKey key = classes.CreateSubKey(@"CLSID\" + server + @"\InprocServer32"))
                {
                    key.SetValue("", dll);
                    key.SetValue("ThreadingModel", "Both");
                }
            using (RegistryKey key = classes.CreateSubKey(category))
            {
                key.SetValue("FriendlyName", CameraNames[index]);
                key.SetValue("CLSID", item);
                key.SetValue("DevicePath", DevicePath(index));
            }
            // Covers all eight indexes, retired ones included, repointing any entry with matching
            // identity and a usable server path to dll and refreshing its friendly name; entries
            // failing a check are skipped, not rejected.
            for (int known = 0; known < CameraNames.Length; known++)
            {
                string knownItem = DeviceId(known);
                using (RegistryKey product = classes.OpenSubKey(
                        CategoryRoot + knownItem, true))
                using (RegistryKey server = classes.OpenSubKey(
                        @"CLSID\" + knownItem + @"\InprocServer32", true))
                {
                    string registered = server == null
                        ? null : server.GetValue("") as string;
                    if (product == null || registered == null ||
                        !string.Equals(product.GetValue("CLSID") as string,
                            knownItem, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(product.GetValue("DevicePath") as string,
                            DevicePath(known), StringComparison.Ordinal) ||
                        !CanUseRegistration(registered, dll, true)) continue;
                    server.SetValue("", dll);
                    product.SetValue("FriendlyName", CameraNames[known]);
                }
            }
            // Retired keys are deleted only after the new entries exist; DeleteSubKey fails if a
            // key has gained subkeys.
            try
            {
                foreach (var snapshot in retiredSnapshots)
                    classes.DeleteSubKey(snapshot.Key, false);
            }
            catch
            {
                // Every snapshotted key is recreated with its recorded values, including ones not
                // yet deleted, and the error is rethrown; the new device keys written above stay.
                foreach (var snapshot in retiredSnapshots)
                    using (RegistryKey key = classes.CreateSubKey(snapshot.Key))
                        foreach (var value in snapshot.Value)
                            key.SetValue(value.Key, value.Value);
                throw;
            }
        }
        else
        {
            // Passing false makes a missing tree no error, so removing an absent device succeeds.
            classes.DeleteSubKeyTree(category, false);
            classes.DeleteSubKeyTree(@"CLSID\" + item, false);
            // The property server is shared by all devices, so it is removed only when no other
            // category entry, retired ones included, remains.
            bool anotherDevice = false;
            for (int known = 0; known < CameraNames.Length; known++)
                if (known != index)
                    using (RegistryKey product = classes.OpenSubKey(
                        CategoryRoot + DeviceId(known)))
                        if (product != null) anotherDevice = true;
            if (!anotherDevice)
                classes.DeleteSubKeyTree(@"CLSID\" + PropertiesId, false);
        }
    }

    /// <summary>
    /// Fills the whole buffer from possibly short reads; a zero-byte read before it is full throws
    /// EndOfStreamException, which SendFrames treats as the host closing input, so a trailing
    /// partial frame is dropped.
    /// </summary>
    private static void ReadFrame(Stream input, byte[] frame)
    {
        int got = 0;
        while (got != frame.Length)
        {
            int n = input.Read(frame, got, frame.Length - got);
            if (n == 0) throw new EndOfStreamException();
            got += n;
        }
    }

    /// <summary>
    /// Holds 1 ms timer resolution for the whole streaming session and restores it however
    /// SendFrames exits.
    /// </summary>
    private static void Send()
    {
        timeBeginPeriod(1);
        try { SendFrames(); }
        finally { timeEndPeriod(1); }
    }

    /// <summary>
    /// The calling thread reads, converts and swaps frames in, while a background thread wakes at
    /// the target rate and copies the newest frame into shared memory. A slow or stalled input
    /// therefore repeats the last frame rather than lowering the output rate.
    /// </summary>
    private static void SendFrames()
    {
        bool owned;
        // Taken at creation; it makes a second sender for the same index fail, and Registration
        // refuses removal while it exists.
        using (var owner = new Mutex(true, SharedName("Producer"), out owned))
        {
            if (!owned) throw new InvalidOperationException(
                "Another voice camera producer is running.");
            // Cross-process lock around the shared frame, events, and a data block of header plus
            // frame (8,294,432 bytes); all share SharedName's suffix, so each device index has its
            // own set.
            using (var frameMutex = new Mutex(false, SharedName("Mutx")))
            using (var requested = new EventWaitHandle(false, EventResetMode.AutoReset, SharedName("Want")))
            using (var sent = new EventWaitHandle(false, EventResetMode.AutoReset, SharedName("Sent")))
            using (MemoryMappedFile map = MemoryMappedFile.CreateOrOpen(
                SharedName("Data"), Bytes + 32L))
            using (MemoryMappedViewAccessor view = map.CreateViewAccessor())
            using (MemoryMappedFile ticks = MemoryMappedFile.CreateOrOpen(SharedName("Ticks"), 8))
            using (MemoryMappedViewAccessor tickView = ticks.CreateViewAccessor())
            using (Stream input = Console.OpenStandardInput())
            {
                // The 8-byte Ticks block is zeroed once at start and not written again here.
                tickView.Write(0, 0L);
                // captured holds raw input, converted is the reader's work buffer and current is
                // what the worker publishes; swapping converted and current avoids copying a frame
                // under the lock.
                byte[] captured = new byte[Bytes];
                byte[] converted = new byte[Bytes];
                byte[] current = new byte[Bytes];
                // Entry (alpha << 8) | channel holds channel × 255 / alpha, rounded and capped at
                // 255: alpha 128, channel 64 gives (16,320 + 64) / 128 = 128, and channel 200
                // gives 398, capped to 255. Row 0 stays zero because alpha 0 never reads the
                // table.
                byte[] divide = new byte[65536];
                for (int divisor = 1; divisor < 256; divisor++)
                    for (int channel = 0; channel < 256; channel++)
                        divide[(divisor << 8) | channel] =
                            (byte)Math.Min(255, (channel * 255 + divisor / 2) / divisor);
                // Guards current and ready between the reader and the worker.
                var frameLock = new object();
                bool ready = false; long published = 0, frames = 0, previousPublished = 0;
                var reportClock = Stopwatch.StartNew();
                var worker = new Thread(delegate() {
                    // A zero handle here makes the loop fall back to Thread.Sleep.
                    IntPtr timer = CreateWaitableTimerEx(IntPtr.Zero, null, 2, 0x1F0003);
                    var clock = Stopwatch.StartNew(); double elapsed = 0;
                    try {
                        while (running) {
                            bool locked = false;
                            try {
                                Monitor.Enter(frameLock, ref locked);
                                // Keep the pass as cheap as possible under the
                                // cross-process lock.
                                // A mutex left by a consumer that died holding it is taken
                                // over all the same.
                                bool taken = false;
                                if (ready) try { taken = frameMutex.WaitOne(20); }
                                    catch (AbandonedMutexException) { taken = true; }
                                if (taken) {
                                    try {
                                        // Eight 4-byte ints precede the pixels: byte count, width,
                                        // height, width again, three zeros and 1500.
                                        view.Write(0, Bytes); view.Write(4, Width);
                                        view.Write(8, Height); view.Write(12, Width);
                                        view.Write(16, 0);
                                        view.Write(20, 0);
                                        view.Write(24, 0);
                                        view.Write(28, 1500);
                                        // Copies straight into the mapped view at offset 32, past
                                        // the header.
                                        Marshal.Copy(current, 0, IntPtr.Add(
                                            view.SafeMemoryMappedViewHandle.DangerousGetHandle(), 32), Bytes);
                                    } finally { frameMutex.ReleaseMutex(); }
                                    // Signals after releasing the mutex so a woken consumer can
                                    // take it at once.
                                    sent.Set(); Interlocked.Increment(ref published);
                                }
                            } finally { if (locked) Monitor.Exit(frameLock); }
                            // Every two seconds writes counters to standard error; 60 publishes in
                            // 2,000 ms reports publishFps 30.0.
                            if (reportClock.ElapsedMilliseconds >= 2000) {
                                long nowPublished = Interlocked.Read(ref published);
                                double publishFps = (nowPublished - previousPublished) * 1000.0 /
                                    reportClock.ElapsedMilliseconds;
                                Console.Error.WriteLine("{\"type\":\"frames\",\"received\":" +
                                    Interlocked.Read(ref frames) + ",\"published\":" +
                                    nowPublished + ",\"publishFps\":" +
                                    publishFps.ToString("F1", CultureInfo.InvariantCulture) + "}");
                                previousPublished = nowPublished;
                                reportClock.Restart();
                            }
                            // Ticks follow an absolute timeline, 33.333 ms apart at 30 fps, so a
                            // late wake is made up by a shorter next wait instead of accumulating.
                            elapsed += 1000.0 / targetFps;
                            // When wait is not positive the loop is behind, and the schedule is
                            // reset to now so missed ticks are dropped rather than published in a
                            // burst.
                            double wait = elapsed - clock.Elapsed.TotalMilliseconds;
                            if (wait > 0 && timer != IntPtr.Zero) {
                                // A negative due time is relative, in 100 ns units: a 12.5 ms wait
                                // becomes -125,000.
                                long due = -(long)(wait * 10000.0);
                                // The 1,000 ms timeout bounds the wait if the timer never fires.
                                if (SetWaitableTimer(timer, ref due, 0, IntPtr.Zero,
                                        IntPtr.Zero, false)) WaitForSingleObject(timer, 1000);
                                else Thread.Sleep((int)Math.Ceiling(wait));
                            }
                            else if (wait > 0) Thread.Sleep((int)Math.Ceiling(wait));
                            else elapsed = clock.Elapsed.TotalMilliseconds;
                        }
                    } finally { if (timer != IntPtr.Zero) CloseHandle(timer); }
                });
                // Background so a worker outliving the 1,000 ms join cannot keep the process
                // alive.
                worker.IsBackground = true; worker.Start();
                // Tells the host on standard error that the shared objects are set up.
                Console.Error.WriteLine("{\"type\":\"ready\",\"width\":" + Width + ",\"height\":" +
                    Height + ",\"fps\":" + targetFps + ",\"format\":\"RGBA\"}");
                try {
                    while (true) {
                        ReadFrame(input, captured);
                        ConvertFrame(captured, converted, divide);
                        bool locked = false;
                        try { Monitor.Enter(frameLock, ref locked);
                            // Only the swap and flag happen under the lock; conversion runs
                            // outside it so publishing is not held up.
                            byte[] swap = current; current = converted; converted = swap;
                            ready = true;
                        } finally { if (locked) Monitor.Exit(frameLock); }
                        Interlocked.Increment(ref frames);
                    }
                }
                catch (EndOfStreamException) { /* host closed the bridge */ }
                finally { running = false; worker.Join(1000); }
            }
            // Released only after the shared objects above are disposed.
            owner.ReleaseMutex();
        }
    }

    /// <summary>
    /// Rows are written bottom-up, so input row 0 becomes output row 1919; bytes 0 and 2 of each
    /// pixel swap, and colour is divided by alpha through the table. Input [40, 80, 100, 128]
    /// becomes [199, 159, 80, 128], while opaque pixels skip the table.
    /// </summary>
    private static unsafe void ConvertFrame(byte[] source, byte[] target, byte[] table)
    {
        fixed (byte* input = source, output = target, divide = table)
        for (int row = 0; row < Height; row++)
        {
            byte* src = input + row * Width * 4;
            byte* dst = output + (Height - 1 - row) * Width * 4;
            for (int column = 0; column < Width; column++, src += 4, dst += 4)
            {
                int alpha = src[3];
                // Fully transparent pixels become four zero bytes in one 4-byte store.
                if (alpha == 0) *(int*)dst = 0;
                else if (alpha == 255) { dst[0] = src[2]; dst[1] = src[1]; dst[2] = src[0]; dst[3] = 255; }
                else {
                    int line = alpha << 8;
                    dst[0] = divide[line | src[2]];
                    dst[1] = divide[line | src[1]];
                    dst[2] = divide[line | src[0]];
                    dst[3] = (byte)alpha;
                }
            }
        }
    }
}
