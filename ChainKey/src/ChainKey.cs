/*
 * Listens to global keyboard input, and in sound mode also mouse input, through Raw Input on a
 * hidden window, and writes events to standard output. Main checks the arguments, builds the
 * listener, prints "ready", starts a thread that reads standard input and runs the message loop.
 * WndProc decodes each WM_INPUT message and either prints "press" for the single bound key or
 * passes the key to SoundKey. In sound mode the reader thread calls Configure for each line, which
 * replaces the combination set, the capture window and the held-key state under a lock on sounds
 * that WndProc also takes. A combination is encoded as key + 512 × modifier mask.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal sealed class ChainKey : NativeWindow
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Device
    {
        public ushort Page, Usage;
        public uint Flags;
        public IntPtr Target;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct Header
    {
        public uint Type, Size;
        public IntPtr Device, Param;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterRawInputDevices(Device[] devices, uint count, uint size);
    [DllImport("user32.dll")]
    private static extern uint GetRawInputData(IntPtr raw, uint command, IntPtr data, ref uint size, uint headerSize);
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();

    /// <summary>
    /// headerSize is the byte offset in buffer where the keyboard or mouse payload begins, after
    /// the raw input header.
    /// </summary>
    private readonly int binding, headerSize = Marshal.SizeOf(typeof(Header));
    /// <summary>
    /// sounds holds the accepted encoded combinations and is null outside sound mode; it is also
    /// the lock shared by the reader thread and the window thread. watched holds the plain key
    /// codes worth tracking, and held holds the watched keys that are currently down.
    /// </summary>
    private readonly HashSet<int> sounds, watched = new HashSet<int>(), held = new HashSet<int>();
    private readonly IntPtr buffer = Marshal.AllocHGlobal(256);
    /// <summary>
    /// Left, right, middle and the two extra mouse buttons, in the same order as their down/up bit
    /// pairs in the raw mouse button flags.
    /// </summary>
    private static readonly int[] mouseKeys = { 1, 2, 4, 5, 6 };
    private IntPtr captureWindow;
    private int revision, soloModifier, soloMask;
    private bool down;

    private ChainKey(int key, bool soundMode)
    {
        binding = key;
        sounds = soundMode ? new HashSet<int>() : null;
        // Parent -3 is HWND_MESSAGE, so the window is message-only and never shown.
        CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
        // Flag 256 (RIDEV_INPUTSINK) delivers input even while another window has focus; usage 6
        // is the keyboard and usage 2 the mouse.
        var devices = new List<Device> {
            new Device { Page = 1, Usage = 6, Flags = 256, Target = Handle } };
        if (soundMode) devices.Add(new Device {
            Page = 1, Usage = 2, Flags = 256, Target = Handle });
        else down = GetAsyncKeyState(binding == 269 ? 13 : binding) < 0;
        if (!RegisterRawInputDevices(devices.ToArray(), (uint)devices.Count,
            (uint)Marshal.SizeOf(typeof(Device)))) throw new InvalidOperationException();
    }

    private bool Configure(string line)
    {
        // The line holds a revision, a capture window handle and then encoded combinations; a
        // malformed line returns false, which makes the reader thread exit the process.
        var parts = line.Split(' ');
        int value; long handle;
        if (parts.Length < 2 || !int.TryParse(parts[0], out value)
            || !long.TryParse(parts[1], out handle)) return false;
        lock (sounds)
        {
            revision = value; captureWindow = new IntPtr(handle);
            sounds.Clear(); watched.Clear(); held.Clear(); soloModifier = 0;
            for (int i = 2; i < parts.Length; i++)
            {
                int encoded;
                // The limit 0x1F0D is mask 15 with key 269. For example 577 is Ctrl (1) with key
                // 65, and watched gets 577 % 512 = 65.
                if (!int.TryParse(parts[i], out encoded) || encoded < 1
                    || encoded > 0x1F0D) return false;
                sounds.Add(encoded); watched.Add(encoded % 512);
            }
            // Modifier keys are always watched, so that Modifiers can build a mask from held.
            foreach (int key in new[] { 0x5B, 0x5C, 0xA0, 0xA1, 0xA2,
                0xA3, 0xA4, 0xA5 }) watched.Add(key);
            // Keys already down go into held, so their autorepeat is not reported as a new press.
            foreach (int key in watched)
                if (GetAsyncKeyState(key == 269 ? 13 : key) < 0) held.Add(key);
            Console.WriteLine(revision + " ready");
        }
        return true;
    }

    /// <summary>
    /// Mask bits are Ctrl 1, Alt 2, Shift 4 and Windows 8, for either the left or the right key.
    /// </summary>
    private static int Modifier(int vk)
    {
        if (vk == 0xA2 || vk == 0xA3) return 1;
        if (vk == 0xA4 || vk == 0xA5) return 2;
        if (vk == 0xA0 || vk == 0xA1) return 4;
        if (vk == 0x5B || vk == 0x5C) return 8;
        return 0;
    }
    private int Modifiers()
    {
        int mask = 0;
        foreach (int key in held) mask |= Modifier(key);
        return mask;
    }
    private void Emit(int key, int mask)
    {
        // For example, Ctrl and Shift held with key 65 give 65 + 512 × 5 = 2625.
        int encoded = key + 512 * mask;
        if (captureWindow != IntPtr.Zero)
        {
            // With a capture window set, every key is reported while that window is in the
            // foreground, except left, right and middle clicks.
            if (GetForegroundWindow() == captureWindow && key != 1 && key != 2
                && key != 4) Console.WriteLine(revision + " " + encoded);
        }
        else if (sounds.Contains(encoded))
            Console.WriteLine(revision + " " + encoded);
    }
    private void SoundKey(int key, bool pressed)
    {
        if (key <= 0 || key == 0xFF) return;
        if (pressed && captureWindow != IntPtr.Zero && GetForegroundWindow() != captureWindow)
            return;
        int modifier = Modifier(key);
        if (pressed)
        {
            if (held.Contains(key)) return;
            // Any new press, watched or not, cancels a pending lone-modifier report.
            soloModifier = 0;
            if (captureWindow == IntPtr.Zero && !watched.Contains(key)) return;
            // The mask is taken before this key is added to held, so a modifier does not count
            // itself.
            int mask = Modifiers();
            held.Add(key);
            // A modifier is reported on release, not on press, and only if no other key was
            // pressed in between, with its own bit cleared. For example, Ctrl held while Shift is
            // pressed and released gives 0xA0 + 512 × 1 = 672.
            if (modifier != 0) { soloModifier = key; soloMask = mask & ~modifier; }
            else Emit(key, mask);
            return;
        }
        bool wasHeld = held.Remove(key);
        if (key == soloModifier) { soloModifier = 0; Emit(key, soloMask); }
        else if (!wasHeld && key == 44) Emit(key, Modifiers());
    }

    private int ReadKey()
    {
        // RAWKEYBOARD has the make code at offset 0, the flags at 2 and the virtual key at 6; flag
        // bit 2 marks an E0-prefixed key.
        int vk = Marshal.ReadInt16(buffer, headerSize + 6);
        int scancode = Marshal.ReadInt16(buffer, headerSize);
        bool extended = (Marshal.ReadInt16(buffer, headerSize + 2) & 2) != 0;
        if (vk == 13 && extended) return 269;
        // Generic Shift, Ctrl and Alt are split into left and right codes; for Shift, scan code 54
        // means the right key.
        if (vk == 0x10) return scancode == 54 ? 0xA1 : 0xA0;
        if (vk == 0x11) return extended ? 0xA3 : 0xA2;
        if (vk == 0x12) return extended ? 0xA5 : 0xA4;
        // Non-extended navigation keys come from the numeric keypad with Num Lock off, so they are
        // mapped to numpad codes by scan code; for example, scan code 71 gives 103 instead of
        // Home.
        if (!extended && (vk == 12 || (vk >= 33 && vk <= 40) || vk == 45 || vk == 46))
        {
            switch (scancode)
            {
                case 82: return 96;
                case 79: return 97;
                case 80: return 98;
                case 81: return 99;
                case 75: return 100;
                case 76: return 101;
                case 77: return 102;
                case 71: return 103;
                case 72: return 104;
                case 73: return 105;
                case 83: return 110;
            }
        }
        return vk;
    }

    protected override void WndProc(ref Message msg)
    {
        if (msg.Msg == 0xFF)
        {
            uint size = 256;
            // 0xFF is WM_INPUT and 0x10000003 is RID_INPUT, which copies the header and payload
            // into the 256-byte buffer.
            uint read = GetRawInputData(msg.LParam, 0x10000003, buffer, ref size, (uint)headerSize);
            // Type 1 is keyboard and needs the 16-byte keyboard payload; type 0 is mouse and needs
            // 24 bytes.
            if (read != uint.MaxValue && read >= headerSize + 16
                && Marshal.ReadInt32(buffer) == 1)
            {
                // Flag bit 1 set marks a key release.
                bool pressed = (Marshal.ReadInt16(buffer, headerSize + 2) & 1) == 0;
                int key = ReadKey();
                if (sounds != null)
                {
                    lock (sounds) SoundKey(key, pressed);
                }
                else if (key == binding)
                {
                    // Only the change from up to down prints, so autorepeat of a held key reports
                    // one press.
                    if (pressed && !down) Console.WriteLine("press");
                    down = pressed;
                }
            }
            else if (sounds != null && read != uint.MaxValue && read >= headerSize + 24
                && Marshal.ReadInt32(buffer) == 0)
            {
                // Button flags at payload offset 4 hold a down bit 2i and an up bit 2i+1 for each
                // button; for example, 0x8 is the up bit for i = 1, which releases mouse key 2.
                int buttons = Marshal.ReadInt16(buffer, headerSize + 4);
                if (buttons != 0) lock (sounds) for (int i = 0; i < mouseKeys.Length; i++)
                {
                    if ((buttons & (1 << (2 * i))) != 0) SoundKey(mouseKeys[i], true);
                    if ((buttons & (2 << (2 * i))) != 0) SoundKey(mouseKeys[i], false);
                }
            }
        }
        base.WndProc(ref msg);
    }

    [STAThread]
    private static int Main(string[] args)
    {
        int binding = 0;
        // A lone "sound" argument selects combination mode; otherwise the single argument must be
        // a key code from 1 to 254, or 269. Bad arguments return 2, and a failure during setup
        // returns 1.
        bool soundMode = args.Length == 1 && args[0] == "sound";
        if (!soundMode && (args.Length != 1 || !int.TryParse(args[0], out binding)
            || binding < 1 || (binding > 0xFE && binding != 0x10D))) return 2;
        try
        {
            var listener = new ChainKey(binding, soundMode);
            Console.WriteLine("ready");
            new Thread(() => {
                string line;
                // Outside sound mode the loop ends at the first line or at end of input; in sound
                // mode it ends at end of input or at the first malformed line. In every case the
                // process then exits.
                while ((line = Console.ReadLine()) != null && soundMode
                    && listener.Configure(line)) { }
                Environment.Exit(0);
            }) { IsBackground = true }.Start();
            // Runs the message loop on this STA thread, which is what delivers messages to
            // WndProc.
            Application.Run();
            listener.DestroyHandle();
            Marshal.FreeHGlobal(listener.buffer);
            return 0;
        }
        catch { return 1; }
    }
}
