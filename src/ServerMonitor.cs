/*
 * Measures how the server process and its host are coping by recording every frame's real duration
 * and periodically logging one summary line, plus a line for single frames slower than SlowFrame.
 * Update records frames and, once Interval seconds of unscaled time have passed, calls Report and
 * then BeginWindow. BeginWindow clears the counters and takes new baselines for GC counts, process
 * CPU time, wall time and, on Linux, /proc/stat, so every figure is a delta over that window.
 * Linux readings come from /proc and cgroup files through small helpers that return null, zero or
 * empty instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace IxraTia
{
    /// <summary>The server's performance & resource monitor: one <c>[perf]</c> line every <see cref="Interval"/>
    /// seconds with fps and frame times (average, p95, p99, worst), slow frames, physics steps, GCs, this process's
    /// CPU and memory and, on Linux, the machine's and the container's load.</summary>
    public class ServerMonitor : MonoBehaviour
    {
        /// <summary>Seconds between reports.</summary>
        public float Interval = 30;
        /// <summary>Any single frame that takes longer (in seconds) is logged on its own, at most once a second.</summary>
        public float SlowFrame = 0.25f;
        /// <summary>
        /// This name appears in every log line, to tell monitored processes apart.
        /// </summary>
        public string Label = "server";
        /// <summary>The room's current load (humans, bots, ...) as text, added to each report: otherwise the report can't
        /// distinguish load doing harm from an empty room.</summary>
        public Func<string> Extra;

        /// <summary>
        /// Holds the unscaled duration of each frame in the current window; Report sorts it to get
        /// percentiles.
        /// </summary>
        readonly List<float> frames = new List<float>(4096);
        /// <summary>
        /// lastSlowLog starts at -10 so that a slow frame within the first second is still logged.
        /// </summary>
        float windowReal, windowGame, timer, lastSlowLog = -10;
        int fixedSteps, slowFrames;
        readonly int[] gcAtStart = new int[3];
        TimeSpan cpuAtStart;
        DateTime wallAtStart;
        /// <summary>
        /// This is null off Linux or when /proc/stat can't be read, which skips the machine CPU
        /// part of the report.
        /// </summary>
        long[] statAtStart;
        bool linux;

        /// <summary>
        /// Opens the first window and logs once the processor, thread count, memory and, on Linux,
        /// the container limit.
        /// </summary>
        void Start()
        {
            linux = Application.platform == RuntimePlatform.LinuxServer || Application.platform == RuntimePlatform.LinuxPlayer;
            BeginWindow();
            Debug.Log("[perf] " + Label + ": monitoring every " + Interval.ToString("0") + " s; " + SystemInfo.processorType
                + ", " + SystemInfo.processorCount + " threads, " + SystemInfo.systemMemorySize + " MB RAM" + ContainerLimitText());
        }

        /// <summary>
        /// Counted per window to report physics steps per second.
        /// </summary>
        void FixedUpdate() => fixedSteps++;

        void Update()
        {
            float u = Time.unscaledDeltaTime;
            frames.Add(u);
            windowReal += u;
            windowGame += Time.deltaTime;
            // Every slow frame is counted, but at most one is logged per second of unscaled time.
            if (u > SlowFrame)
            {
                slowFrames++;
                if (Time.unscaledTime - lastSlowLog > 1f)
                {
                    lastSlowLog = Time.unscaledTime;
                    Debug.Log("[perf] " + Label + ": slow frame " + (u * 1000).ToString("0") + " ms" + ExtraText());
                }
            }
            timer += u;
            if (timer < Interval) return;
            // BeginWindow runs even when Report throws, so a failing report is tried again only
            // after the next full interval.
            try { Report(); } catch (Exception e) { Debug.LogWarning("[perf] " + Label + ": report failed: " + e.Message); }
            BeginWindow();
        }

        void BeginWindow()
        {
            frames.Clear();
            windowReal = windowGame = timer = 0;
            fixedSteps = slowFrames = 0;
            // GC.CollectionCount is cumulative, so the counts at window start are kept and
            // subtracted later.
            for (int g = 0; g < 3; g++) gcAtStart[g] = GC.CollectionCount(g);
            // If reading process CPU time fails, the baseline becomes zero.
            try { cpuAtStart = Process.GetCurrentProcess().TotalProcessorTime; } catch { cpuAtStart = TimeSpan.Zero; }
            wallAtStart = DateTime.UtcNow;
            statAtStart = linux ? ReadCpuStat() : null;
        }

        void Report()
        {
            var inv = CultureInfo.InvariantCulture;
            int n = frames.Count;
            // Gives a nearest-rank percentile of the sorted frames in milliseconds. With n = 600,
            // P(0.95) takes index ceil(570) - 1 = 569, the 570th shortest frame, and P(1) takes
            // the longest. It is only called after the empty check and the sort below.
            float P(float at) => frames[Mathf.Clamp(Mathf.CeilToInt(at * n) - 1, 0, n - 1)] * 1000f;
            if (n == 0) return;
            frames.Sort();
            float avg = windowReal / n;
            // fps and the per-second rates use wall time since BeginWindow, floored at 1 ms so
            // that nothing divides by zero.
            double wall = Math.Max(0.001, (DateTime.UtcNow - wallAtStart).TotalSeconds);

            string s = "[perf] " + Label + ": " + (n / wall).ToString("0.0", inv) + " fps (target " + Application.targetFrameRate
                + "), frame avg " + (avg * 1000).ToString("0.0", inv) + " / p95 " + P(0.95f).ToString("0") + " / p99 " + P(0.99f).ToString("0")
                + " / max " + P(1f).ToString("0") + " ms, " + slowFrames + " over " + (SlowFrame * 1000).ToString("0") + " ms";

            // The game's own clock: with Time.deltaTime (not unscaled) it should keep pace with real time;
            // the gap means the fps/deltaTime link is broken somewhere.
            float lost = windowReal - windowGame;
            // Only gaps over 50 ms are shown. deltaTime is scaled by timeScale and capped by
            // Time.maximumDeltaTime, so a long hitch or a slowed time scale opens the gap.
            if (lost > 0.05f) s += ", game clock lost " + lost.ToString("0.0", inv) + " s";

            s += "; physics " + (fixedSteps / wall).ToString("0", inv) + "/s";
            s += "; GC " + (GC.CollectionCount(0) - gcAtStart[0]) + "x";

            try
            {
                // Divides process CPU seconds by wall seconds. For example, 15 s of CPU in a 30 s
                // window is 50%, and work on several threads can exceed 100%.
                double c = (Process.GetCurrentProcess().TotalProcessorTime - cpuAtStart).TotalSeconds / wall * 100;
                s += "; CPU " + c.ToString("0", inv) + "% of a core";
            }
            catch { }
            // Reports three figures: resident set size, the managed heap and the memory Unity has
            // reserved.
            s += "; RAM process " + Mb(ProcessRss()) + ", managed " + Mb(GC.GetTotalMemory(false))
              + ", Unity " + Mb(UnityEngine.Profiling.Profiler.GetTotalReservedMemoryLong());

            // The whole machine: load from other processes shows here even though it isn't this one
            // (and in a shared VM it appears as steal).
            if (linux)
            {
                var cpu = ReadCpuStat();
                if (cpu != null && statAtStart != null)
                {
                    // /proc/stat: user, nice, system, idle, iowait, irq, softirq, steal (in USER_HZ).
                    long total = 0, wait = 0, steal = 0, io = 0;
                    // Sums tick deltas over every column both readings have; idle is column 3,
                    // iowait column 4 and steal column 7.
                    for (int i = 0; i < cpu.Length && i < statAtStart.Length; i++) total += cpu[i] - statAtStart[i];
                    if (cpu.Length > 4) { wait = cpu[3] - statAtStart[3]; io = cpu[4] - statAtStart[4]; }
                    if (cpu.Length > 7) steal = cpu[7] - statAtStart[7];
                    if (total > 0)
                    {
                        // Busy time excludes idle and iowait. For example, total 3000, idle 2400
                        // and iowait 60 give 18% busy and 2% iowait. Steal appears only when it is
                        // nonzero.
                        s += "; machine CPU " + ((100.0 * (total - wait - io) / total).ToString("0", inv)) + "% busy"
                           + ", iowait " + ((100.0 * io / total).ToString("0", inv)) + "%" + (steal > 0 ? ", steal " + (100.0 * steal / total).ToString("0", inv) + "%" : "");
                    }
                }
                var load = ReadFirstLine("/proc/loadavg");  // 1, 5 and 15 minutes: a trend, not one window
                if (load != null)
                {
                    string[] l = load.Split(' ');
                    // The logical thread count is shown beside the load averages for scale.
                    if (l.Length >= 3) s += ", load " + l[0] + " " + l[1] + " " + l[2] + " (" + SystemInfo.processorCount + " threads)";
                }
                var mem = ReadMemInfo();
                // meminfo values are in kB, hence the factor of 1024 here and for swap, which is
                // shown only when swap exists.
                if (mem.TryGetValue("MemTotal", out long memTotal) && mem.TryGetValue("MemAvailable", out long avail))
                {
                    s += "; machine RAM " + Mb(avail * 1024) + " free of " + Mb(memTotal * 1024);
                    if (mem.TryGetValue("SwapTotal", out long swapT) && mem.TryGetValue("SwapFree", out long swapF) && swapT > 0)
                        s += ", swap used " + Mb((swapT - swapF) * 1024);
                }
                // These cgroup v2 files are in bytes. memory.max holds max when unlimited, which
                // doesn't parse and so leaves the limit out.
                long inContainer = ReadLong("/sys/fs/cgroup/memory.current"), inContainerMax = ReadLong("/sys/fs/cgroup/memory.max");
                if (inContainer > 0) s += ", container " + Mb(inContainer) + (inContainerMax > 0 ? " of " + Mb(inContainerMax) : "");
            }

            s += ExtraText();
            Debug.Log(s);
        }

        /// <summary>
        /// Returns the Extra callback's text prefixed with "; ", or empty when there is no
        /// callback, it returns nothing, or it throws. A faulty callback therefore can't stop
        /// reports.
        /// </summary>
        string ExtraText()
        {
            if (Extra == null) return "";
            try { string e = Extra(); return string.IsNullOrEmpty(e) ? "" : "; " + e; }
            catch { return ""; }
        }

        /// <summary>
        /// Zero or negative values, which the helpers return on failure, are shown as ?.
        /// </summary>
        static string Mb(long bytes) => bytes > 0 ? (bytes / 1048576.0).ToString("0", CultureInfo.InvariantCulture) + " MB" : "?";

        /// <summary>
        /// Uses VmRSS from /proc/self/status, converted from kB, where that file exists; otherwise
        /// it uses the runtime's working set, and otherwise 0.
        /// </summary>
        static long ProcessRss()
        {
            foreach (string line in ReadLines("/proc/self/status"))
                if (line.StartsWith("VmRSS:")) return ParseKb(line) * 1024;
            try { return Environment.WorkingSet; } catch { return 0; }
        }

        /// <summary>
        /// Empty off Linux; otherwise it gives the machine's RAM and, when memory.max is a number,
        /// the container limit.
        /// </summary>
        string ContainerLimitText()
        {
            if (!linux) return "";
            long max = ReadLong("/sys/fs/cgroup/memory.max");
            string s = ReadMemInfo().TryGetValue("MemTotal", out long kb) ? ", machine " + Mb(kb * 1024) : "";
            if (max > 0) s += ", container limit " + Mb(max);  // docker run --memory is often far below the machine's
            return s;
        }

        /// <summary>The first line of /proc/stat: 10 ms ticks spent in user, nice, system, idle, iowait, irq, softirq, steal.</summary>
        static long[] ReadCpuStat()
        {
            string l = ReadFirstLine("/proc/stat");
            // Null when the file is missing or its first line isn't the aggregate cpu line.
            if (l == null || !l.StartsWith("cpu ")) return null;
            string[] f = l.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Keeps at most the first eight numbers after the cpu label, fewer if the line is
            // shorter; a field that doesn't parse stays 0.
            var v = new long[Math.Min(8, f.Length - 1)];
            for (int i = 0; i < v.Length; i++) long.TryParse(f[i + 1], out v[i]);
            return v;
        }

        static Dictionary<string, long> ReadMemInfo()
        {
            var d = new Dictionary<string, long>();
            foreach (string line in ReadLines("/proc/meminfo"))
            {
                int colon = line.IndexOf(':');
                // Each key is the text before the colon and each value is the first number after
                // it.
                if (colon > 0) d[line.Substring(0, colon)] = ParseKb(line);
            }
            return d;
        }

        /// <summary>
        /// Returns the first space- or tab-separated token that parses as a number, or 0 if there
        /// is none. For example, "MemTotal:   16314208 kB" gives 16314208.
        /// </summary>
        static long ParseKb(string line)
        {
            foreach (string part in line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                if (long.TryParse(part, out long kb)) return kb;
            return 0;
        }

        static long ReadLong(string path)
        {
            string l = ReadFirstLine(path);
            // Returns 0 for a missing file or non-numeric text.
            return l != null && long.TryParse(l.Trim(), out long v) ? v : 0;
        }

        static string ReadFirstLine(string path)
        {
            // Reads the whole file and keeps the first line; returns null if the file is absent or
            // any error occurs.
            try { return File.Exists(path) ? File.ReadAllText(path).Split('\n')[0] : null; } catch { return null; }
        }

        static IEnumerable<string> ReadLines(string path)
        {
            // Returns empty if the file is absent or any error occurs, so the callers' loops
            // simply find nothing.
            try { return File.Exists(path) ? File.ReadAllLines(path) : Array.Empty<string>(); } catch { return Array.Empty<string>(); }
        }
    }
}
