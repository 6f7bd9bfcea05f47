/*
 * Builds one SystemSample per call from differences against the previous call, so the first call
 * reports zero rates and zero CPU. Network totals come from the byte counters of interfaces that
 * are up and not loopback. On systems other than Windows the sample stops there, with CPU, memory
 * and GPU left at zero. On Windows, CPU comes from GetSystemTimes deltas and memory from
 * GlobalMemoryStatusEx. GPU load comes from a PDH query that is opened on the first call and kept
 * in instance fields for later calls.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;

namespace Fuse.Core.Monitoring;

/// <summary>一次采样的结果；速率是与上一次采样之差。</summary>
public sealed record SystemSample(
    bool GpuAvailable, double GpuPercent, double CpuPercent,
    long MemoryUsedMb, long MemoryTotalMb, long NetworkDownBps, long NetworkUpBps);

/// <summary>
/// 数据浮窗的系统指标。网络取各网卡的字节计数（.NET 跨平台提供）；CPU、内存、GPU 读 Windows 的
/// 系统计时、内存状态和 "GPU Engine" 性能计数器，其它系统上为 0 / 不可用。每秒调一次 Sample()。
/// </summary>
public sealed class SystemMetrics
{
    /// <summary>
    /// Monotonic clock; the elapsed time between calls turns byte-count differences into per-second
    /// rates.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastSeconds;
    /// <summary>
    /// -1 means no byte totals have been taken yet, so the first call reports a rate of 0.
    /// </summary>
    private long _lastDown = -1, _lastUp = -1;
    /// <summary>
    /// Previous cumulative idle and busy times; _lastIdle of 0 means there is no earlier reading
    /// yet.
    /// </summary>
    private long _lastIdle, _lastBusy;
    private IntPtr _gpuQuery, _gpuCounter;
    /// <summary>
    /// Set once PDH setup has been attempted, so a missing counter is not opened again every
    /// second.
    /// </summary>
    private bool _gpuTried;

    public SystemSample Sample()
    {
        double now = _clock.Elapsed.TotalSeconds, dt = now - _lastSeconds;
        _lastSeconds = now;

        var (down, up) = NetworkBytes();
        // Example: 3,000,000 more bytes over a dt of 1.5 s gives 2,000,000 B/s. A drop in the
        // total, such as when an interface leaves the sum, is clamped to 0.
        long downBps = _lastDown >= 0 && dt > 0 ? (long)Math.Max(0, (down - _lastDown) / dt) : 0;
        long upBps = _lastUp >= 0 && dt > 0 ? (long)Math.Max(0, (up - _lastUp) / dt) : 0;
        _lastDown = down; _lastUp = up;

        if (!OperatingSystem.IsWindows())
            return new SystemSample(false, 0, 0, 0, 0, downBps, upBps);

        double cpu = 0;
        if (GetSystemTimes(out var idle, out var kernel, out var user))
        {
            long busy = kernel + user - idle;   // kernel time includes idle time
            long dIdle = idle - _lastIdle, dBusy = busy - _lastBusy;
            // Example: 30 idle ticks and 70 busy ticks since the last call give 100 × 70 / 100 =
            // 70%.
            if (_lastIdle != 0 && dIdle + dBusy > 0) cpu = 100.0 * dBusy / (dIdle + dBusy);
            _lastIdle = idle; _lastBusy = busy;
        }

        long usedMb = 0, totalMb = 0;
        var mem = new MemoryStatusEx();
        if (GlobalMemoryStatusEx(mem))
        {
            // Integer division by 1024 × 1024 rounds each value down to whole MiB.
            totalMb = (long)(mem.TotalPhys / (1024 * 1024));
            usedMb = (long)((mem.TotalPhys - mem.AvailPhys) / (1024 * 1024));
        }

        // A null GPU reading sets GpuAvailable to false and reports a percentage of 0.
        var gpu = GpuPercent();
        return new SystemSample(gpu.HasValue, gpu ?? 0, cpu, usedMb, totalMb, downBps, upBps);
    }

    private static (long down, long up) NetworkBytes()
    {
        long down = 0, up = 0;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            try
            {
                var stats = nic.GetIPStatistics();
                down += stats.BytesReceived;
                up += stats.BytesSent;
            }
            catch (NetworkInformationException) { }
            catch (PlatformNotSupportedException) { }
        }
        return (down, up);
    }

    // 所有 3D 引擎实例的利用率之和（封顶 100）；计数器不存在（老系统 / 无 WDDM 2 驱动）时为 null。
    private double? GpuPercent()
    {
        if (!_gpuTried)
        {
            _gpuTried = true;
            // If this call fails, _gpuCounter stays zero, so every later call returns null at the
            // check below.
            if (PdhOpenQuery(null, IntPtr.Zero, out _gpuQuery) != 0) return null;
            if (PdhAddEnglishCounter(_gpuQuery, @"\GPU Engine(*engtype_3D)\Utilization Percentage", IntPtr.Zero, out _gpuCounter) != 0)
            {
                _gpuCounter = IntPtr.Zero;
                return null;
            }
            PdhCollectQueryData(_gpuQuery);   // rate counters need a first sample to compare against
        }
        if (_gpuCounter == IntPtr.Zero || PdhCollectQueryData(_gpuQuery) != 0) return null;

        uint size = 0;
        // This first call passes no buffer and only learns the size needed. Any result other than
        // PdhMoreData is treated as no data.
        if (PdhGetFormattedCounterArray(_gpuCounter, PdhFmtDouble, ref size, out var count, IntPtr.Zero) != PdhMoreData) return null;
        var buffer = Marshal.AllocHGlobal((int)size);
        try
        {
            if (PdhGetFormattedCounterArray(_gpuCounter, PdhFmtDouble, ref size, out count, buffer) != 0) return null;
            double sum = 0;
            int itemSize = Marshal.SizeOf<PdhCounterItem>();
            // Entries sit next to each other in the buffer, so each one is read at an offset of i
            // times the marshalled item size.
            for (int i = 0; i < count; i++)
            {
                var item = Marshal.PtrToStructure<PdhCounterItem>(buffer + i * itemSize);
                if (item.Value.CStatus <= 1) sum += item.Value.DoubleValue;   // VALID_DATA / NEW_DATA
            }
            // Each 3D engine instance reports its load separately, so they are added up; for
            // example 60 and 55 give 115, which is capped to 100.
            return Math.Min(100, sum);
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    private const uint PdhFmtDouble = 0x00000200;
    private const int PdhMoreData = unchecked((int)0x800007D2);

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhCounterValue { public uint CStatus; public double DoubleValue; }

    [StructLayout(LayoutKind.Sequential)]
    private struct PdhCounterItem { public IntPtr Name; public PdhCounterValue Value; }

    [StructLayout(LayoutKind.Sequential)]
    private sealed class MemoryStatusEx
    {
        /// <summary>
        /// The native call expects Length set to the structure's own size before the call.
        /// </summary>
        public uint Length = (uint)Marshal.SizeOf<MemoryStatusEx>();
        public uint MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idleTime, out long kernelTime, out long userTime);

    [DllImport("kernel32.dll")]
    private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatusEx buffer);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQuery(string? dataSource, IntPtr userData, out IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounter(IntPtr query, string counterPath, IntPtr userData, out IntPtr counter);

    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(IntPtr query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArray(IntPtr counter, uint format, ref uint bufferSize, out uint itemCount, IntPtr itemBuffer);
}
