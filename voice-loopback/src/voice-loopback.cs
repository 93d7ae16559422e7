/*
 * Lists the active playback endpoints as JSON, or captures loopback audio from one of them and
 * emits fixed-size spectrum frames. In capture mode the capture callback converts each buffer to
 * mono floats and pushes them into a shared ring under bufLock. Meanwhile the main thread wakes
 * every period, copies the newest 1024 samples, windows them, runs an FFT and writes one 262-byte
 * frame. A background thread waits for stdin to close and then stops recording, which raises
 * RecordingStopped and ends the frame loop. AudioTiming tracks the callbacks and writes a
 * PERF_AUDIO line to stderr at most every two seconds.
 */
using System;
using System.Text;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Dsp;

/// WASAPI loopback capture + device enumeration.
/// Mode --list  : prints JSON {"default":"<id>","devices":[{id,name,isDefault}]}.
/// Mode --capture <deviceId|default>: streams 262-byte spectrum frames on stdout (30 fps).
internal class Program
{
    /// <summary>
    /// ring, ringHead and ringCount are shared by the capture callback and the frame loop, so they
    /// are only touched while holding bufLock.
    /// </summary>
    static readonly object bufLock = new object();
    /// <summary>
    /// Holds the latest 4096 mono samples; ringHead is the next slot to write, and ringCount rises
    /// until it stays at 4096.
    /// </summary>
    static float[] ring = new float[4096];
    static int ringHead = 0, ringCount = 0;

    const int SPEC_LEN = 256;
    const int FFT_LEN = 1024;
    const int FRAME_HZ = 30;

    static int Main(string[] args)
    {
        try {
            // Exit codes are 2 for bad usage, 1 for any exception or a failed recording, and 0 on
            // success.
            if (args.Length == 0) { PrintUsage(); return 2; }
            switch (args[0]) {
                case "--list":    return CmdList();
                case "--capture": return CmdCapture(args.Length > 1 ? args[1] : "default");
                default:          PrintUsage(); return 2;
            }
        } catch (Exception e) {
            Console.Error.WriteLine("ERR: " + e.Message);
            return 1;
        }
    }

    static void PrintUsage()
    {
        Console.Error.WriteLine("usage: voice-loopback --list");
        Console.Error.WriteLine("       voice-loopback --capture <deviceId | default>");
    }

    // ---- --list ----
    static int CmdList()
    {
        var en = new MMDeviceEnumerator();
        string defId = "";
        // If there is no default endpoint the exception is swallowed, so the device listing still
        // prints.
        try { defId = en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console).ID; } catch { }

