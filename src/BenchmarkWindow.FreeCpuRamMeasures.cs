/*
 * Runs the free-mode and pro-mode hardware benchmarks for the benchmark window and grades their
 * results. Each test runs a timed workload, reports progress through PushLiveValue while it runs,
 * and turns a raw rate or time into a 20–100 score with NormalizeScore or NormalizeInverse. The
 * score then picks advice text, and GetGrade, GetGradeColor and GetTierName label it. Free tests
 * return a FreeResult and pro tests a ProTestResult, and ExecProTest picks the pro test from a
 * navigation name. SetButtons locks the window's controls while a run is in progress.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace GalvaZa;

public partial class BenchmarkWindow : Window
{
    // ── UI helpers ────────────────────────────────────────────────────────────
    private void SetButtons(bool on)
    {
        // Every control below is gated on this value, so while _isRunning is set nothing can be
        // clicked, whatever on is.
        var enabled = on && !_isRunning;
        bool runSelectedEnabled = false;
        if (_isProMode)
        {
            // Run Selected is only meaningful when a specific test card is chosen.
            runSelectedEnabled = _hasProAccess && !string.IsNullOrWhiteSpace(_selectedTest) && !_showingSummary;
        }
        else
        {
            // Free mode only needs a chosen free test; pro mode also needs pro access and no
            // summary on screen.
            runSelectedEnabled = !string.IsNullOrWhiteSpace(_selectedFreeTest);
        }

        RunSelectedButton.IsEnabled = enabled && runSelectedEnabled;
        RunAllButton.IsEnabled      = enabled;
        ClearResultsButton.IsEnabled = enabled;
        RunProTestButton.IsEnabled   = enabled && _hasProAccess && _selectedTest != null && !_showingSummary;
        FreeModeTab.IsEnabled        = enabled;
        ProModeTab.IsEnabled         = enabled;

        foreach (var btn in GetFreeNavButtons()) btn.IsEnabled = enabled;
        foreach (var btn in GetNavButtons()) btn.IsEnabled = enabled;
        ProNavAll.IsEnabled         = enabled;
        ProNavSummary.IsEnabled     = enabled;

        // The cards take hit-testing off rather than IsEnabled, so they ignore mouse input without
        // being disabled.
        CpuCard.IsHitTestVisible     = enabled;
        RamCard.IsHitTestVisible     = enabled;
        DiskCard.IsHitTestVisible    = enabled;
        RespCard.IsHitTestVisible    = enabled;
        FreeSummaryCard.IsHitTestVisible = enabled;

        InfoBubblePrimaryButton.IsEnabled   = enabled;
        InfoBubbleSecondaryButton.IsEnabled = enabled;

        // The stop buttons also need an active continuous monitor, and the analysis buttons need
        // at least one stored result.
        StopMonitorButton.IsEnabled      = enabled && _continuousMonitorActive;
        HeaderStopMonitorButton.IsEnabled = enabled && _continuousMonitorActive;
        SeeAnalysisButton.IsEnabled      = enabled && _lastResults.Count > 0;
        HeaderSeeAnalysisButton.IsEnabled = enabled && _lastResults.Count > 0;

        // Runs last, after every enabled state has been set.
        ApplyBenchmarkTheme();
    }

    // ── Grading ───────────────────────────────────────────────────────────────
    public static string GetGrade(int s) =>
        s >= 90 ? "S" : s >= 75 ? "A" : s >= 60 ? "B" : s >= 45 ? "C" : s >= 30 ? "D" : "F";

    /// <summary>
    /// Uses the same 90/75/60/45/30 cut-offs as GetGrade and GetTierName, so one score gives a
    /// matching grade, colour and tier. For example, 74 gives "B", "#FFEB3B" and "Good".
    /// </summary>
    public static string GetGradeColor(int s) =>
        s >= 90 ? "#00E676" :
        s >= 75 ? "#69FF8C" :
        s >= 60 ? "#FFEB3B" :
        s >= 45 ? "#FFA726" :
        s >= 30 ? "#FF7043" : "#FF4444";

    public static string GetTierName(int s) =>
        s >= 90 ? "Elite" : s >= 75 ? "High" : s >= 60 ? "Good" :
        s >= 45 ? "Average" : s >= 30 ? "Low" : "Poor";

    // Map raw value min→20, max→100 (linear, clamped)
    private static int NormalizeScore(long v, long min, long max)
    {
        // Values at or below min give the floor of 20 and values at or above max give 100. Because
        // these checks come first, min equal to max never reaches the division. Example with the
        // 1.5M–12M CPU range: v = 6.75M gives 20 + 5.25/10.5 × 80 = 60.
        if (v <= min) return 20;
        if (v >= max) return 100;
        return (int)Math.Round(20.0 + (double)(v - min) / (max - min) * 80.0);
    }

    // Lower is better (e.g. latency): best→100, worst→20
    private static int NormalizeInverse(double v, double best, double worst)
    {
        // This is the mirror of NormalizeScore. Example with the 25–900 ms responsiveness range:
        // 462.5 ms gives 100 − 437.5/875 × 80 = 60.
        if (v <= best) return 100;
        if (v >= worst) return 20;
        return (int)Math.Round(100.0 - (v - best) / (worst - best) * 80.0);
    }

    /// <summary>
    /// Converts a span to nanoseconds by multiplying milliseconds by one million.
    /// </summary>
    private static double Nanos(TimeSpan ts) => ts.TotalMilliseconds * 1_000_000.0;

    // ── System helpers ────────────────────────────────────────────────────────
    private static string GetCpuName()
    {
        // Registry.GetValue returns null when the key is absent, which falls through to "Unknown",
        // and the given default "Unknown" when the value is absent. Only an exception gives
        // "Unknown CPU".
        try { return Registry.GetValue(
            @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
            "ProcessorNameString", "Unknown")?.ToString()?.Trim() ?? "Unknown"; }
        catch { return "Unknown CPU"; }
    }

    /// <summary>
    /// Returns installed memory in MB from the first WMI result, for example 17,179,869,184 bytes /
    /// 1,048,576 = 16,384. It returns 0 on failure or when there are no rows, and callers treat 0
    /// as unknown.
    /// </summary>
    private static long GetTotalRamMb()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
            foreach (ManagementObject obj in searcher.Get())
                return (long)((ulong)obj["TotalPhysicalMemory"] / 1_048_576UL);
        }
        catch { }
        return 0;
    }

    private static string GetRegStr(string path, string name)
    {
        // Returns an empty string both when the value is missing and when the read throws.
        try { return Registry.GetValue(path, name, null)?.ToString() ?? ""; }
        catch { return ""; }
    }

    /// <summary>
    /// Opens a file that was just written for reading past the OS cache (FILE_FLAG_NO_BUFFERING),
    /// so the read is timed on the device. The flag needs sector-aligned memory, so reads go into
    /// the pinned buffer at the returned offset, which lies on a 4096-byte boundary.
    /// </summary>
    private static FileStream OpenUncachedRead(string path, int blockBytes, out byte[] buffer, out int offset)
    {
        // The extra 4096 bytes make sure that a full blockBytes window still fits after skipping
        // forward to the next 4096-byte boundary.
        buffer = GC.AllocateArray<byte>(blockBytes + 4096, pinned: true);
        // This is the distance from the buffer's start to the next 4096-byte boundary. For
        // example, an address ≡ 100 (mod 4096) gives (4096 − 100) % 4096 = 3996, and an aligned
        // address gives (4096 − 0) % 4096 = 0 instead of 4096.
        offset = (int)((4096 - Marshal.UnsafeAddrOfPinnedArrayElement(buffer, 0).ToInt64() % 4096) % 4096);
        // A bufferSize of 0 turns off FileStream's own buffering, so each Read goes straight into
        // the aligned caller buffer.
        return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 0,
            FileOptions.SequentialScan | (FileOptions)0x20000000);
    }

    /// <summary>
    /// Trial division by odd divisors up to √n. For example, 49 has lim = 7 and fails at j = 7,
    /// while 2 is handled before the even check.
    /// </summary>
    private static bool IsPrime(int n)
    {
        if (n < 2) return false;
        if (n == 2) return true;
        if (n % 2 == 0) return false;
        int lim = (int)Math.Sqrt(n);
        for (int j = 3; j <= lim; j += 2)
            if (n % j == 0) return false;
        return true;
    }

    // =========================================================================
    //  FREE MODE — single-sweep, shorter runs, same scoring
    // =========================================================================
    private FreeResult FreeCpu()
    {
        // Counted in primes found, not loop passes, so each sweep over 2..7999 adds the same fixed
        // count to a thread's total.
        string cpu = GetCpuName();
        int threads = Environment.ProcessorCount;

        const double workerSeconds = 2.5;
        // Warm the prime table/JIT paths before threads are released.
        for (int i = 2; i < 5_000; i++) IsPrime(i);
        // Clears gen-0 garbage before timing so that a collection is less likely to land inside
        // the measured window.
        GC.Collect(0, GCCollectionMode.Forced, false);

        // Per-thread ops stored lock-free so the background sampler
        // can read them without contending with the hot loop.
        var ops = new long[threads];
        // Synchronised start — all threads begin together.
        using var gate = new ManualResetEventSlim(false);
        // Deterministic completion signal.
        using var done = new CountdownEvent(threads);

        // One dedicated thread per logical processor. Each one blocks on the gate, so no thread
        // gets a head start while the others are still being created.
        for (int t = 0; t < threads; t++)
        {
            int idx = t;
            // Each thread publishes its count after every sweep, so live samples follow the run.
            new Thread(() =>
            {
                gate.Wait();
                var sw = Stopwatch.StartNew();
                long n = 0;
                while (sw.Elapsed.TotalSeconds < workerSeconds)
                {
                    for (int i = 2; i < 8_000; i++)
                        if (IsPrime(i)) n++;
                    // A 64-bit value published atomically, so the sampler's Interlocked.Read never
                    // sees a torn count.
                    Interlocked.Exchange(ref ops[idx], n);
                }
                done.Signal();
            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();
        }

        // Releases every worker at once and starts the run.
        gate.Set();

        var swPoll = Stopwatch.StartNew();
        while (!done.IsSet)
        {
            Thread.Sleep(200);
            double intervalS = swPoll.Elapsed.TotalSeconds;
            // The first 200 ms tick is skipped. Later samples divide the cumulative total by the
            // time since release and by the thread count, which gives per-thread Mops/s.
            if (intervalS > 0.3)
            {
                long total = 0;
                for (int t = 0; t < threads; t++) total += Interlocked.Read(in ops[t]);
                PushLiveValue(total / intervalS / threads / 1e6);
            }
        }
        // After the countdown reaches zero every worker has published its final count, so the
        // plain reads below see the totals.
        done.Wait();

        long totalOps = 0;
        for (int t = 0; t < threads; t++) totalOps += ops[t];

        // Divides by the fixed 2.5 s, not by each thread's measured time. Example: 60M primes on 8
        // threads gives 3M per thread per second, a multi figure of 24 Mops/s and a score of 20 +
        // 1.5/10.5 × 80 ≈ 31.
        double opsPerThread = (double)totalOps / threads / workerSeconds;
        double multiMops  = totalOps / workerSeconds / 1e6;
        // A short single-thread pass after the workers finish is the reference for the scaling
        // efficiency.
        var singleSw = Stopwatch.StartNew();
        long singleOps = 0;
        while (singleSw.Elapsed.TotalSeconds < 0.5)
            for (int i = 2; i < 8_000; i++) if (IsPrime(i)) singleOps++;
        double singleMops = singleOps / singleSw.Elapsed.TotalSeconds / 1e6;
        // Multi-thread throughput as a percentage of perfect scaling. Example: 24 Mops/s multi
        // against 3.5 × 8 = 28 gives 86%. If the single pass measured nothing, it reports 100.
        double efficiency = singleMops > 0 ? multiMops / (singleMops * threads) * 100 : 100;

        // 1.5M ops/thread/s maps to 20; 12M maps to 100.
        int score = NormalizeScore((long)opsPerThread, 1_500_000L, 12_000_000L);

        string advice = score >= 75 ? "✓ Great CPU! Your processor won't be the bottleneck in games."
                      : score >= 50 ? "💡 Set your Power Plan to High Performance for a free boost."
                                    : "⚠ CPU underperforming. Check temps and power plan.";

        return new FreeResult(score,
            $"{cpu}\n{threads} threads  ·  Multi: {multiMops:F1} Mops/s  ·  Single: {singleMops:F2} Mops/s  ·  Efficiency: {efficiency:F0}%",
            advice);
    }

    private FreeResult FreeRam()
    {
        long totalRam = GetTotalRamMb();
        int bufMb = FreeRamBufferMb;
        // Multiplied in int, so bufMb × 1,048,576 must stay within int range.
        var src = new byte[bufMb * 1024 * 1024];
        var swWrite = Stopwatch.StartNew();
        // A byte-by-byte write through the whole buffer. A live value is pushed once per MiB,
        // dividing the whole buffer size by the time elapsed so far.
        for (int i = 0; i < src.Length; i++)
        {
            src[i] = (byte)(i & 0xFF);
            if (i % 1_048_576 == 0) PushLiveValue(bufMb / Math.Max(0.001, swWrite.Elapsed.TotalSeconds));
        }
        swWrite.Stop();
        double writeMbs = bufMb / swWrite.Elapsed.TotalSeconds;

        var dst = new byte[bufMb * 1024 * 1024];
        var swCopy = Stopwatch.StartNew();
        // The copy is one bulk call, so the only live value for it is pushed after it finishes.
        Buffer.BlockCopy(src, 0, dst, 0, src.Length);
        swCopy.Stop();
        double copyMbs = bufMb / swCopy.Elapsed.TotalSeconds;
        PushLiveValue(copyMbs);

        long sum = 0;
        var swRead = Stopwatch.StartNew();
        // Reads one byte every 64, so the loop makes one access per 64-byte step instead of per
        // byte. The sum gives each read a use.
        for (int i = 0; i < dst.Length; i += 64)
        {
            sum += dst[i];
            if (i % 1_048_576 == 0) PushLiveValue(bufMb / Math.Max(0.001, swRead.Elapsed.TotalSeconds));
        }
        swRead.Stop();
        double readMbs = bufMb / swRead.Elapsed.TotalSeconds;

        double avgMbs = (writeMbs + copyMbs + readMbs) / 3.0;
        // Example: an average of 12,000 MB/s scores 20 + 10,000/20,000 × 80 = 60 and falls in the
        // "DDR4 mid" tier.
        int score = NormalizeScore((long)avgMbs, 2_000, 22_000);
        string tier = avgMbs > 40_000 ? "DDR5 ultra" : avgMbs > 20_000 ? "DDR5 / fast DDR4" :
                      avgMbs > 10_000 ? "DDR4 mid" : avgMbs > 5_000 ? "DDR4 standard" : "Slow / single-ch";
        // Integer division rounds down to whole GB, for example 16,384 MB gives 16. An unknown
        // size of 0 falls back to the plain label.
        string ramLabel = totalRam > 0 ? $"{totalRam / 1024} GB RAM" : "RAM";

        string advice = score >= 75 ? "✓ Fast RAM! Texture streaming will be snappy."
                      : score >= 50 ? "💡 Enable XMP or EXPO in BIOS for a free gain."
                                    : "⚠ Low bandwidth. Enable XMP/EXPO and check dual-channel.";

        return new FreeResult(score,
            $"{ramLabel}  ·  Write: {writeMbs:F0} MB/s  ·  Copy: {copyMbs:F0} MB/s  ·  Read: {readMbs:F0} MB/s  ·  Tier: {tier}",
            advice);
    }

    private FreeResult FreeDisk()
    {
        // A GUID in the name gives each run its own temp file. The finally block deletes it on
        // success and on failure.
        string tmpPath = Path.Combine(Path.GetTempPath(), "bfps_f_" + Guid.NewGuid().ToString("N") + ".bin");
        try
        {
            // 256 MB test file
            const int fileMb = ProRamBufferMb;
            int blockBytes = 4 * 1024 * 1024; // 4 MB blocks for SSD-optimal stream
            var block = new byte[blockBytes];
            // A fixed seed makes the block's contents the same on every run.
            new Random(42).NextBytes(block);

            var swWrite = Stopwatch.StartNew();
            using (var fs = new FileStream(tmpPath, FileMode.Create, FileAccess.Write,
                       FileShare.None, blockBytes, FileOptions.SequentialScan))
            {
                // Writes the same 4 MB block 64 times, 256 MB in all.
                for (int i = 0; i < 64; i++)   // 64 x 4 MB = 256 MB
                {
                    fs.Write(block, 0, blockBytes);
                    // (i + 1) × 4 MB have been written after block i.
                    PushLiveValue((i + 1) * 4.0 / Math.Max(0.001, swWrite.Elapsed.TotalSeconds));
                }

                // Flushing to disk makes the write time include the device write and not only the
                // copy into the OS cache.
                fs.Flush(true);
            }
            swWrite.Stop();

            var swRead = Stopwatch.StartNew();
            // The read bypasses the OS cache just filled by the write, which would push read
            // speed well above the device's own rate.
            using (var fs = OpenUncachedRead(tmpPath, blockBytes, out var readBuf, out int readOffset))
            {
                int read;
                // Position counts bytes read so far, so each live value is the MB/s up to that
                // point. The loop ends when Read returns 0 at end of file.
                while ((read = fs.Read(readBuf, readOffset, blockBytes)) > 0)
                    PushLiveValue(fs.Position / 1048576.0 / Math.Max(0.001, swRead.Elapsed.TotalSeconds));
            }
            swRead.Stop();

            // Both rates divide fileMb, not the bytes actually moved, by the elapsed time.
            double writeMbs = fileMb / swWrite.Elapsed.TotalSeconds;
            double readMbs  = fileMb / swRead.Elapsed.TotalSeconds;
            double avgMbs   = (writeMbs + readMbs) / 2.0;

            // Example: an average of 1,000 MB/s scores 20 + 920/4,920 × 80 ≈ 35, is labelled "NVMe
            // / SATA SSD", and gets the BIOS advice, because the score is under 75 but the average
            // is not under 200.
            int score = NormalizeScore((long)avgMbs, 80, 5_000);
            string diskType = avgMbs >= 2_000 ? "NVMe SSD (fast)" :
                              avgMbs >= 400   ? "NVMe / SATA SSD" :
                              avgMbs >= 100   ? "SATA SSD / slow NVMe" : "HDD (mechanical)";

            // The score test comes first, so fast drives get praise before the HDD check on avgMbs
            // is reached.
            string advice = score >= 75 ? "✓ Fast storage! Games will load quickly."
                          : avgMbs < 200 ? "⚠ HDD-like speed. Any SSD will transform loading times."
                                         : "💡 Check BIOS/storage mode and drive health.";

            return new FreeResult(score,
                $"{diskType}  ·  Write: {writeMbs:F0} MB/s  ·  Read: {readMbs:F0} MB/s  ·  Avg: {avgMbs:F0} MB/s",
                advice);
        }
        finally
        {
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
        }
    }

    private FreeResult FreeResp()
    {
        // Scheduler proxy: small deterministic workloads, lower elapsed time is better.
        PushLiveValue(0);
        var sw1 = Stopwatch.StartNew();
        // A fully descending input, so the sort always starts from the same worst-ordered data.
        var arr = Enumerable.Range(1, 200_000).Reverse().ToArray();
        Array.Sort(arr);
        sw1.Stop();
        PushLiveValue(sw1.Elapsed.TotalMilliseconds);

        // Time-to-first-output proxy
        var sw2 = Stopwatch.StartNew();
        // The hash is thrown away; only the time to build and hash the joined string is measured.
        string.Join(",", arr.Take(3_000)).GetHashCode();
        sw2.Stop();
        PushLiveValue(sw2.Elapsed.TotalMilliseconds);

        // Handle table touch
        var sw3 = Stopwatch.StartNew();
        var dict = new Dictionary<int, int>(100_000);
        // Capacity is preset to the element count, so the timing covers inserts without growth
        // rehashes.
        for (int i = 0; i < 100_000; i++) dict[i] = i * i;
        sw3.Stop();
        PushLiveValue(sw3.Elapsed.TotalMilliseconds);

        // Memory pressure burst
        var sw4 = Stopwatch.StartNew();
        var list = new List<double>(100_000);
        for (int i = 0; i < 100_000; i++) list.Add(Math.Sin(i * 0.001));
        list.Sort();
        sw4.Stop();
        PushLiveValue(sw4.Elapsed.TotalMilliseconds);

        // GC pressure proxy: small object churn + forced Gen0 collection
        var sw5 = Stopwatch.StartNew();
        for (int i = 0; i < 5_000; i++)
        {
            var junk = new byte[1024];
            junk[0] = (byte)i; // keep JIT from eliding
        }
        // The forced gen-0 collection is inside the fifth timer, so the timing covers reclaiming
        // the churned arrays as well as allocating them.
        GC.Collect(0, GCCollectionMode.Forced, false);
        sw5.Stop();
        PushLiveValue(sw5.Elapsed.TotalMilliseconds);

        // The score uses only the sum of the five stage times, so a single slow stage can pull the
        // total down by itself.
        double totalMs = sw1.Elapsed.TotalMilliseconds + sw2.Elapsed.TotalMilliseconds +
                         sw3.Elapsed.TotalMilliseconds + sw4.Elapsed.TotalMilliseconds +
                         sw5.Elapsed.TotalMilliseconds;

        // 25ms is excellent, 900ms is poor.
        int score = NormalizeInverse(totalMs, 25, 900);

        string advice = score >= 75 ? "✓ System is snappy. OS scheduler is behaving well."
                      : score >= 50 ? "💡 Reduce background load and apply your gaming profile."
                                    : "⚠ System sluggish. Close background apps and optimise scheduler/power settings.";

        return new FreeResult(score,
            $"Sort: {sw1.Elapsed.TotalMilliseconds:F0}ms  ·  Hash: {sw2.Elapsed.TotalMilliseconds:F0}ms  ·  Alloc: {sw3.Elapsed.TotalMilliseconds:F0}ms  ·  FP: {sw4.Elapsed.TotalMilliseconds:F0}ms  ·  Total: {totalMs:F0}ms",
            advice);
    }

    // =========================================================================
    //  PRO MODE — longer runs, sustained sampling, dedicated advice per metric
    // =========================================================================
    private ProTestResult ExecProTest(string name) => name switch
    {
        "NavCpuMulti"    => ProCpuMulti(),
        "NavCpuSingle"   => ProCpuSingle(),
        "NavCpuInstr"    => ProCpuInstrMix(),
        "NavRamBandwidth"=> ProRamBandwidth(),
        "NavRamLatency"  => ProRamLatency(),
        "NavDiskSeq"     => ProDiskSeq(),
        "NavDiskRandom"  => ProDiskRandom(),
        "NavTimerRes"    => ProTimerResolution(),
        "NavDpcLatency"  => ProDpcLatency(),
        "NavSysResp"     => ProSysResp(),
        "NavGpu"         => ProGpuInfo(),
        "NavNetwork"     => ProNetworkLatency(),
        _ => new ProTestResult { Score = 0, RunAt = DateTime.Now, Advice = "Unknown test.", GamingImpact = "--" }
    };

    private ProTestResult ProCpuMulti()
    {
        string cpu = GetCpuName();
        int threads = Environment.ProcessorCount;
        // This is the same gated worker design as FreeCpu, with a 3 s window and a wider 2..9999
        // sweep, so its counts cannot be compared directly with the free test.
        const double workerSeconds = 3.0;
        // Warm the prime table/JIT paths before timing begins
        for (int i = 2; i < 5_000; i++) IsPrime(i);
        GC.Collect(0, GCCollectionMode.Forced, false);

        // Per-thread ops stored separately (no shared counter contention).
        // Background sampler aggregates every 200ms → smooth live Mops/s.
        var multiOps = new long[threads];
        using var gate = new ManualResetEventSlim(false);
        using var done = new CountdownEvent(threads);

        for (int t = 0; t < threads; t++)
        {
            int idx = t;
            new Thread(() =>
            {
                gate.Wait();
                var sw = Stopwatch.StartNew();
                long n = 0;
                while (sw.Elapsed.TotalSeconds < workerSeconds)
                {
                    for (int i = 2; i < 10_000; i++)
                        if (IsPrime(i)) n++;
                    // Published after every sweep, as in the free test, for the live sampler.
                    Interlocked.Exchange(ref multiOps[idx], n);
                }
                done.Signal();
            }) { IsBackground = true, Priority = ThreadPriority.AboveNormal }.Start();
        }

        gate.Set();

        var swPoll = Stopwatch.StartNew();
        // As in FreeCpu, the sampler waits until more than 0.3 s have passed. It then reports the
        // cumulative per-thread rate every 200 ms.
        while (!done.IsSet)
        {
            Thread.Sleep(200);
            double intervalS = swPoll.Elapsed.TotalSeconds;
            if (intervalS > 0.3)
            {
                long total = 0;
                for (int t = 0; t < threads; t++) total += Interlocked.Read(in multiOps[t]);
                PushLiveValue(total / intervalS / threads / 1e6);
            }
        }
        done.Wait();

        long grandTotal = 0;
        for (int t = 0; t < threads; t++) grandTotal += multiOps[t];

        // Single-thread reference (1.2s)
        var singleSw = Stopwatch.StartNew();
        long singleOps = 0;
        // Measured after the threads finish, on an otherwise idle worker, so it gives a real
        // single-thread reference.
        while (singleSw.Elapsed.TotalSeconds < 1.2)
            for (int i = 2; i < 10_000; i++) if (IsPrime(i)) singleOps++;
        singleSw.Stop();

        double multiMops  = grandTotal / workerSeconds / 1e6;
        double singleMops = singleOps / singleSw.Elapsed.TotalSeconds / 1e6;
        // Math.Max guards the division. perThread / singleMops is the same measure as the free
        // test's multi / (single × threads). Example: 32 Mops/s on 8 threads against 4.5 single
        // gives 4 / 4.5 = 89%.
        double perThread  = multiMops / Math.Max(1, threads);
        double efficiency = singleMops > 0 ? perThread / singleMops * 100 : 100;

        // Score on per-thread ops per second.
        int score = NormalizeScore((long)(grandTotal / workerSeconds / threads), 1_500_000L, 13_000_000L);
        string tier = GetTierName(score);
        string advice = score >= 75 ? "Fantastic multi-core! Worker threads for physics, AI and streaming are comfortable."
                      : score >= 50 ? "Decent. Use High Performance power plan and close heavy background tasks."
                                    : "Below expectations. Check thermals and make sure the CPU is not power-limited.";

        return new ProTestResult
        {
            Score = score,
            RunAt = DateTime.Now,
            M1L = "Multi-thread (Mops/s)", M1V = $"{multiMops:F1}",
            M2L = "Single-thread (Mops/s)", M2V = $"{singleMops:F2}",
            M3L = "Per-thread (Mops/s)", M3V = $"{perThread:F2}",
            M4L = "Thread count", M4V = $"{threads}",
            M5L = "Scaling efficiency", M5V = $"{efficiency:F0}%",
            M6L = "CPU", M6V = cpu.Length > 32 ? cpu[..32] + "…" : cpu,
            GamingImpact = score >= 75 ? "Excellent — worker threads won't bottleneck" :
                           score >= 50 ? "Good for most titles" : "Low — physics/streaming may stutter",
            Advice = advice
        };
    }

    private ProTestResult ProCpuSingle()
    {
        string cpu = GetCpuName();
        // Warm up, then take best of 3 short runs for stable single-core reading
        for (int i = 2; i < 5_000; i++) IsPrime(i);
        GC.Collect(0, GCCollectionMode.Forced, false);

        // bestS starts at the nominal run length, so the rate below still has a nonzero divisor if
        // no run counts anything.
        long bestOps = 0;
        double bestS = 1.2;
        for (int run = 0; run < 3; run++)
        {
            long ops = 0;
            var sw = Stopwatch.StartNew();
            while (sw.Elapsed.TotalSeconds < 1.2)
            {
                for (int i = 2; i < 10_000; i++) if (IsPrime(i)) ops++;
                PushLiveValue(ops / Math.Max(0.001, sw.Elapsed.TotalSeconds) / 1e6);
            }
            // Keeps the count and the measured duration from the same run, so the rate is taken
            // from the single best run and not mixed across runs.
            if (ops > bestOps) { bestOps = ops; bestS = sw.Elapsed.TotalSeconds; }
        }
        // Example: a best run of 9.6M primes in 1.2 s gives 8M/s, which lands in the "4.5–5 GHz"
        // class with a score of 20 + 6.5/11.5 × 80 ≈ 65.
        long mops    = (long)(bestOps / bestS);
        double mopsM = mops / 1e6;
        int score    = NormalizeScore(mops, 1_500_000L, 13_000_000L);
        string freqEst = mopsM > 10 ? "5+ GHz class" : mopsM > 7 ? "4.5–5 GHz" :
                         mopsM > 5  ? "4–4.5 GHz"    : mopsM > 3 ? "3.5–4 GHz" : "< 3.5 GHz";
        string advice = score >= 75 ? "Excellent single-core! Great for input lag and 1% lows."
                      : score >= 50 ? "Good. High Performance plan and lighter background load can still help."
                                    : "Single-core is crucial for gaming feel. Check power plan, XMP/EXPO and temperatures.";

        return new ProTestResult
        {
            Score = score,
            RunAt = DateTime.Now,
            M1L = "Single-core (Mops/s)", M1V = $"{mopsM:F2}",
            M2L = "Best of 3 runs", M2V = $"{bestOps:N0} ops",
            M3L = "Freq class estimate", M3V = freqEst,
            M4L = "Test duration", M4V = $"{bestS * 3:F1}s total",
            M5L = "CPU", M5V = cpu.Length > 32 ? cpu[..32] + "…" : cpu,
            M6L = "Grade", M6V = $"{GetGrade(score)}  {GetTierName(score)}",
            GamingImpact = score >= 75 ? "Critical ✓ — low input lag, smooth 1% lows" :
                           score >= 50 ? "Good for most games" : "⚠ Below average — affects all games",
            Advice = advice
        };
    }

    private ProTestResult ProCpuInstrMix()
    {
        for (int i = 2; i < 5_000; i++) IsPrime(i);
        GC.Collect(0, GCCollectionMode.Forced, false);

        // FP + branch + memory blend (sustained 2.5s)
        var sw = Stopwatch.StartNew();
        double fp = 0; long state = 0; int branches = 0;
        // The 8 MB scratch buffer is filled from a fixed seed, so every run touches the same
        // starting data.
        var scratch = new byte[8 * 1024 * 1024];
        new Random(1).NextBytes(scratch);
        long iters = 0;
        while (sw.Elapsed.TotalSeconds < 2.5)
        {
            for (int i = 0; i < 1000; i++)
            {
                // FP
                fp = fp + Math.Sin(i * 0.001 + fp * 0.0001) * Math.Cos(i * 0.002);
                fp = fp + Math.Sqrt(Math.Abs(fp) + 1.0);
                // Integer / branch
                state = state * 6_364_136_223_846_793_005L + 1_442_695_040_888_963_407L;
                if ((state & 7L) == 0) branches++;
                // Subtracting 500 whenever fp passes 1,000 keeps the accumulator bounded, so the
                // FP work does not run off to infinity.
                if (fp > 1_000) fp -= 500;
                // Light memory touch
                long idx = Math.Abs(state) % scratch.Length;
                fp += scratch[idx] * 0.0001;       // read
                scratch[idx] = (byte)(state & 0xFF);   // write
            }
            iters += 1_000;
            PushLiveValue(iters / Math.Max(0.001, sw.Elapsed.TotalSeconds) / 1e6);
        }
        sw.Stop();
        double elapsed = sw.Elapsed.TotalSeconds;
        // One inner pass counts as one iteration. Example: 25M iterations in 2.5 s gives 10M/s and
        // a score of 20 + 7/17 × 80 ≈ 53.
        double mops = iters / elapsed;       // iterations/s blended
        double mopsM = mops / 1e6;
        int score = NormalizeScore((long)mops, 3_000_000L, 20_000_000L);

        return new ProTestResult
        {
            Score = score,
            RunAt = DateTime.Now,
            M1L = "Throughput (M iter/s)", M1V = $"{mopsM:F2}",
            M2L = "FP accumulator", M2V = $"{fp:F2}",
            M3L = "Branch count", M3V = $"{branches:N0}",
            M4L = "Total iterations", M4V = $"{iters:N0}",
            M5L = "Duration", M5V = $"{elapsed:F2}s",
            M6L = "Grade", M6V = $"{GetGrade(score)}  {GetTierName(score)}",
            GamingImpact = score >= 75 ? "Physics, AI and game logic at full speed" :
                           score >= 50 ? "Good for most games" : "Complex game logic may bottleneck",
            Advice = score >= 75 ? "CPU handles blended workloads with ease."
                 : score >= 50 ? "Solid. Faster RAM and less background load can help."
                               : "Check thermals, power plan and RAM configuration."
        };
    }

    private ProTestResult ProRamBandwidth()
    {
        long totalRam = GetTotalRamMb();
        // Same write, copy and read sequence as FreeRam, with the pro buffer size and a wider
        // 3,000–28,000 MB/s scoring range.
        int bufMb = ProRamBufferMb;
        var src = new byte[bufMb * 1024 * 1024];
        var sw = Stopwatch.StartNew();
        for (int i = 0; i < src.Length; i++)
        {
            src[i] = (byte)(i & 0xFF);
            if (i % 1_048_576 == 0) PushLiveValue(bufMb / Math.Max(0.001, sw.Elapsed.TotalSeconds));
        }
        sw.Stop();
        double writeMbs = bufMb / sw.Elapsed.TotalSeconds;

        var dst = new byte[bufMb * 1024 * 1024];
        var swc = Stopwatch.StartNew();
        Buffer.BlockCopy(src, 0, dst, 0, src.Length);
        swc.Stop();
        double copyMbs = bufMb / swc.Elapsed.TotalSeconds;
        PushLiveValue(copyMbs);

        long sum = 0;
        var swr = Stopwatch.StartNew();
        for (int i = 0; i < dst.Length; i += 64)
        {
            sum += dst[i];
            if (i % 1_048_576 == 0) PushLiveValue(bufMb / Math.Max(0.001, swr.Elapsed.TotalSeconds));
        }
        swr.Stop();
        double readMbs = bufMb / swr.Elapsed.TotalSeconds;

        double avgMbs = (writeMbs + copyMbs + readMbs) / 3.0;
        // Example: an average of 15,500 MB/s scores 20 + 12,500/25,000 × 80 = 60 and, being just
        // over 15,000, is labelled "DDR4-3600+ (XMP)".
        int score = NormalizeScore((long)avgMbs, 3_000, 28_000);
        string ramLabel = totalRam > 0 ? $"{totalRam / 1024} GB" : "RAM";
        string tier = avgMbs > 50_000 ? "DDR5-6000+ / LPDDR5" : avgMbs > 25_000 ? "DDR5 standard" :
                      avgMbs > 15_000 ? "DDR4-3600+ (XMP)" : avgMbs > 8_000 ? "DDR4-2400–3200" :
                      avgMbs > 4_000  ? "DDR4 base" : "Very slow / no XMP";

        string advice = score >= 75 ? "Excellent bandwidth! Likely good dual-channel memory."
                      : score >= 50 ? "Enable XMP/EXPO and verify dual-channel slots."
                                    : "Most likely XMP/EXPO not enabled or RAM is poorly configured.";

        return new ProTestResult
        {
            Score = score,
            RunAt = DateTime.Now,
            M1L = "Write (MB/s)", M1V = $"{writeMbs:F0}",
            M2L = "Copy (MB/s)", M2V = $"{copyMbs:F0}",
            M3L = "Read (MB/s)", M3V = $"{readMbs:F0}",
            M4L = "Average (MB/s)", M4V = $"{avgMbs:F0}",
            M5L = "Installed", M5V = $"{ramLabel}",
            M6L = "Tier", M6V = tier,
            GamingImpact = score >= 75 ? "Fast texture streaming, no pop-in" :
                           score >= 50 ? "Adequate" : "⚠ Texture pop-in possible in open-world titles",
            Advice = advice
        };
    }

    private ProTestResult ProRamLatency()
    {
        // Byte sizes of 4, 32 and 128 MiB. Each is turned into a table of sizes[s] / 4 int
        // entries.
        int[] sizes = { 4 * 1024 * 1024, 32 * 1024 * 1024, 128 * 1024 * 1024 };
        double[] ns = new double[3];
        // A fixed seed makes each size's shuffle, and so its hop sequence, the same on every run.
        var rng = new Random(42);

        for (int s = 0; s < 3; s++)
        {
            var order = Enumerable.Range(0, sizes[s] / 4).ToArray();
            // A Fisher–Yates shuffle turns the identity table into a random permutation, so the
            // next index cannot be predicted from the current one.
            for (int i = order.Length - 1; i > 0; i--)
            {
                int j = rng.Next(i + 1);
                (order[i], order[j]) = (order[j], order[i]);
            }
            var sw = Stopwatch.StartNew();
            int idx = 0;
            // The 500,000 dependent loads are timed together. The live value is pushed once the
            // chase is done, so it adds nothing to the hops.
            for (int i = 0; i < 500_000; i++)
            {
                // Each load's address comes from the previous load's result, so the hops run one
                // after another and the time per hop shows access latency. The modulus keeps the
                // index inside the table.
                idx = order[idx % order.Length];
            }
            sw.Stop();
            // Example: 500,000 hops in 30 ms gives 30,000,000 ns / 500,000 = 60 ns per hop.
            ns[s] = Nanos(sw.Elapsed) / 500_000.0;
            PushLiveValue(ns[s]);
            // Keeps the final index live, so the chase's result counts as used.
            GC.KeepAlive(idx);
        }

        // Only the 128 MiB figure is scored; the 4 MiB and 32 MiB results are shown for
        // comparison.
        double dramNs = ns[2];
        // Example: 70 ns scores 100 − 55/165 × 80 ≈ 73, which gives the "Good — DDR4 with XMP"
        // tier and the advice to enable XMP/EXPO, because 73 is below 75.
        int score = NormalizeInverse(dramNs, 15, 180);
        string tier = dramNs <= 40 ? "Excellent — fast DDR5 / tight DDR4" :
                      dramNs <= 70 ? "Good — DDR4 with XMP" :
                      dramNs <= 110 ? "Average — DDR4 stock" : "High — no XMP or single-channel";

        string advice = score >= 75 ? "Low memory latency! Great for 1% lows."
                      : score >= 50 ? "Enable XMP/EXPO first — biggest free gain."
                                    : "High latency usually means poor RAM speed/timings or wrong slot layout.";

        return new ProTestResult
        {
            Score = score,
            RunAt = DateTime.Now,
            M1L = "4 MB buffer (ns)", M1V = $"{ns[0]:F1}",
            M2L = "32 MB buffer (ns)", M2V = $"{ns[1]:F1}",
            M3L = "128 MB DRAM (ns)", M3V = $"{dramNs:F1}",
            M4L = "DRAM tier", M4V = tier,
            M5L = "Pattern", M5V = "Random pointer chase",
            M6L = "Grade", M6V = $"{GetGrade(score)}  {GetTierName(score)}",
            GamingImpact = score >= 75 ? "Fast CPU-RAM round trip — less micro-stutter" :
                           score >= 50 ? "Acceptable" : "⚠ High latency increases CPU stall time",
            Advice = advice
        };
    }
}
