/*
 * Tracks the current workspace folder and a recent list, stored as workspace-state.json under
 * root, and derives per-workspace session file paths from a hash of the folder path. All access to
 * state goes through gate. Open writes the file before replacing the in-memory state, so a failed
 * write leaves the old state in place. Create builds a new folder and then opens it. Clear
 * validates and deletes under the same lock, so Current cannot change between the check and the
 * deletion.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FenneVel.Agent;

public sealed class AgentWorkspaceStore(string root, string? defaultWorkspace = null)
{
    private readonly string root = Path.GetFullPath(root);
    private readonly string statePath = Path.Combine(Path.GetFullPath(root), "workspace-state.json");
    private readonly object gate = new();
    /// <summary>
    /// Loaded once at construction. Any read or parse failure leaves the store on the fallback
    /// folder.
    /// </summary>
    private WorkspaceState state = Load(Path.Combine(Path.GetFullPath(root), "workspace-state.json"), defaultWorkspace);

    public string Current { get { lock (gate) return state.Current; } }
    public string[] Recent { get { lock (gate) return state.Recent.ToArray(); } }

    public static StringComparison PathComparison => OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    private static WorkspaceState Load(string path, string? configured)
    {
        var documents = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (string.IsNullOrEmpty(documents))
            documents = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
        // Uses the configured workspace if one was given, otherwise a fixed folder name under
        // Documents.
        var fallback = Path.GetFullPath(configured ?? Path.Combine(documents, "蓝色大肥鱼工作区"));
        try
        {
            var saved = JsonSerializer.Deserialize<WorkspaceState>(File.ReadAllText(path));
            if (saved is null) return new WorkspaceState(fallback, [fallback]);
            // Blank or relative recent entries are dropped silently. An invalid or null Current
            // makes Normalize throw ArgumentException, and the catch below then returns the
            // fallback. A missing file raises an IOException and takes the same route.
            var recent = (saved.Recent ?? [])
                .Where(p => !string.IsNullOrWhiteSpace(p) && Path.IsPathFullyQualified(p))
                .Select(Normalize)
                .ToArray();
            return new WorkspaceState(Normalize(saved.Current), recent);
        }
        catch (Exception error) when (error is IOException or JsonException or ArgumentException)
        {
            return new WorkspaceState(fallback, [fallback]);
        }
    }

    public static string Normalize(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new ArgumentException("请选择完整的工作区路径。");
        // The trailing separator is trimmed, so C:\Work\ and C:\Work compare and hash the same. A
        // bare root such as C:\ keeps its separator.
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
    }

    public void EnsureCurrent() => Directory.CreateDirectory(Current);

    public void Open(string path)
    {
        path = Normalize(path);
        if (!Directory.Exists(path)) throw new DirectoryNotFoundException("工作区目录不存在：" + path);
        lock (gate)
        {
            // Moves path to the front, removes any earlier copy using the platform's comparison,
            // and keeps at most 30 entries.
            var recent = new[] { path }.Concat(state.Recent.Where(p => !p.Equals(path, PathComparison))).Take(30).ToArray();
            var next = new WorkspaceState(path, recent);
            AtomicText.Write(statePath, JsonSerializer.Serialize(next));
            state = next;
        }
    }

    public void Create(string parent, string name)
    {
        parent = Normalize(parent);
        // Rejects blank names, names with leading or trailing spaces, . and .., invalid file-name
        // characters and either slash, so the new folder is always a direct child of parent.
        if (string.IsNullOrWhiteSpace(name) || name != name.Trim() || name is "." or ".." || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name.Contains('/') || name.Contains('\\'))
            throw new ArgumentException("请填写有效的工作区文件夹名称。");
        var target = Path.Combine(parent, name);
        if (Directory.Exists(target) || File.Exists(target)) throw new IOException("此名称已经存在，请使用“打开工作区”或更换名称。");
        Directory.CreateDirectory(target);
        // Open requires an existing directory, which is why the folder is created first.
        Open(target);
    }

    public string SessionDirectory(string? workspace = null)
    {
        var path = Normalize(workspace ?? Current);
        // On Windows the path is upper-cased before hashing, so case variants share one session
        // directory. The name is the 64-character hex form of a SHA-256 hash.
        if (OperatingSystem.IsWindows()) path = path.ToUpperInvariant();
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path)));
        return Path.Combine(root, "sessions", hash);
    }

    /// <summary>
    /// Unknown harness ids throw through Get. The file name is the harness id plus .json.
    /// </summary>
    public string SessionPath(string harness, string? workspace = null) => Path.Combine(SessionDirectory(workspace), HarnessCatalog.Get(harness).Id + ".json");

    public void ValidateClear(string expected)
    {
        var target = Normalize(expected);
        // The caller must name the workspace it confirmed. If Current has changed since then, the
        // clear is refused.
        if (!target.Equals(Normalize(Current), PathComparison)) throw new IOException("当前工作区已改变，请重新确认。");
        if (!Directory.Exists(target)) throw new DirectoryNotFoundException("工作区已不存在。");
        var protectedRoots = new[]
        {
            Path.GetPathRoot(target),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            AppContext.BaseDirectory
        }.Where(p => !string.IsNullOrWhiteSpace(p));
        // Refuses drive roots, the user, Documents, Windows and Program Files folders, and the
        // application folder. It also refuses any target that is, or contains, this store's own
        // root.
        if (protectedRoots.Any(p => target.Equals(Normalize(p!), PathComparison)) || root.Equals(target, PathComparison) || root.StartsWith(target + Path.DirectorySeparatorChar, PathComparison))
            throw new IOException("此目录是用户、系统或程序数据目录，不能作为清空目标。请使用专门的工作文件夹。");
        // A directory link is refused, so the clear only works on the real folder.
        if ((File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException("请打开实际文件夹后再清空，当前路径是目录链接。");
    }

    public void Clear(string expected)
    {
        lock (gate)
        {
            ValidateClear(expected);
            var sessions = SessionDirectory();
            // Deletes only the *.json files directly inside the current workspace's session
            // directory. It then deletes every entry inside the workspace, removing subfolders
            // recursively, while keeping the workspace folder itself.
            if (Directory.Exists(sessions)) foreach (var session in Directory.EnumerateFiles(sessions, "*.json")) File.Delete(session);
            foreach (var item in new DirectoryInfo(Current).EnumerateFileSystemInfos())
                if (item is DirectoryInfo directory) directory.Delete(recursive: true); else item.Delete();
        }
    }
}