        var sb = new StringBuilder();
        sb.Append("{\"default\":"); sb.Append(JsonString(defId)); sb.Append(",\"devices\":[");
        bool first = true;
        foreach (var d in en.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)) {
            if (!first) sb.Append(',');
            first = false;
            sb.Append('{');
            sb.Append("\"id\":");         sb.Append(JsonString(d.ID));
            sb.Append(",\"name\":");      sb.Append(JsonString(d.FriendlyName));
            sb.Append(",\"isDefault\":"); sb.Append(d.ID == defId ? "true" : "false");
            sb.Append('}');
        }
        sb.Append("]}");

        // Writing raw UTF-8 bytes to the stdout stream, rather than using Console.Write, keeps
        // non-ASCII friendly names independent of the console code page.
        byte[] bytes = Encoding.UTF8.GetBytes(sb.ToString());
        using (var stdout = Console.OpenStandardOutput()) stdout.Write(bytes, 0, bytes.Length);
        return 0;
    }

    static string JsonString(string s)
    {
        var sb = new StringBuilder();
        sb.Append('"');
        foreach (char c in s ?? "") {
            switch (c) {
                case '\\': sb.Append("\\\\"); break;
                case '"':  sb.Append("\\\""); break;
                case '\b': sb.Append("\\b");  break;
                case '\f': sb.Append("\\f");  break;
                case '\n': sb.Append("\\n");  break;
                case '\r': sb.Append("\\r");  break;
                case '\t': sb.Append("\\t");  break;
                default:
                    if (c < 0x20) sb.AppendFormat("\\u{0:x4}", (int)c);
                    else sb.Append(c);
                    break;
            }
        }
        sb.Append('"');
        return sb.ToString();
    }

    // ---- resolver: device id (or "default") -> MMDevice; falls back to default if id malformed / not found ----
    static MMDevice ResolveDevice(string idOrDefault)
    {
        var en = new MMDeviceEnumerator();
        // Null, empty or "default" selects the default console render endpoint. Any id that
        // GetDevice rejects also falls back to the default, and only the INFO line shows which
        // device was chosen.
        bool wantDefault = string.IsNullOrEmpty(idOrDefault) || idOrDefault == "default";
        if (wantDefault) return en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);
        try { return en.GetDevice(idOrDefault); }
        catch { return en.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console); }
    }

    // ---- --capture ----
    static int CmdCapture(string idOrDefault)
    {
        var dev = ResolveDevice(idOrDefault);
        var cap = new WasapiLoopbackCapture(dev);

        Console.Error.WriteLine("INFO: device=" + dev.FriendlyName + " " + cap.WaveFormat.SampleRate + "Hz "
            + cap.WaveFormat.Channels + "ch " + cap.WaveFormat.BitsPerSample + "bit " + cap.WaveFormat.Encoding);

        // The format is read once into locals, and the DataAvailable handler uses these.
        int        channels = cap.WaveFormat.Channels;
        WaveFormatEncoding enc      = cap.WaveFormat.Encoding;
        int        bits     = cap.WaveFormat.BitsPerSample;
        var timing = new AudioTiming();

        cap.DataAvailable += (s, e) => {
            if (e.BytesRecorded <= 0) return;
            timing.ObserveCallback(e.BytesRecorded);
            // Read the buffer inside the handler (before the recorder reuses it) — copy the mono floats into shared ring.
            float[] m = ToMonoFloat(e.Buffer, e.BytesRecorded, enc, bits, channels);
            lock (bufLock) {
                for (int i = 0; i < m.Length; i++) {
                    ring[ringHead] = m[i];
                    // Once the ring is full, the head wraps around and overwrites the oldest
                    // sample.
                    ringHead = (ringHead + 1) % ring.Length;
                    if (ringCount < ring.Length) ringCount++;
                }
            }
        };
        var recordingStopped = new ManualResetEvent(false);
        // Written on the capture thread and read after the loop, where it turns the exit code into
        // 1.
        bool recordingFailed = false;
        cap.RecordingStopped += (s, e) => {
            if (e.Exception != null) {
                recordingFailed = true;
                Console.Error.WriteLine("ERR: " + e.Exception.Message);
            }
            // Set whether the stop was clean or failed, so the frame loop always ends.
            recordingStopped.Set();
        };
        cap.StartRecording();

        // stdin EOF watchdog: treat stdin close as stop.
        new Thread(() => {
            // Reads and discards input until Read returns 0 at EOF or throws; either way recording
            // is then stopped.
            try { using (var si = Console.OpenStandardInput()) { var b = new byte[64]; while (si.Read(b, 0, b.Length) > 0) {} } }
            catch { }
            try { cap.StopRecording(); } catch { }
        }) { IsBackground = true }.Start();

        var stdout = Console.OpenStandardOutput();
        // 1000 / 30 gives 33 ms by integer division; the wait plus processing time sets the real
        // frame rate.
        int periodMs = 1000 / FRAME_HZ;
        float[] seg = new float[FFT_LEN];
        float[] win = MakeHann(FFT_LEN);
        Complex[] fft = new Complex[FFT_LEN];
        // 10 for 1024 points, which is the exponent NAudio's FFT takes.
        int fftExponent = (int)Math.Log(FFT_LEN, 2);
        // Each frame is a 4-byte "SPEC" tag, two fixed bytes 0 and 1, then 256 bin bytes, for 262
        // bytes in all.
        byte[] frame = new byte[6 + SPEC_LEN];
        frame[0] = (byte)'S'; frame[1] = (byte)'P'; frame[2] = (byte)'E'; frame[3] = (byte)'C';
        frame[4] = 0; frame[5] = 1;
        // frame[6..261] bins 0..255

        while (!recordingStopped.WaitOne(periodMs)) {
            // WaitOne returns false after each period until the stop event is set, so every pass
            // emits exactly one frame.
            lock (bufLock) {
                // Until 1024 samples have arrived, the segment is zeroed. The peak is then 0,
                // which gives -120 dB, clamps to 0, and yields an all-zero frame.
                if (ringCount < FFT_LEN) { Array.Clear(seg, 0, seg.Length); }
                else {
                    // Starts at the oldest of the newest 1024 samples. With ringHead = 100 this
                    // gives start = 3172, and samples are read from 3172 to 4095 and then from 0
                    // to 99 in time order.
                    int start = (ringHead - FFT_LEN + ring.Length) % ring.Length;
                    for (int i = 0; i < FFT_LEN; i++) seg[i] = ring[(start + i) % ring.Length];
                }
            }
            // Applies the Hann window to the real part, and the imaginary part is cleared for the
            // forward transform.
            for (int i = 0; i < FFT_LEN; i++) { fft[i].X = seg[i] * win[i]; fft[i].Y = 0; }
            FastFourierTransform.FFT(true, fftExponent, fft);
            // pick bins 0..~0.7*nyquist, spread linearly into 256 bar buckets
            int usable = FFT_LEN / 2;
            // 512 * 0.7 truncates to 358, and the clamps keep it between 256 and 512.
            int binLimit = (int)(usable * 0.7);
            if (binLimit < SPEC_LEN) binLimit = SPEC_LEN;
            if (binLimit > usable) binLimit = usable;
            for (int i = 0; i < SPEC_LEN; i++) {
                // Each bucket covers one or two bins: bucket 0 covers [0,1), bucket 1 covers
                // [1,2), and bucket 255 covers [357,358).
                int lo = i * binLimit / SPEC_LEN, hi = (i + 1) * binLimit / SPEC_LEN;
                // Guarantees every bucket reads at least one bin and never goes past bin 511.
                if (hi <= lo) hi = lo + 1; if (hi > usable) hi = usable;
                float peak = 0;
                for (int b = lo; b < hi; b++) {
                    float re = fft[b].X, im = fft[b].Y;
                    float mag = (float)Math.Sqrt(re * re + im * im);
                    if (mag > peak) peak = mag;
                }
                // The small offset keeps the logarithm finite when the peak is zero.
                float db = (float)(20.0 * Math.Log10(peak + 0.000001));
                // -60 dB maps to 0 and 0 dB to 255; for example -30 dB gives 0.5, which is written
                // as 127.
                float norm = (db + 60f) / 60f; // map -60..0 dB -> 0..1
                if (norm < 0) norm = 0; if (norm > 1) norm = 1;
                frame[6 + i] = (byte)(norm * 255);
            }
            // A failed write, such as when the reader has closed the pipe, ends the loop.
            try { stdout.Write(frame, 0, frame.Length); stdout.Flush(); }
            catch { break; }
        }
        // Stops again in case the loop ended on a write failure; an error from an already stopped
        // capture is ignored.
        try { cap.StopRecording(); } catch { }
        cap.Dispose();
        recordingStopped.Dispose();
        return recordingFailed ? 1 : 0;
    }

    static float[] MakeHann(int n)
    {
        float[] w = new float[n];
        for (int i = 0; i < n; i++)
            w[i] = (float)(0.5 * (1.0 - Math.Cos(2.0 * Math.PI * i / (n - 1))));
        return w;
    }

    // ---- helpers ----
    // Handles float32 / int16 PCM inputs and multi-channel — averages all channels for mono magnitude input
    static float[] ToMonoFloat(byte[] buf, int len, WaveFormatEncoding enc, int bits, int channels)
    {
        // A channel count below 1 is treated as 1, so the divisions below never divide by zero.
        if (channels < 1) channels = 1;
        if (enc == WaveFormatEncoding.IeeeFloat && bits == 32) {
            // Integer division drops any partial trailing frame; for example 3840 bytes of stereo
            // float gives 480 mono samples.
            int n = len / 4 / channels;
            var f = new float[n];
            for (int i = 0; i < n; i++) {
                float sum = 0;
                for (int c = 0; c < channels; c++) {
                    int idx = (i * channels + c) * 4;
                    sum += BitConverter.ToSingle(buf, idx);
                }
                f[i] = sum / channels;
            }
            return f;
        } else if (enc == WaveFormatEncoding.Pcm && bits == 16) {
            int n = len / 2 / channels;
            var f = new float[n];
            for (int i = 0; i < n; i++) {
                int sum = 0;
                for (int c = 0; c < channels; c++) {
                    int idx = (i * channels + c) * 2;
                    // Builds a little-endian signed 16-bit sample. The int sum cannot overflow,
                    // and dividing by 32768 scales the result to about -1..1.
                    short s = (short)(buf[idx] | (buf[idx + 1] << 8));
                    sum += s;
                }
                f[i] = (float)sum / channels / 32768f;
            }
            return f;
        } else {
            // fallback: unsupported format yields no samples
            return new float[0];
        }
    }
}

