namespace SelriLio.Models;

public static class PredefinedModels
{
    /// <summary>
    /// Whisper ggml files share this prefix; Parakeet uses its own full URL.
    /// </summary>
    private const string BaseUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";
    public const string ParakeetModelName = "parakeet-unified-en-0.6b-q8";

    /// <summary>True when the user-facing engine size/speed picker may show this model.</summary>
    public static bool IsUserSelectable(WhisperModel model) => !model.IsHiddenFallback;

    // Source of truth: larger = better quality (slower + more RAM).
    // Order here drives the Settings list: Fast → Lite → Parakeet → Quick.
    // IsDefault marks which one is preselected on the welcome screen and used as the
    // startup fallback when a saved model can't be located.
    public static readonly WhisperModel[] All =
    [
        new WhisperModel
        {
            // Name doubles as the on-disk file stem when FileName is null, so renaming it changes
            // the expected file.
            Name = "ggml-large-v3-turbo",
            DisplayName = "Whisper Fast",
            SizeBytes = 1_624_555_275,
            SpeedScore = 0.85f,
            AccuracyScore = 0.98f,
            RamUsageGb = 1.8f,
            IsMultilingual = true,
            DownloadUrl = BaseUrl + "ggml-large-v3-turbo.bin",
            Sha256 = "1fc70f774d38eb169993ac391eea357ef47c88757ef72ee5943879b7e8e2bc69",
            Description = "Near-perfect accuracy with fast processing. Best for systems with 16+ GB RAM."
        },
        new WhisperModel
        {
            Name = "ggml-large-v3-turbo-q5_0",
            DisplayName = "Whisper Lite",
            SizeBytes = 574_041_195,
            SpeedScore = 0.90f,
            AccuracyScore = 0.97f,
            RamUsageGb = 1.0f,
            IsMultilingual = true,
            DownloadUrl = BaseUrl + "ggml-large-v3-turbo-q5_0.bin",
            Sha256 = "394221709cd5ad1f40c46e6031ca61bce88931e6e088c188294c6d5a55ffa7e2",
            IsDefault = true,
            Description = "Smallest download, runs well on any system. Same clean text formatting as Whisper Fast in a lighter package."
        },
        new WhisperModel
        {
            Name = ParakeetModelName,
            DisplayName = "Parakeet (Fast)",
            Engine = ModelEngine.Parakeet,
            FileName = "parakeet-unified-en-0.6b-Q8_0.gguf",
            SizeBytes = 731_357_568,
            SpeedScore = 0.99f,
            AccuracyScore = 0.98f,
            RamUsageGb = 1.0f,
            IsMultilingual = false,
            IsOptIn = true,
            DownloadUrl = "https://huggingface.co/handy-computer/parakeet-unified-en-0.6b-gguf/resolve/main/parakeet-unified-en-0.6b-Q8_0.gguf",
            Sha256 = "4b50b6dd862bf6e346929aaf4f5eaacec003bfa3f56462d6c874b41ef2f38795",
            Description = "Fastest, with automatic punctuation. English only. Does not use your style prompt or dictionary hints (word replacements still apply)."
        },
        // Speed-rescue tier: hidden from the picker, never a new-install default.
        new WhisperModel
        {
            Name = "ggml-small.en",
            DisplayName = "Whisper Quick (English)",
            SizeBytes = 487_614_201,
            SpeedScore = 0.97f,
            AccuracyScore = 0.95f,
            RamUsageGb = 0.7f,
            IsMultilingual = false,
            DownloadUrl = BaseUrl + "ggml-small.en.bin",
            Sha256 = "c6138d6d58ecc8322097e0f987c32f1be8bb0a18532a3f88f734d1bbf9c41e5d",
            IsHiddenFallback = true,
            Description = "Speed-rescue tier for slower machines. Selected automatically when this PC can't run Whisper Lite at usable speed."
        },
        new WhisperModel
        {
            Name = "ggml-small",
            DisplayName = "Whisper Quick",
            SizeBytes = 487_601_967,
            SpeedScore = 0.97f,
            AccuracyScore = 0.94f,
            RamUsageGb = 0.7f,
            IsMultilingual = true,
            DownloadUrl = BaseUrl + "ggml-small.bin",
            Sha256 = "1be3a9b2063867b937e64e2ec7483364a79917e157fa98c5d94b5c1fffea987b",
            IsHiddenFallback = true,
            Description = "Speed-rescue tier for slower machines (multilingual). Selected automatically when this PC can't run Whisper Lite at usable speed."
        },
    ];

    // Picker-visible rows only (hidden fallback candidates stay off the start surface).
    public static WhisperModel[] Visible { get; } =
        All.Where(m => !m.IsHiddenFallback).ToArray();

