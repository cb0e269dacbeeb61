using System.Security.Cryptography;
using System.Text.Json;

namespace FenneVel.Deployment;

/// <summary>
/// A GGUF model the installer offers: its download address, its web page for a manual download,
/// and its SHA-256 when one is configured (an empty Sha256 is checked by the GGUF header only).
/// </summary>
public sealed record ModelSource(string Id, string Label, string FileName, string Url, string? Page, string Description, string Sha256);

/// <summary>The manual import's notice: the text on top and the sources whose pages it offers.</summary>
public sealed class DeploymentRequired
{
    public required string Message { get; init; }
    public required IEnumerable<ModelSource> ModelSources { get; init; }
}

/// <summary>
/// Models under ./models of the data folder (the current directory) and the choice made in the
/// installer, model-selection.json beside it. The sources' addresses are settings:
/// FENNEVEL_HUGGINGFACE_URL and FENNEVEL_MODELSCOPE_URL (site roots), FENNEVEL_HUGGINGFACE_SHA256
/// and FENNEVEL_MODELSCOPE_SHA256 (the expected hashes of their files).
/// </summary>
public sealed class ModelStore
{
    public const string SelectionFile = "model-selection.json";

    /// <summary>Id "none" with no file is the choice to start without a model.</summary>
    public sealed record Selection(string Id, string? FileName, string? Sha256);

    public static ModelSource HuggingFace => Source("huggingface", "Hugging Face", "FENNEVEL_HUGGINGFACE_URL", "https://huggingface.co",
        "/Qwen/Qwen2.5-1.5B-Instruct-GGUF", "/resolve/main/", "qwen2.5-1.5b-instruct-q4_k_m.gguf", "Qwen2.5 1.5B Instruct（Q4_K_M，约 1.1 GB）");

    public static ModelSource ModelScope => Source("modelscope", "ModelScope", "FENNEVEL_MODELSCOPE_URL", "https://www.modelscope.cn",
        "/models/Qwen/Qwen2.5-1.5B-Instruct-GGUF", "/resolve/master/", "qwen2.5-1.5b-instruct-q5_k_m.gguf", "Qwen2.5 1.5B Instruct（Q5_K_M，约 1.3 GB）");

    public static IEnumerable<ModelSource> Sources => [HuggingFace, ModelScope];

    private static ModelSource Source(string id, string label, string setting, string site, string repository, string resolve, string file, string description)
    {
        string root = (Environment.GetEnvironmentVariable(setting) is { Length: > 0 } configured ? configured : site).TrimEnd('/');
        string sha256 = Environment.GetEnvironmentVariable(setting.Replace("_URL", "_SHA256")) ?? "";
        return new(id, label, file, root + repository + resolve + file, root + repository, description, sha256.Trim().ToLowerInvariant());
    }

    /// <summary>A model file in ./models is present and starts with the GGUF header.</summary>
    public bool IsInstalled => ModelPath(Environment.CurrentDirectory) is not null;

    /// <summary>
    /// The model to run: the selected file when it is there, else the first source's file that
    /// is; null when there is none.
    /// </summary>
    internal static string? ModelPath(string directory)
    {
        string models = Path.Combine(directory, "models");
        string? selected = null;
        try { selected = JsonSerializer.Deserialize<Selection>(File.ReadAllText(Path.Combine(directory, SelectionFile)))?.FileName; }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException) { }
        return new[] { selected }.Concat(Sources.Select(source => source.FileName))
            .OfType<string>()
            .Select(file => Path.Combine(models, file))
            .FirstOrDefault(IsGguf);
    }

    /// <summary>Files start with the 4 bytes "GGUF"; a missing or shorter file is none.</summary>
    public static bool IsGguf(string path)
    {
        if (!File.Exists(path)) return false;
        Span<byte> magic = stackalloc byte[4];
        using FileStream stream = File.OpenRead(path);
        return stream.ReadAtLeast(magic, 4, false) == 4 && magic.SequenceEqual("GGUF"u8);
    }

    public static async Task<string> Hash(string path, CancellationToken token)
    {
        await using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, token));
    }

    /// <summary>The hash is the configured hash of one of the sources' files.</summary>
    public static bool Expected(string hash) => Sources.Any(source => source.Sha256.Length > 0 && source.Sha256 == hash.ToLowerInvariant());

    public static void Save(string directory, Selection selection) =>
        File.WriteAllText(Path.Combine(directory, SelectionFile), JsonSerializer.Serialize(selection));

    /// <summary>
    /// Copies the chosen file into ./models (a file already there stays in place) and selects it.
    /// The copy is written beside its target first, so an interrupted copy never counts as a model.
    /// </summary>
    public static async Task Import(string directory, string path, string hash, CancellationToken token)
    {
        string models = Path.Combine(directory, "models");
        Directory.CreateDirectory(models);
        string name = Path.GetFileName(path), target = Path.Combine(models, name);
        if (Path.GetFullPath(path) != Path.GetFullPath(target))
        {
            string copy = target + ".import";
            try
            {
                await using (FileStream source = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20, true))
                await using (FileStream destination = new(copy, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20, true))
                    await source.CopyToAsync(destination, token);
                File.Move(copy, target, true);
            }
            finally { File.Delete(copy); }
        }
        ModelSource? known = Sources.FirstOrDefault(source => source.Sha256.Length > 0 && source.Sha256 == hash);
        Save(directory, new Selection(known?.Id ?? "manual", name, hash));
    }
}
