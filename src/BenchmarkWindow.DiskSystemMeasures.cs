/*
 * Runs a set of storage, timer, scheduling, runtime, GPU and network measurements, and turns each
 * into a ProTestResult holding a score, six label/value metric pairs and banded gaming-impact and
 * advice text. While a test runs, it feeds intermediate readings to PushLiveValue. The two disk
 * tests write a uniquely named temporary file and delete it in a finally block, ignoring any error
 * from the delete. The static helpers at the end map the same twelve "Nav…" test keys to advice,
 * short names and descriptive metadata, so a new test key needs an entry in each switch.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;

namespace GalvaZa
{
    public partial class BenchmarkWindow : Window
    {
        /// <summary>
        /// Times a sequential write and then a sequential read of ProRamBufferMb megabytes through
        /// one temporary file, and scores the mean of the two rates. The write timer also covers
        /// creating the file and the final flush. The read timer also covers opening the file.
        /// </summary>
        private ProTestResult ProDiskSeq()
        {
            // A GUID in the name keeps parallel or repeated runs from sharing a file.
            string tmp = Path.Combine(Path.GetTempPath(), "bfps_seq_" + Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                // Only whole 4 MB chunks are written, so the loop runs size / 4 MB times.
                const int size = ProRamBufferMb * 1024 * 1024;
                var writeBuf = new byte[4 * 1024 * 1024];
                new Random(42).NextBytes(writeBuf);

                // The fixed seed gives the same buffer contents on every run.
                var ws = Stopwatch.StartNew();
                using (var fw = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, writeBuf.Length, FileOptions.SequentialScan))
                {
                    for (int i = 0; i < size / writeBuf.Length; i++)
                    {
                        fw.Write(writeBuf, 0, writeBuf.Length);
                        // (i + 1) chunks of 4 MB have been written so far. Max(0.001, …) keeps the
                        // divisor non-zero on the first pass. For example, 10 chunks after 0.1 s
                        // give 40 / 0.1 = 400 MB/s.
                        PushLiveValue((i + 1) * 4.0 / Math.Max(0.001, ws.Elapsed.TotalSeconds));
                    }
                    // Flush(true) pushes the data past the OS cache to the device, so the write
                    // time includes the real device work, not just copying into memory.
                    fw.Flush(true);
                }
                ws.Stop();

                var rs = Stopwatch.StartNew();
                // Read past the OS cache that the write just filled, so the device is timed.
                using (var fr = OpenUncachedRead(tmp, writeBuf.Length, out var readBuf, out int readOffset))
                {
                    // The loop ends when Read returns 0 at end of file, so every byte written is
                    // read back.
                    int readBytes;
                    // The live rate is the MB read so far over the elapsed time.
                    while ((readBytes = fr.Read(readBuf, readOffset, writeBuf.Length)) > 0)
                        PushLiveValue(fr.Position / 1048576.0 / Math.Max(0.001, rs.Elapsed.TotalSeconds));
                }
                rs.Stop();

                // Both rates assume that ProRamBufferMb megabytes moved. For example, 1024 MB in
                // 0.5 s gives 2048 MB/s.
                double writeMbps = ProRamBufferMb / ws.Elapsed.TotalSeconds;
                double readMbps = ProRamBufferMb / rs.Elapsed.TotalSeconds;
                double avgMbps = (writeMbps + readMbps) / 2.0;
                // Truncating to long drops the fraction before scoring against the 80–5500 MB/s
                // range.
                int score = NormalizeScore((long)avgMbps, 80, 5500);
                // The first threshold the average exceeds picks the label. An average of 2500 MB/s
                // is not above 4000 but is above 2000, so it yields "NVMe PCIe 3.0".
                string diskType = avgMbps > 4000 ? "NVMe PCIe 4.0/5.0" : avgMbps > 2000 ? "NVMe PCIe 3.0" : avgMbps > 400 ? "SATA SSD" : avgMbps > 100 ? "Slow SSD" : "HDD (mechanical)";

                // Both text fields use score bands of 75 and 50. Below 50, the advice splits again
                // on the raw average: under 200 MB/s gives the HDD message, anything else gives
                // the drive-health message.
                return new ProTestResult
                {
                    Score = score, RunAt = DateTime.Now,
                    M1L = "Write (MB/s)", M1V = writeMbps.ToString("F0"),
                    M2L = "Read (MB/s)", M2V = readMbps.ToString("F0"),
                    M3L = "Average (MB/s)", M3V = avgMbps.ToString("F0"),
                    M4L = "Detected type", M4V = diskType,
                    M5L = "Write time", M5V = ws.Elapsed.TotalSeconds.ToString("F2") + "s",
                    M6L = "Read time", M6V = rs.Elapsed.TotalSeconds.ToString("F2") + "s",
                    GamingImpact = score >= 75 ? "Fast load times + smooth level streaming" : score >= 50 ? "Decent loading times" : "⚠ Slow loads — HDD-class",
                    Advice = score >= 75 ? "Blazing fast! Great for loading and asset streaming." :
                             score >= 50 ? "Good SSD speed. Verify the drive is in the fastest supported slot." :
                             avgMbps < 200 ? "HDD-class speed. Moving games to an SSD is the best upgrade here." :
                             "Check drive health and interface mode."
                };
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Fills a 32 MB file with 4 KB blocks and times 1000 uncached 4 KB reads at random block
        /// offsets. It then reports throughput, the mean per-read latency and latency percentiles.
        /// </summary>
        private ProTestResult ProDiskRandom()
        {
            // The GUID keeps the name unique, as in the sequential test.
            string tmp = Path.Combine(Path.GetTempPath(), "bfps_rnd_" + Guid.NewGuid().ToString("N") + ".bin");
            try
            {
                var buf = new byte[4096];
                new Random(42).NextBytes(buf);
                // 32 MB holds 8192 blocks of 4 KB. That block count sets the range of the random
                // offsets below.
                long fileSize = 32 * 1024 * 1024;
                using (var fw = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    for (int i = 0; i < fileSize / 4096; i++) fw.Write(buf, 0, 4096);
                    // Flushed to the device, so the uncached reads below wait on no pending write.
                    fw.Flush(true);
                }

                // A fixed seed makes the sequence of offsets the same on every run, so results
                // from separate runs stay comparable.
                var rng = new Random(99);
                const int ops = 1000;
                var times = new double[ops];
                var sw = Stopwatch.StartNew();
                // The reads skip the OS cache that the write just filled, so the device is timed.
                using (var fr = OpenUncachedRead(tmp, 4096, out var readBuf, out int readOffset))
                    for (int i = 0; i < ops; i++)
                    {
                        // Offsets stay at most fileSize − 4096, so every read has a full 4 KB
                        // available. They fall on 4 KB boundaries, as uncached reads need.
                        long off = (long)(rng.NextDouble() * (fileSize / 4096)) * 4096;
                        // Each read is timed alone, covering both the seek and the read.
                        var t = Stopwatch.StartNew();
                        fr.Seek(off, SeekOrigin.Begin);
                        fr.Read(readBuf, readOffset, 4096);
                        t.Stop();
                        times[i] = t.Elapsed.TotalMilliseconds;
                        // i counts the reads finished before this one, so the first live value is
                        // 0.
                        PushLiveValue(i / Math.Max(0.001, sw.Elapsed.TotalSeconds));
                    }
                sw.Stop();

                // Sorting ascending lets the percentiles be read straight from fixed indices.
                Array.Sort(times);
                // IOPS uses the whole loop time, which includes timer and live-value overhead, so
                // it is not the same as 1000 divided by the sum of the per-read times. For
                // example, 1000 reads in 0.5 s give 2000 IOPS.
                double iops = ops / sw.Elapsed.TotalSeconds;
                double avgMs = times.Average();
                // With 1000 samples, P50 is times[500] and P99 is times[990].
                double p50 = times[ops / 2];
                double p99 = times[(int)(ops * 0.99)];
                int score = NormalizeScore((long)iops, 100, 120000);
                // 2000 IOPS falls above 200 and not above 5000, so it is labelled "Slow SSD".
                string tier = iops > 80000 ? "NVMe PCIe 4.0+" : iops > 30000 ? "NVMe PCIe 3.0" : iops > 5000 ? "SATA SSD" : iops > 200 ? "Slow SSD" : "HDD";

                return new ProTestResult
                {
                    Score = score, RunAt = DateTime.Now,
                    M1L = "4K IOPS", M1V = iops.ToString("F0"),
                    M2L = "Avg latency (ms)", M2V = avgMs.ToString("F2"),
                    M3L = "P50 (ms)", M3V = p50.ToString("F2"),
                    M4L = "P99 (ms)", M4V = p99.ToString("F2"),
                    M5L = "Ops / time", M5V = ops + " / " + sw.Elapsed.TotalMilliseconds.ToString("F0") + "ms",
                    M6L = "Drive tier", M6V = tier,
                    GamingImpact = score >= 75 ? "No zone-load stutter" : score >= 50 ? "Acceptable" : "⚠ Open-world zone stutters",
                    Advice = score >= 75 ? "Excellent random I/O! Great for open-world streaming." :
                             score >= 50 ? "Good. Faster NVMe can still reduce transition stutter." :
                             "Slow random I/O is a classic source of stutter entering new zones."
                };
            }
            finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Reads the current, minimum and maximum system timer resolution and times twenty
        /// Thread.Sleep(1) calls. Only the current resolution drives the score.
        /// </summary>
        private ProTestResult ProTimerResolution()
        {
            uint minT = 0, maxT = 0, curT = 0;
            // A failed or throwing query leaves the values at 0, and the fallbacks below then
            // apply.
            try { NtQueryTimerResolution(out minT, out maxT, out curT); } catch { }
            // Each value is treated as 100-ns units, so dividing by 10000 gives milliseconds. For
            // example, 5000 becomes 0.50 ms. A zero falls back to 15.6, 0.5 or 15.6 ms.
            double curMs  = curT > 0 ? curT / 10000.0 : 15.6;
            double minMs  = minT > 0 ? minT / 10000.0 : 0.5;
            double maxMs  = maxT > 0 ? maxT / 10000.0 : 15.6;

            // Each sample is the real time a 1 ms sleep took. That time depends on how often the
            // timer lets the thread wake.
            var sleepTimes = new double[20];
            for (int i = 0; i < 20; i++)
            {
                var sw = Stopwatch.StartNew();
                Thread.Sleep(1);
                sw.Stop();
                sleepTimes[i] = sw.Elapsed.TotalMilliseconds;
                PushLiveValue(sleepTimes[i]);
            }
            Array.Sort(sleepTimes);
            double sleepAvg = sleepTimes.Average();
            // Index 18 of 20 sorted samples is the second-largest, which the metric reports as
            // P99.
            double sleepP99 = sleepTimes[18];
            // Lower resolution scores higher. The range 0.4–15.7 ms puts the 15.6 ms fallback
            // close to the bottom.
            int score = NormalizeInverse(curMs, 0.4, 15.7);
            // The first rating cutoff is 0.6 ms, so a reading of about 0.5 ms still counts as
            // optimal.
            string rating = curMs <= 0.6 ? "Optimal (≤0.5ms)" :
                            curMs <= 1.5 ? "Good (≤1.5ms)" :
                            curMs <= 5.0 ? "Sub-optimal" : "Windows default (15.6ms)";

            return new ProTestResult
            {
                Score = score, RunAt = DateTime.Now,
                M1L = "Current resolution", M1V = curMs.ToString("F2") + " ms",
                M2L = "Minimum available", M2V = minMs.ToString("F2") + " ms",
                M3L = "Default (max)", M3V = maxMs.ToString("F2") + " ms",
                M4L = "Sleep(1ms) avg", M4V = sleepAvg.ToString("F2") + " ms",
                M5L = "Sleep(1ms) P99", M5V = sleepP99.ToString("F2") + " ms",
                M6L = "Status", M6V = rating,
                GamingImpact = score >= 75 ? "Fast thread wakeup — lower input lag" : score >= 50 ? "Some latency overhead" : "⚠ Significant hidden lag from coarse timer",
                Advice = score >= 80 ? "Timer is near minimum. Good for low input latency." :
                         score >= 50 ? "Better than default but not ideal. High Performance plan can help." :
                         "Default 15.6ms timer can hurt responsiveness. Tune power/timer behaviour."
            };
        }

        /// <summary>
        /// Measures scheduling jitter by repeatedly timing a fixed short spin. A sample that takes
        /// much longer than usual means the thread was held up by something else on the core.
        /// </summary>
        private ProTestResult ProDpcLatency()
        {
            const int n = 5000;
            var times = new double[n];
            var sw = Stopwatch.StartNew();
            // Times are kept in microseconds, which is milliseconds × 1000.
            double prev = sw.Elapsed.TotalMilliseconds * 1000;
            for (int i = 0; i < n; i++)
            {
                // The spin is a fixed unit of work. Each sample is the time from the previous
                // timestamp to this one, so an interruption shows up as one long sample.
                Thread.SpinWait(300);
                double cur = sw.Elapsed.TotalMilliseconds * 1000;
                times[i] = cur - prev;
                prev = cur;
                // Only samples 0, 100, 200 and so on are pushed, 50 in all, so the live display is
                // not flooded.
                if (i % 100 == 0) PushLiveValue(times[i]);
            }
            Array.Sort(times);
            double avg   = times.Average();
            // With 5000 samples, P95 is times[4750] and P99 is times[4950].
            double p95   = times[(int)(n * 0.95)];
            double p99   = times[(int)(n * 0.99)];
            // times[50] is the 1st percentile of 5000 samples, so this is the P99–P1 spread. For
            // example, a P99 of 30 µs and a P1 of 5 µs give a jitter of 25 µs.
            double jitter = p99 - times[50];
            // Less jitter scores higher, across a 4–800 µs range.
            int score = NormalizeInverse(jitter, 4, 800);
            string rating = score >= 75 ? "Clean — no problematic drivers" :
                            score >= 50 ? "Moderate spikes" : "High spikes — driver issue";

            return new ProTestResult
            {
                Score = score, RunAt = DateTime.Now,
                M1L = "Avg (µs)", M1V = avg.ToString("F1"),
                M2L = "P95 (µs)", M2V = p95.ToString("F1"),
                M3L = "P99 (µs)", M3V = p99.ToString("F1"),
                M4L = "Jitter P99–P1 (µs)", M4V = jitter.ToString("F1"),
                M5L = "Samples", M5V = n.ToString("N0"),
                M6L = "Status", M6V = rating,
                GamingImpact = score >= 75 ? "Consistent frames, clean audio" : score >= 50 ? "Occasional frame spikes" : "⚠ Micro-stutter + possible audio crackle",
                Advice = score >= 75 ? "Very low DPC jitter. Drivers look healthy." :
                         score >= 50 ? "Moderate spikes. LatencyMon can help identify the guilty driver." :
                         "High DPC latency often points to audio, Wi‑Fi or chipset driver problems."
            };
        }

        /// <summary>
        /// Times five small in-process workloads one after another and scores their summed time.
        /// The workloads are an integer sort, building a string, filling a dictionary, sorting
        /// floating-point values, and a burst of allocations followed by a collection.
        /// </summary>
        private ProTestResult ProSysResp()
        {
            // The opening 0 gives the live display a starting point before the first stage
            // finishes.
            PushLiveValue(0);
            var sw1 = Stopwatch.StartNew();
            // The timed stage includes building the descending array as well as sorting it into
            // ascending order.
            var nums = Enumerable.Range(1, 200000).Reverse().ToArray();
            Array.Sort(nums);
            sw1.Stop();
            PushLiveValue(sw1.Elapsed.TotalMilliseconds);

            var sw2 = Stopwatch.StartNew();
            // The hash value is discarded. The time measured is mostly formatting and joining the
            // 5000 numbers.
            string.Join(",", nums.Take(5000)).GetHashCode();
            sw2.Stop();
            PushLiveValue(sw2.Elapsed.TotalMilliseconds);

            var sw3 = Stopwatch.StartNew();
            // The capacity is set up front, so the timing covers inserts without growth of the
            // dictionary.
            var dict = new System.Collections.Generic.Dictionary<int, int>(100000);
            for (int i = 0; i < 100000; i++) dict[i] = i * i;
            sw3.Stop();
            PushLiveValue(sw3.Elapsed.TotalMilliseconds);

            var sw4 = Stopwatch.StartNew();
            var fl = new System.Collections.Generic.List<double>(100000);
            for (int i = 0; i < 100000; i++) fl.Add(Math.Sin(i * 0.001));
            fl.Sort();
            sw4.Stop();
            PushLiveValue(sw4.Elapsed.TotalMilliseconds);

            var sw5 = Stopwatch.StartNew();
            for (int i = 0; i < 5000; i++) { var b = new byte[1024]; b[0] = (byte)i; }
            // This forces a generation-0 collection, so collecting the 5000 short-lived 1 KB
            // arrays is part of the stage time.
            GC.Collect(0, GCCollectionMode.Forced, false);
            sw5.Stop();
            PushLiveValue(sw5.Elapsed.TotalMilliseconds);

            // The sum drives the score. For example, 10 + 2 + 5 + 8 + 3 = 28 ms lands near the
            // fast end of the 25–1000 ms range.
            double total = sw1.Elapsed.TotalMilliseconds + sw2.Elapsed.TotalMilliseconds +
                           sw3.Elapsed.TotalMilliseconds + sw4.Elapsed.TotalMilliseconds + sw5.Elapsed.TotalMilliseconds;
            int score = NormalizeInverse(total, 25, 1000);

            return new ProTestResult
            {
                Score = score, RunAt = DateTime.Now,
                M1L = "Sort 200k (ms)", M1V = sw1.Elapsed.TotalMilliseconds.ToString("F1"),
                M2L = "Hash (ms)", M2V = sw2.Elapsed.TotalMilliseconds.ToString("F1"),
                M3L = "Dict alloc (ms)", M3V = sw3.Elapsed.TotalMilliseconds.ToString("F1"),
                M4L = "FP sort (ms)", M4V = sw4.Elapsed.TotalMilliseconds.ToString("F1"),
                M5L = "GC pressure (ms)", M5V = sw5.Elapsed.TotalMilliseconds.ToString("F1"),
                M6L = "Total (ms)", M6V = total.ToString("F0"),
                GamingImpact = score >= 75 ? "Snappy UI and game logic" : score >= 50 ? "Normal" : "⚠ Sluggish — background congestion",
                Advice = score >= 75 ? "Excellent system responsiveness." :
                         score >= 50 ? "Decent. Lighter background load and tuned priorities can help." :
                         "Sluggish behaviour suggests too many background tasks or poor system tuning."
            };
        }

        /// <summary>
        /// Reads the name, driver version and memory size of the first video controller from WMI,
        /// plus two graphics-related registry values. It scores on memory size alone.
        /// </summary>
        private ProTestResult ProGpuInfo()
        {
            string gpu = "Unknown";
            string driver = "Unknown";
            string vram = "N/A";
            int vramMb = 0;
            try
            {
                using var s = new System.Management.ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                // Only the first controller WMI returns is used, because the loop breaks after it.
                foreach (System.Management.ManagementObject ob in s.Get())
                {
                    // A missing name or driver version shows as "Unknown".
                    gpu = ob["Name"]?.ToString()?.Trim() ?? "Unknown";
                    driver = ob["DriverVersion"]?.ToString() ?? "Unknown";
                    // AdapterRAM is taken only when it arrives as a non-zero uint. Any other type
                    // leaves vramMb at 0 unless the registry below has the size, and VRAM then
                    // shows as N/A.
                    if (ob["AdapterRAM"] is uint ram && ram > 0) vramMb = (int)(ram / (1024 * 1024));
                    // AdapterRAM is 32-bit and tops out near 4 GB, so the driver's 64-bit size
                    // in the adapter's registry key is used when it is there.
                    string driverKey = GetRegStr(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Enum\" + ob["PNPDeviceID"], "Driver");
                    // The adapter's "Driver" value names its subkey under Control\Class. A missing
                    // or non-numeric size fails TryParse, and the AdapterRAM figure then stands.
                    if (long.TryParse(GetRegStr(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Class\" + driverKey, "HardwareInformation.qwMemorySize"), out long qwRam) && qwRam > 0)
                        vramMb = (int)(qwRam / (1024 * 1024));
                    vram = vramMb > 0 ? vramMb + " MB" : "N/A";
                    break;
                }
            }
            catch { gpu = "WMI unavailable"; }
            // A GPU whose size could not be found reports 0.
            PushLiveValue(vramMb > 0 ? vramMb : 0);
            // A value of "2" shows as enabled. Any other value, or a missing value, shows as
            // disabled.
            string hwSched = GetRegStr(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
            // Only an explicit "0" shows as disabled. A missing value shows as enabled.
            string gameDvr = GetRegStr(@"HKEY_CURRENT_USER\System\GameConfigStore", "GameDVR_Enabled");

            // The score rises with memory between 2 GB and 16 GB. An 8192 MB card is labelled
            // "Good (8 GB)", gets the 1440p/4K impact text and gets the "Good VRAM" advice.
            int score = NormalizeScore(vramMb, 2048, 16384);

            // Names longer than 35 characters are cut to 35 and end in an ellipsis.
            return new ProTestResult
            {
                Score = score, RunAt = DateTime.Now,
                M1L = "GPU", M1V = gpu.Length > 35 ? gpu[..35] + "…" : gpu,
                M2L = "VRAM", M2V = vram,
                M3L = "Driver", M3V = driver,
                M4L = "HW GPU Scheduling", M4V = hwSched == "2" ? "✓ Enabled" : "✗ Disabled",
                M5L = "Game Bar/DVR", M5V = gameDvr == "0" ? "✓ Disabled" : "⚠ Enabled",
                M6L = "VRAM tier", M6V = vramMb >= 16384 ? "Ultra (16 GB+)" : vramMb >= 12288 ? "High (12 GB)" :
                         vramMb >= 8192 ? "Good (8 GB)" : vramMb >= 6144 ? "Mid (6 GB)" :
                         vramMb >= 4096 ? "Entry (4 GB)" : "Low (<4 GB)",
                GamingImpact = vramMb >= 8192 ? "Max textures at 1440p / 4K" : vramMb >= 4096 ? "Good for 1080p / 1440p" : "⚠ Reduce texture quality",
                Advice = vramMb >= 12288 ? "High-VRAM GPU — excellent headroom. Keep drivers updated." :
                         vramMb >= 6144 ? "Good VRAM. Enable HW GPU Scheduling and disable DVR/Game Bar." :
                         vramMb >= 4096 ? "Adequate for 1080p. Lower texture quality at higher resolutions." :
                         "Limited VRAM. Focus on medium textures and free system tweaks first."
            };
        }

        /// <summary>
        /// Sends six pings with a 1200 ms timeout to each of two public resolvers, 80 ms apart. It
        /// reports the mean, minimum, maximum, range and loss, and scores on mean plus half the
        /// range.
        /// </summary>
        private ProTestResult ProNetworkLatency()
        {
            string[] hosts = { "8.8.8.8", "1.1.1.1" };
            var pings = new List<double>();
            // minP starts at MaxValue so the first successful reply always replaces it.
            double minP = double.MaxValue, maxP = 0;
            int total = 0, recv = 0;
            foreach (string host in hosts)
            {
                try
                {
                    // If the Ping object cannot be created, that host adds nothing to total, so it
                    // does not count toward loss.
                    using var p = new System.Net.NetworkInformation.Ping();
                    for (int i = 0; i < 6; i++)
                    {
                        total++;
                        try
                        {
                            // A timeout, a non-success status or an exception still counts in
                            // total but not in recv, so it shows up as loss.
                            var r = p.Send(host, 1200);
                            if (r.Status == System.Net.NetworkInformation.IPStatus.Success)
                            {
                                double ms = r.RoundtripTime;
                                pings.Add(ms);
                                recv++;
                                if (ms < minP) minP = ms;
                                if (ms > maxP) maxP = ms;
                                PushLiveValue(ms);
                            }
                        }
                        catch { }
                        // The pause runs after every attempt, including failed ones.
                        Thread.Sleep(80);
                    }
                }
                catch { }
            }
            double avgMs  = pings.Any() ? pings.Average() : 0;
            // Jitter here is the full spread of the replies, max minus min. For example, replies
            // between 15 and 35 ms give 20.
            double jitter = pings.Count > 1 ? maxP - minP : 0;
            // For example, 9 replies out of 12 attempts give 25% loss. With no attempts at all,
            // loss reads 100%.
            double loss   = total > 0 ? ((double)(total - recv) / total) * 100 : 100;
            // With no replies the score is 0. Otherwise a mean of 20 ms with a jitter of 20 ms
            // scores the input 20 + 10 = 30 against the 5–200 ms range.
            int score = recv == 0 ? 0 : NormalizeInverse(avgMs + jitter * 0.5, 5, 200);

            return new ProTestResult
            {
                Score = score, RunAt = DateTime.Now,
                M1L = "Avg ping (ms)", M1V = recv > 0 ? avgMs.ToString("F1") : "Timeout",
                M2L = "Min (ms)",  M2V = recv > 0 ? minP.ToString("F0") : "--",
                M3L = "Max (ms)",  M3V = recv > 0 ? maxP.ToString("F0") : "--",
                M4L = "Jitter (ms)", M4V = recv > 0 ? jitter.ToString("F0") : "--",
                M5L = "Packet loss", M5V = loss.ToString("F0") + "%",
                M6L = "Targets", M6V = string.Join(", ", hosts),
                GamingImpact = score >= 75 ? "Low ping — competitive ready" : score >= 50 ? "Playable for most online games" : "⚠ High ping / jitter",
                Advice = recv == 0 ? "No response. Check connection or firewall." :
                         score >= 75 ? "Great latency and stability." :
                         score >= 50 ? "Average. Wired Ethernet can reduce variability a lot." :
                         "High latency/jitter. Avoid Wi‑Fi interference and background downloads."
            };
        }

        /// <summary>
        /// Returns one line of advice for a test key and its score, using the same 75 cutoff as the
        /// tests' impact text.
        /// </summary>
        private static string GetBottleneckAdvice(string testKey, int score)
        {
            // At 75 or above, every key gets the same praise line, built from its short name.
            if (score >= 75) return "✓ " + GetTestShortName(testKey) + " is performing well — no action needed.";
            // Below 75, each of the twelve known keys has its own hint, and any other key gets a
            // generic line that carries the score.
            return testKey switch
            {
                "NavTimerRes" => "Timer Resolution (" + score + "/100): tune power/timer behaviour to reduce hidden latency.",
                "NavDpcLatency" => "DPC Jitter (" + score + "/100): check audio, Wi‑Fi and chipset drivers — they often cause spikes.",
                "NavRamLatency" => "RAM Latency (" + score + "/100): enable XMP/EXPO and verify dual-channel memory slots.",
                "NavRamBandwidth" => "RAM Bandwidth (" + score + "/100): enable XMP/EXPO and check RAM slot layout.",
                "NavCpuSingle" => "CPU Single-Core (" + score + "/100): high performance plan, good cooling and less background load help.",
                "NavCpuMulti" => "CPU Multi-Core (" + score + "/100): close background apps and check CPU thermals.",
                "NavDiskSeq" => "Storage Sequential (" + score + "/100): moving games to SSD/NVMe will noticeably improve load times.",
                "NavDiskRandom" => "Storage Random 4K (" + score + "/100): random I/O is often the source of open-world streaming stutter.",
                "NavSysResp" => "System Responsiveness (" + score + "/100): reduce background congestion and tune scheduler/power settings.",
                "NavGpu" => "GPU (" + score + "/100): enable HW GPU Scheduling and keep drivers current.",
                "NavNetwork" => "Network (" + score + "/100): Ethernet and fewer background downloads will help online stability.",
                "NavCpuInstr" => "CPU Instruction Mix (" + score + "/100): check thermals and memory configuration.",
                _ => "Score " + score + "/100 — apply AlsaNo optimizations for improvement."
            };
        }

        /// <summary>
        /// Any key not listed is returned unchanged, so it is still shown rather than left blank.
        /// </summary>
        private static string GetTestShortName(string key) => key switch
        {
            "NavCpuSingle" => "CPU Single-Core",
            "NavCpuMulti" => "CPU Multi-Core",
            "NavCpuInstr" => "CPU Instruction Mix",
            "NavRamBandwidth" => "RAM Bandwidth",
            "NavRamLatency" => "RAM Latency",
            "NavDiskSeq" => "Disk Sequential",
            "NavDiskRandom" => "Disk Random 4K",
            "NavTimerRes" => "Timer Resolution",
            "NavDpcLatency" => "DPC Latency",
            "NavSysResp" => "System Responsiveness",
            "NavGpu" => "GPU Info",
            "NavNetwork" => "Network Latency",
            _ => key
        };

        /// <summary>
        /// Supplies the category, title, impact level and explanation text for each test key. An
        /// unknown key gets its own name as the title, empty descriptions and "--" as the impact.
        /// </summary>
        private TestMeta GetMeta(string name) => name switch
        {
            "NavCpuMulti" => new TestMeta { Category = "CPU", Title = "Multi-Core Performance", GamingImpact = "High", ShortDesc = "All CPU cores running flat-out for a few seconds.", Explanation = "This stresses every CPU core at once. Strong multi-core performance helps physics, AI, streaming and background engine tasks without stealing too much time from the main game thread." },
            "NavCpuSingle" => new TestMeta { Category = "CPU", Title = "Single-Core Performance", GamingImpact = "Critical", ShortDesc = "One core, several short runs — best result wins.", Explanation = "Single-core speed is one of the most important gaming CPU metrics. It directly affects the main loop, input responsiveness, frame pacing and 1% lows." },
            "NavCpuInstr" => new TestMeta { Category = "CPU", Title = "Instruction Mix", GamingImpact = "High", ShortDesc = "Floating-point, integer, branch and memory work blended together.", Explanation = "Real game engines do not run a single type of workload. This mixed test better reflects game logic, physics and broader engine behaviour." },
            "NavRamBandwidth" => new TestMeta { Category = "Memory", Title = "RAM Bandwidth", GamingImpact = "High", ShortDesc = "Write, copy and read memory throughput.", Explanation = "Bandwidth controls how quickly large blocks of data move through RAM. Low bandwidth can contribute to streaming hitches and texture pop-in." },
            "NavRamLatency" => new TestMeta { Category = "Memory", Title = "Access Latency", GamingImpact = "Medium–High", ShortDesc = "Random pointer chasing across different working set sizes.", Explanation = "Latency measures how long the CPU waits when it misses cache and has to fetch from RAM. Lower latency helps reduce CPU stalls and micro-stutter." },
            "NavDiskSeq" => new TestMeta { Category = "Storage", Title = "Sequential Read/Write", GamingImpact = "High", ShortDesc = "Large-file storage throughput.", Explanation = "Sequential speed matters for game loading, large asset transfers and big archive reads." },
            "NavDiskRandom" => new TestMeta { Category = "Storage", Title = "Random 4K IOPS", GamingImpact = "High", ShortDesc = "Small random reads and latency distribution.", Explanation = "Random 4K performance is critical for open-world games that stream many tiny chunks as you move between areas." },
            "NavTimerRes" => new TestMeta { Category = "System", Title = "Timer Resolution", GamingImpact = "Critical", ShortDesc = "Measures how often Windows wakes threads.", Explanation = "Coarse timer resolution can add hidden latency. Better timer behaviour improves responsiveness and can reduce input delay." },
            "NavDpcLatency" => new TestMeta { Category = "System", Title = "DPC Latency / Jitter", GamingImpact = "Critical", ShortDesc = "Checks how consistent interrupt handling is.", Explanation = "Poor DPC behaviour often comes from drivers and can cause micro-stutter, frame spikes and audio crackling." },
            "NavSysResp" => new TestMeta { Category = "System", Title = "System Responsiveness", GamingImpact = "Medium", ShortDesc = "Mixed scheduler and allocation health test.", Explanation = "This gives a broader picture of how snappy the OS feels under mixed work and memory pressure." },
            "NavGpu" => new TestMeta { Category = "Hardware", Title = "GPU Info & Settings Audit", GamingImpact = "High", ShortDesc = "GPU model, VRAM, driver and gaming-related Windows settings.", Explanation = "The GPU section audits core information and checks a few Windows options that can matter for gaming smoothness." },
            "NavNetwork" => new TestMeta { Category = "Hardware", Title = "Network Latency", GamingImpact = "Critical for online", ShortDesc = "Ping average, jitter and packet loss.", Explanation = "For online gaming, stable latency is often as important as raw ping. Jitter and packet loss hurt consistency the most." },
            _ => new TestMeta { Category = "TEST", Title = name, ShortDesc = "", Explanation = "", GamingImpact = "--" }
        };
    }
}