    // Automatic fastest-pick / first-run selection: visible but NOT IsOptIn.
    // Parakeet stays visible for manual choice but never becomes the automatic choice.
    public static WhisperModel[] DefaultCandidates { get; } =
        Visible.Where(m => !m.IsOptIn).ToArray();

    /// <summary>
    /// Retired model names and the canonical model (pinned Lite) that replaces each.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> RetiredModelReplacements =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ggml-base"] = "ggml-large-v3-turbo-q5_0",
            ["ggml-base.en"] = "ggml-large-v3-turbo-q5_0",
            ["ggml-large-v3"] = "ggml-large-v3-turbo-q5_0",
        };

    /// <summary>
    /// Throws if no catalog row has IsDefault set; exactly one row is marked today.
    /// </summary>
    public static WhisperModel Default => All.First(m => m.IsDefault);

    public static WhisperModel? FindByName(string name) =>
        All.FirstOrDefault(m => m.Name == name);

    /// <summary>
    /// Catalog FileName wins; otherwise ".bin" is appended once, so "ggml-small" and
    /// "ggml-small.bin" both give "ggml-small.bin". Unknown names still get a file name.
    /// </summary>
    public static string FileNameFor(string modelName)
    {
        var model = FindByName(modelName);
        if (model?.FileName is not null)
        {
            return model.FileName;
        }

        return modelName.EndsWith(".bin")
            ? modelName
            : modelName + ".bin";
    }

    /// <summary>
    /// Durable inference family for cache/history: catalog Engine for known files
    /// (Whisper ggml or Parakeet GGUF), else `.gguf` extension forced as an unknown
    /// manual selection. Whisper inference entry points must not use this for routing.
    /// </summary>
    public static ModelEngine EngineForModelFile(string? modelPath)
    {
        // Empty or missing paths fall back to Whisper rather than failing.
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            return ModelEngine.Whisper;
        }

        var file = System.IO.Path.GetFileName(modelPath);
        // Matches on file name only, ignoring directory and case, using the same
        // FileName-or-Name.bin rule as FileNameFor.
        var catalogModel = All.FirstOrDefault(m =>
            string.Equals(m.FileName ?? m.Name + ".bin", file, StringComparison.OrdinalIgnoreCase));
        if (catalogModel is not null)
        {
            return catalogModel.Engine;
        }

        // Unknown files are routed by extension: any .gguf is treated as Parakeet, everything else
        // as Whisper.
        return file.EndsWith(".gguf", StringComparison.OrdinalIgnoreCase)
            ? ModelEngine.Parakeet
            : ModelEngine.Whisper;
    }

    /// <summary>
    /// English-only Whisper models cannot honor non-English dictation. Pure catalog
    /// rule: known English-only catalog rows reject explicit non-English language;
    /// multilingual rows and unknown/custom settings do not.
    /// </summary>
    public static bool SupportsLanguage(WhisperModel model, string? language)
    {
        // Multilingual models accept every language setting without further checks.
        if (model.IsMultilingual)
        {
            return true;
        }

        // Empty means no explicit language was chosen, so English-only models are allowed.
        if (string.IsNullOrWhiteSpace(language))
        {
            return true;
        }

        var trimmed = language.Trim();
        // Accepts "auto", "en" and regional tags such as "en-US"; "english" or "fr" are rejected.
        return trimmed.Equals("auto", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("en", StringComparison.OrdinalIgnoreCase)
            || trimmed.StartsWith("en-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns the canonical replacement for an empty, retired, unknown or hidden saved
    /// model, or null when the saved value is a selectable shipped model.
    /// </summary>
    public static string? ResolveReplacementFor(string? savedName)
    {
        // Checks run in order: empty, retired, unknown, hidden. A retired name not in the catalog
        // must be mapped before the unknown-name fallback would send it to Default.
        if (string.IsNullOrWhiteSpace(savedName))
        {
            return Default.Name;
        }

        // Lookup is case-insensitive here, while FindByName below is case-sensitive.
        if (RetiredModelReplacements.TryGetValue(savedName, out var replacement))
        {
            return replacement;
        }

        var model = FindByName(savedName);
        if (model is null)
        {
            return Default.Name;
        }

        if (model.IsHiddenFallback)
        {
            return Default.Name;            // hidden candidate names are not startup truth
        }

        // The last three branches all return null; a selectable shipped model is kept whether
        // downloaded or not.
        if (model.IsDownloaded)
        {
            return null;
        }

        if (model.IsNativeProvider)
        {
            return null;                    // provider-managed: keep
        }

        return null;                        // optional / undownloaded shipped: keep
    }
}
