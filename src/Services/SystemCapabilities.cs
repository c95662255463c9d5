using System.Runtime.InteropServices;
using SelriLio.Models;
using Serilog;

namespace SelriLio.Services;

/// <summary>
/// What this PC can take: its memory and free disk for the recording limits, and how each model
/// suits its RAM for the model picker and the automatic first choice.
/// </summary>
public static class SystemCapabilities
{
    /// <summary>
    /// A model runs comfortably on a machine with this many times its own working set (Whisper Fast,
    /// 1.8 GB, on 16 GB); below it the rest of the system competes with the decode.
    /// </summary>
    private const double ComfortableRamFactor = 8;

    /// <summary>Below this many times its working set a model does not fit beside Windows at all.</summary>
    private const double MinimumRamFactor = 2;

    /// <summary>Physical memory installed (or the limit this process runs under), in GB.</summary>
    public static double TotalRamGb { get; } = GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024.0 * 1024 * 1024);

    /// <summary>Physical memory free right now, or 0 when it cannot be read (unknown never stops a recording).</summary>
    public static long AvailablePhysicalBytes()
    {
        try
        {
            var status = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref status) ? (long)status.ullAvailPhys : 0;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read available physical memory");
            return 0;
        }
    }

    /// <summary>Free space on the volume holding <paramref name="path"/>, or 0 when unknown.</summary>
    public static long FreeDiskBytes(string? path)
    {
        if (string.IsNullOrEmpty(path))
            return 0;
        try
        {
            return new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path))!).AvailableFreeSpace;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Could not read free disk space for {Path}", path);
            return 0;
        }
    }

    /// <summary>
    /// Ranks the given models against each other for this machine (1 is best): models that run
    /// comfortably come first, most accurate then fastest; then the ones that would be slow, lightest
    /// first; last the ones that need more RAM than there is, which may not be downloaded.
    /// </summary>
    public static Dictionary<string, ModelRanking> Rankings(WhisperModel[] models)
    {
        var ordered = models
            .Select(m => (Model: m, Fit: FitFor(m)))
            .OrderBy(x => x.Fit)
            .ThenByDescending(x => x.Fit == ModelRecommendation.GoodChoice ? x.Model.AccuracyScore : -x.Model.RamUsageGb)
            .ThenByDescending(x => x.Model.SpeedScore)
            .ToList();

        var rankings = new Dictionary<string, ModelRanking>();
        for (var i = 0; i < ordered.Count; i++)
        {
            var (model, fit) = ordered[i];
            var recommendation = fit != ModelRecommendation.GoodChoice ? fit
                : i == 0 ? ModelRecommendation.BestMatch
                : i == 1 ? ModelRecommendation.GreatChoice
                : ModelRecommendation.GoodChoice;
            rankings[model.Name] = new ModelRanking
            {
                Rank = i + 1,
                IsDownloadable = recommendation != ModelRecommendation.RequiresMoreRAM,
                Recommendation = recommendation,
                BadgeText = recommendation switch
                {
                    ModelRecommendation.BestMatch => "Best match",
                    ModelRecommendation.GreatChoice => "Great choice",
                    ModelRecommendation.GoodChoice => "Good choice",
                    _ => null,
                },
            };
        }
        return rankings;
    }

    /// <summary>GoodChoice stands for "runs comfortably" here; the order of the enum is the order of preference.</summary>
    private static ModelRecommendation FitFor(WhisperModel model)
        => TotalRamGb < model.RamUsageGb * MinimumRamFactor ? ModelRecommendation.RequiresMoreRAM
            : TotalRamGb < model.RamUsageGb * ComfortableRamFactor ? ModelRecommendation.Slow
            : ModelRecommendation.GoodChoice;

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>Field order and types must match the Win32 MEMORYSTATUSEX layout.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }
}

/// <summary>How one model suits this machine, relative to the other models it was ranked with.</summary>
public sealed class ModelRanking
{
    public int Rank { get; init; }
    public bool IsDownloadable { get; init; }
    public ModelRecommendation Recommendation { get; init; }
    public string? BadgeText { get; init; }
}