/// <summary>
/// Collects callback statistics for each two-second window, queues one PERF_AUDIO line to stderr,
/// and then resets the counters.
/// </summary>
sealed class AudioTiming
{
    /// <summary>
    /// Timestamps are in Stopwatch ticks, and a lastCallback of 0 means no observation has been
    /// made yet.
    /// </summary>
    long lastOutput = System.Diagnostics.Stopwatch.GetTimestamp(), lastCallback;
    /// <summary>
    /// -1 means no value has been measured in the current window.
    /// </summary>
    long packetDelayUs = -1, callbackGapUs = -1;
    static readonly double MicrosPerTick = 1e6 / System.Diagnostics.Stopwatch.Frequency;
    int packets, discontinuities, timestampErrors, sending;
    public long StreamLatencyUs = -1;
    /// <summary>
    /// Flag bit 1 counts a discontinuity and bit 4 a timestamp error, but neither is counted on the
    /// very first observation. qpc / 10.0 converts to microseconds, and only ages from 0 to 10 s
    /// update the maximum delay.
    /// </summary>
    public void ObservePacket(uint frames, uint flags, ulong qpc, long now)
    {
        if (frames == 0) return;
        if (packets != 0 || lastCallback != 0) {
            if ((flags & 1) != 0) discontinuities++;
            if ((flags & 4) != 0) timestampErrors++;
        }
        if (qpc != 0 && (flags & 4) == 0) {
            double age = now * MicrosPerTick - qpc / 10.0;
            if (age >= 0 && age <= 1e7) packetDelayUs = Math.Max(packetDelayUs, (long)age);
        }
        lastCallback = now; packets++; Publish(now);
    }
    /// <summary>
    /// Records the largest gap between consecutive callbacks in microseconds, ignoring gaps over 2
    /// s. For example, callbacks 10 ms apart give 10000.
    /// </summary>
    public void ObserveCallback(int bytes)
    {
        if (bytes <= 0) return;
        long now = System.Diagnostics.Stopwatch.GetTimestamp();
        if (lastCallback != 0) {
            double gap = (now - lastCallback) * MicrosPerTick;
            if (gap <= 2e6) callbackGapUs = Math.Max(callbackGapUs, (long)gap);
        }
        lastCallback = now; packets++; Publish(now);
    }
    void Publish(long now)
    {
        // Returns until two seconds have passed since the last line. The Interlocked flag allows
        // only one pending write, so while one is in flight the statistics keep accumulating.
        if (now - lastOutput < System.Diagnostics.Stopwatch.Frequency * 2 || Interlocked.Exchange(ref sending, 1) != 0) return;
        string line = FormatLine(packets, discontinuities, timestampErrors, packetDelayUs, callbackGapUs, StreamLatencyUs);
        // The line is written on the thread pool so the capture callback never blocks on stderr,
        // and the flag is cleared in finally even if the write fails.
        ThreadPool.QueueUserWorkItem(_ => { try { Console.Error.WriteLine(line); } catch (Exception) {} finally { Interlocked.Exchange(ref sending, 0); } });
        lastOutput = now;
        packets = discontinuities = timestampErrors = 0;
        packetDelayUs = callbackGapUs = -1;
    }
    static string FormatLine(int packets, int gaps, int invalidTimestamps, long packetAge, long callbackGap, long streamLatency)
    {
        // Uses the invariant culture so the fields are space-separated plain integers whatever the
        // system locale.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "PERF_AUDIO {0} {1} {2} {3} {4} {5}", packets, gaps, invalidTimestamps, packetAge, callbackGap, streamLatency);
    }
}
