/*
 * Hosts a web-based editor page inside a WebView2 control and backs it with local file, terminal,
 * sign-in and AI services. C# talks to the page only by building calls to window.* callbacks and
 * running them through ExecuteJs, with data passed as JSON literals. Requests from the page arrive
 * through a WebMessageReceived handler attached at startup. The open folder and the recent-folder
 * list sit in the same per-user folder as the saved sign-in file, while project memory is kept in
 * memory.md inside the open workspace. Terminal commands run on background tasks and marshal their
 * results back through the Dispatcher. The AI inline edit and the prompt builder read the same
 * workspace, ignore patterns and recent-action log that the file actions update.
 */
using System;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net;
using System.IO;
using System.Diagnostics;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace RalteBex.UI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Used when the RALTEBEX_API_BASE environment variable is unset or empty. It is also sent as
    /// the HTTP-Referer header on the inline-edit fallback request.
    /// </summary>
    private const string DefaultApiBase = "https://raltebex.example";
    private const string AppVersion = "1.0.3";

    /// <summary>
    /// One client is shared by all requests. Each call builds its own HttpRequestMessage, so
    /// per-request headers such as Authorization are set on that message and not on the shared
    /// client.
    /// </summary>
    private static readonly HttpClient _http = new HttpClient();
    /// <summary>
    /// The trailing slash is trimmed because every endpoint is appended as a path that starts with
    /// '/'. A base ending in '/' would otherwise give a double slash before v1/chat/completions.
    /// </summary>
    private readonly string _apiBase = Environment.GetEnvironmentVariable("RALTEBEX_API_BASE") is { Length: > 0 } apiBase
        ? apiBase.TrimEnd('/')
        : DefaultApiBase;

    /// <summary>
    /// Filled from the saved or freshly received user JSON and cleared on logout.
    /// HandleAiInlineEdit falls back to it when the page sends no api_key.
    /// </summary>
    private string _apiKey;
    private string _userEmail;
    /// <summary>
    /// Null until a folder is opened or restored. Many methods treat null or empty as no workspace
    /// and then skip their work or fall back to another folder.
    /// </summary>
    private string _workspaceRoot;
    /// <summary>
    /// Most-recently-used folder list, newest first. SetWorkspaceRoot keeps it free of
    /// case-insensitive duplicates, and it is persisted to workspaces.json.
    /// </summary>
    private readonly List<string> _workspaceProjects = new List<string>();
    /// <summary>
    /// Working directory remembered for each terminal id, so successive commands in one terminal
    /// continue where a previous cd left off.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _terminalCwds = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// Holds one tracked process per terminal id. Starting a new command on the same id replaces
    /// the entry, and completion or KillTerminalProcess removes it.
    /// </summary>
    private readonly ConcurrentDictionary<string, Process> _runningTerminalProcesses = new ConcurrentDictionary<string, Process>();
    /// <summary>
    /// Rolling log of the last 50 timestamped AI actions, read back into AI prompts. Every access
    /// to it goes through _actionsLock.
    /// </summary>
    private readonly List<string> _recentAiActions = new List<string>();
    private readonly object _actionsLock = new object();
    private HttpListener _loginListener;

    public MainWindow()
    {
        // Workspace state is loaded before the WebView starts, so the fields are already populated
        // by the time the page can ask for them.
        InitializeComponent();
        LoadWorkspaceState();
        InitializeWebView();
    }

    /// <summary>
    /// Declared async void so the constructor can start it without waiting. Because nothing awaits
    /// it, failures surface only as the message box below.
    /// </summary>
    private async void InitializeWebView()
    {
        try
        {
            // CoreWebView2 is null until this completes, so the core must exist before events are
            // attached or navigation is requested.
            await webView.EnsureCoreWebView2Async();
            webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // The variable is declared as null first so the lambda can refer to itself and
            // unsubscribe. That makes the update check run after the first completed navigation
            // only, not on later page loads.
            EventHandler<CoreWebView2NavigationCompletedEventArgs> onFirstLoad = null;
            onFirstLoad = (s, e) =>
            {
                webView.CoreWebView2.NavigationCompleted -= onFirstLoad;
                _ = CheckForUpdatesAsync(false);
            };
            webView.CoreWebView2.NavigationCompleted += onFirstLoad;

            // Loads the bundled page from the wwwroot folder beside the executable, as a file URI.
            webView.CoreWebView2.Navigate(new Uri(Path.Combine(AppContext.BaseDirectory, "wwwroot", "index.html")).AbsoluteUri);
        }
        catch (Exception ex)
        {
            MessageBox.Show("WebView2 could not start: " + ex.Message, "RalteBex Code", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Fire-and-forget: the script result and any asynchronous failure are discarded, and the call
    /// does nothing while CoreWebView2 is still null. WebView2 objects belong to the UI thread,
    /// which is why code on background tasks wraps this call in Dispatcher.Invoke.
    /// </summary>
    private void ExecuteJs(string script)
    {
        try
        {
            _ = webView.CoreWebView2?.ExecuteScriptAsync(script);
        }
        catch { /* IGNORE */ }
    }

    private void ShowNotification(string message, string type)
    {
        // JSON serialization turns each string into a quoted JavaScript string literal with
        // escapes, so quotes or newlines in the message arrive as part of the string.
        ExecuteJs("window.showAppNotification(" + JsonSerializer.Serialize(message) + ", " + JsonSerializer.Serialize(type) + ")");
    }

    private string GetWorkspaceStatePath()
    {
        // The state file is stored next to auth.json. Going through GetAuthFilePath also makes
        // sure the folder exists before SaveWorkspaceState writes.
        return Path.Combine(Path.GetDirectoryName(GetAuthFilePath()), "workspaces.json");
    }

    private void LoadWorkspaceState()
    {
        try
        {
            string path = GetWorkspaceStatePath();
            // When there is no saved state, the recent list stays empty and the root stays null.
            if (!File.Exists(path)) return;

            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("workspaces", out var list) && list.ValueKind == JsonValueKind.Array)
            {
                // Null and empty entries are dropped. Any parse or type failure in this method is
                // swallowed by the catch below.
                _workspaceProjects.AddRange(list.EnumerateArray().Select(w => w.GetString()).Where(w => !string.IsNullOrEmpty(w)));
            }
            string active = root.TryGetProperty("active", out var activeEl) ? activeEl.GetString() : null;
            // The active folder is restored only if it still exists on disk. A folder that is gone
            // leaves no workspace open, although it may still appear in the recent list.
            if (!string.IsNullOrEmpty(active) && Directory.Exists(active))
            {
                _workspaceRoot = active;
            }
        }
        catch { /* IGNORE */ }
    }

    private void SaveWorkspaceState()
    {
        try
        {
            // Writes the recent list and the active folder in one document. A null active root is
            // written as JSON null, which LoadWorkspaceState reads back as no workspace.
            File.WriteAllText(GetWorkspaceStatePath(), JsonSerializer.Serialize(new { workspaces = _workspaceProjects, active = _workspaceRoot }));
        }
        catch { /* IGNORE */ }
    }

    private void SendWorkspacesUpdate()
    {
        // A null root is sent as an empty string so the page always receives a string.
        ExecuteJs("window.onWorkspacesUpdate(" + JsonSerializer.Serialize(new { workspaces = _workspaceProjects, active = _workspaceRoot ?? "" }) + ")");
    }

    /// <summary>
    /// The state is saved and the page receives the new list first. Only then is the tree listed
    /// and the first terminal moved into the folder.
    /// </summary>
    private void SetWorkspaceRoot(string path)
    {
        _workspaceRoot = path;
        // A case-insensitive removal followed by an insert at index 0 keeps one entry per folder,
        // newest first. Opening C:\A with the list [c:\b, c:\a] gives [C:\A, c:\b].
        _workspaceProjects.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _workspaceProjects.Insert(0, path);
        SaveWorkspaceState();
        SendWorkspacesUpdate();
        ListDirectory(path);
        // Only the terminal with id term_1 is repointed; other terminals keep their own stored
        // directories.
        _terminalCwds["term_1"] = path;
        ExecuteJs("window.setTerminalCwd(" + JsonSerializer.Serialize(path) + ")");
    }

    private void OpenFolderDialogAction()
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Open Folder" };
        // ShowDialog returns null or false on cancel, so only an explicit true changes the
        // workspace.
        if (dialog.ShowDialog(this) == true)
        {
            SetWorkspaceRoot(dialog.FolderName);
        }
    }

    private List<string> GetIgnorePatterns()
    {
        // The built-in folder names always apply, and lines from the workspace root's .gitignore
        // are added after them.
        var patterns = new List<string> { ".git", "node_modules", "bin", "obj", ".vs", ".idea", "vendor", "dist", "build" };
        try
        {
            // An empty path makes File.Exists return false, so with no workspace open only the
            // built-in names are returned.
            string gitignore = string.IsNullOrEmpty(_workspaceRoot) ? "" : Path.Combine(_workspaceRoot, ".gitignore");
            if (File.Exists(gitignore))
            {
                foreach (var rawLine in File.ReadAllLines(gitignore))
                {
                    string line = rawLine.Trim();
                    // Blank lines and lines starting with # are skipped. Other lines keep their
                    // wildcards but lose leading and trailing slashes, so /dist/ becomes dist.
                    if (line.Length == 0 || line.StartsWith("#")) continue;
                    patterns.Add(line.Trim('/'));
                }
            }
        }
        catch { /* IGNORE */ }
        return patterns;
    }

    // Every folder name on the way from the workspace root counts, so that a file deep inside
    // node_modules is ignored as well as the folder itself.
    private bool ShouldIgnorePath(FileSystemInfo item, List<string> patterns)
    {
        // With no workspace open, only the item's own name is tested. With root C:\w and item
        // C:\w\src\node_modules\a.js, the segments src, node_modules and a.js are each matched.
        string relative = string.IsNullOrEmpty(_workspaceRoot) ? item.Name : Path.GetRelativePath(_workspaceRoot, item.FullName);
        // MatchesSimpleExpression supports the * and ? wildcards, and the final true makes the
        // match case-insensitive. So *.log hides Debug.LOG, and BIN matches the built-in bin.
        return relative.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(name => patterns.Any(p => System.IO.Enumeration.FileSystemName.MatchesSimpleExpression(p, name, true)));
    }

    // A folder on the way from the workspace root to the file is in the list, in any case.
    private bool IsInIgnoredFolder(string file, HashSet<string> ignored)
    {
        // Only the file's folders are tested, not its own name. For root C:\w and file
        // C:\w\obj\x.cs, the segment checked is obj; a file directly in the root yields the single
        // segment '.'.
        return Path.GetRelativePath(_workspaceRoot, Path.GetDirectoryName(file))
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar).Any(ignored.Contains);
    }

    private IEnumerable<string> EnumerateWorkspaceFiles(List<string> patterns)
    {
        // Iterative depth-first walk with an explicit stack, so deep trees need no recursion.
        // Files are yielded lazily as each folder is read.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(_workspaceRoot));
        while (pending.Count > 0)
        {
            FileSystemInfo[] items;
            try
            {
                // A folder that cannot be read is skipped together with its whole subtree, and the
                // walk continues.
                items = pending.Pop().GetFileSystemInfos();
            }
            catch { continue; }

            foreach (var item in items)
            {
                // Ignored folders are never pushed, so nothing beneath them is visited.
                if (ShouldIgnorePath(item, patterns)) continue;
                if (item is DirectoryInfo dir) pending.Push(dir);
                else yield return item.FullName;
            }
        }
    }

    private void ListDirectory(string path)
    {
        try
        {
            var patterns = GetIgnorePatterns();
            var dir = new DirectoryInfo(path);
            // Ignored entries are filtered out first. Folders then sort before files, and each
            // group is ordered by name ignoring case.
            var entries = dir.GetFileSystemInfos()
                .Where(item => !ShouldIgnorePath(item, patterns))
                .OrderBy(item => item is DirectoryInfo ? 0 : 1)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .Select(item => new { name = item.Name, path = item.FullName, isDir = item is DirectoryInfo });
            // The listed folder's full path is sent along so the page can place the entries. The
            // lazy entries query runs during serialization, inside the try, so its errors reach
            // the catch.
            ExecuteJs("window.onDirectoryListed(" + JsonSerializer.Serialize(new { path = dir.FullName, entries }) + ")");
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot list folder: " + ex.Message, "error");
        }
    }

    private void OpenFile(string path, int line = 1)
    {
        try
        {
            // Relative paths are resolved against the workspace root. Rooted paths, or any path
            // when no workspace is open, are used as given.
            string fullPath = Path.IsPathRooted(path) || string.IsNullOrEmpty(_workspaceRoot) ? path : Path.Combine(_workspaceRoot, path);
            string content = File.ReadAllText(fullPath);
            // The line number is passed through for the editor. The default of 1 refers to the
            // first line.
            var payload = new { path = fullPath, name = Path.GetFileName(fullPath), content, language = GetMonacoLanguage(fullPath), line };
            ExecuteJs("window.onFileOpened(" + JsonSerializer.Serialize(payload) + ")");
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot open file: " + ex.Message, "error");
        }
    }

    private void SaveFile(string path, string content)
    {
        try
        {
            File.WriteAllText(path, content);
            // Refreshes the listing of the file's folder after the write.
            ListDirectory(Path.GetDirectoryName(path));
            ShowNotification("Saved " + Path.GetFileName(path), "success");
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot save file: " + ex.Message, "error");
        }
    }

    private void CreateFileAction(string dir, string name, string content)
    {
        try
        {
            if (string.IsNullOrEmpty(dir)) dir = _workspaceRoot;
            string fullPath = Path.Combine(dir, name);
            // Existing files are never overwritten here; the thrown error becomes a notification.
            if (File.Exists(fullPath)) throw new IOException("File already exists: " + name);
            // The name may contain subfolders, such as src/new/a.js, so missing parent folders are
            // created first.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath));
            File.WriteAllText(fullPath, content);
            ListDirectory(Path.GetDirectoryName(fullPath));
            OpenFile(fullPath);
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot create file: " + ex.Message, "error");
        }
    }

    private void CreateFolderAction(string dir, string name)
    {
        try
        {
            // An empty target folder means the workspace root. With no workspace open,
            // Path.Combine receives null and throws, and the error is reported.
            if (string.IsNullOrEmpty(dir)) dir = _workspaceRoot;
            Directory.CreateDirectory(Path.Combine(dir, name));
            ListDirectory(dir);
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot create folder: " + ex.Message, "error");
        }
    }

    private void RenameFileAction(string oldPath, string newName)
    {
        try
        {
            string folder = Path.GetDirectoryName(oldPath);
            // The new name is placed in the same folder as the old item.
            string newPath = Path.Combine(folder, newName);
            // Directories are checked first and moved with Directory.Move; any other path is
            // treated as a file.
            if (Directory.Exists(oldPath)) Directory.Move(oldPath, newPath);
            else File.Move(oldPath, newPath);
            ListDirectory(folder);
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot rename: " + ex.Message, "error");
        }
    }

    private void DeleteFileAction(string path)
    {
        try
        {
            // Folders are deleted recursively, with all their contents.
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else File.Delete(path);
            ListDirectory(Path.GetDirectoryName(path));
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot delete: " + ex.Message, "error");
        }
    }

    private void RevealInExplorerAction(string path)
    {
        try
        {
            // The /select switch opens the parent folder with the item highlighted. The path is
            // wrapped in quotes so spaces in it survive.
            Process.Start(new ProcessStartInfo { FileName = "explorer.exe", Arguments = "/select,\"" + path + "\"", UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowNotification("Cannot open Explorer: " + ex.Message, "error");
        }
    }

    /// <summary>
    /// Timestamps record only the local time of day. When a 51st entry is added, RemoveRange drops
    /// the oldest one, so the log never holds more than 50.
    /// </summary>
    private void RecordAiAction(string text)
    {
        lock (_actionsLock)
        {
            _recentAiActions.Add("[" + DateTime.Now.ToString("HH:mm:ss") + "] " + text);
            if (_recentAiActions.Count > 50) _recentAiActions.RemoveRange(0, _recentAiActions.Count - 50);
        }
    }

    /// <summary>
    /// Appends one timestamped bullet line to memory.md in the workspace's .raltebex folder,
    /// creating the folder if needed. The action log entry is written even when no workspace is
    /// open.
    /// </summary>
    private void UpdateProjectMemory(string fact)
    {
        try
        {
            if (!string.IsNullOrEmpty(_workspaceRoot) && Directory.Exists(_workspaceRoot))
            {
                string raltebexDir = Path.Combine(_workspaceRoot, ".raltebex");
                Directory.CreateDirectory(raltebexDir);
                File.AppendAllText(Path.Combine(raltebexDir, "memory.md"), "- [" + DateTime.Now.ToString("yyyy-MM-dd HH:mm") + "] " + fact + Environment.NewLine);
            }
            RecordAiAction("UPDATE_MEMORY: " + fact);
        }
        catch { /* IGNORE */ }
    }

    /// <summary>
    /// Runs one command line for a terminal. It picks the working directory, handles a leading cd
    /// itself, then starts the chosen shell on a background task and reports the output and exit
    /// code through window.onTerminalResult.
    /// </summary>
    private void ExecuteTerminalCommand(string cmd, string termId, string shell = "powershell", string customCwd = null)
    {
        var trimmedCmd = cmd.Trim();
        string currentCwd;

        // Directory precedence: an existing customCwd first, then the terminal's stored directory
        // if it still exists, then the workspace root, then the process's current directory.
        if (!string.IsNullOrEmpty(customCwd) && Directory.Exists(customCwd))
        {
            currentCwd = customCwd;
        }
        else
        {
            currentCwd = _terminalCwds.TryGetValue(termId, out var storedCwd) && Directory.Exists(storedCwd)
                ? storedCwd
                : (_workspaceRoot ?? Environment.CurrentDirectory);
        }

        string cmdToExecute = cmd;

        // DETECT COMBINED COMMANDS (E.G. "cd src && dir") ******************************************
        string firstPart = trimmedCmd;
        string secondPart = null;
        // Only the first separator counts, whichever comes earlier. cd src && npm i; ls splits
        // into cd src and npm i; ls, and the second part is passed on whole to the shell.
        int andIdx = trimmedCmd.IndexOf("&&", StringComparison.Ordinal);
        int semIdx = trimmedCmd.IndexOf(";", StringComparison.Ordinal);
        int firstSepIdx = -1;
        int sepLen = 0;
        if (andIdx >= 0 && (semIdx < 0 || andIdx < semIdx)) { firstSepIdx = andIdx; sepLen = 2; }
        else if (semIdx >= 0) { firstSepIdx = semIdx; sepLen = 1; }
        if (firstSepIdx >= 0)
        {
            firstPart = trimmedCmd.Substring(0, firstSepIdx).Trim();
            secondPart = trimmedCmd.Substring(firstSepIdx + sepLen).Trim();
        }

        // HANDLE INTERNAL "cd" COMMAND INTERCEPT ******************************************
        if (firstPart.Equals("cd", StringComparison.OrdinalIgnoreCase))
        {
            // A bare cd goes to the workspace root, or to the user profile when no workspace is
            // open.
            string targetHome = _workspaceRoot ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            _terminalCwds[termId] = targetHome;
            currentCwd = targetHome;

            // Dispatcher.Invoke runs the script on the UI thread that owns the WebView. When
            // already on that thread, it runs the delegate directly.
            Dispatcher.Invoke(() =>
            {
                ExecuteJs($"window.onTerminalCwdChanged && window.onTerminalCwdChanged({JsonSerializer.Serialize(termId)}, {JsonSerializer.Serialize(targetHome)})");
            });

            // With nothing after a separator, the directory change is reported with exit code 0
            // and no process is started.
            if (string.IsNullOrEmpty(secondPart))
            {
                Dispatcher.Invoke(() =>
                {
                    ExecuteJs($"window.onTerminalResult({JsonSerializer.Serialize("Directory: " + targetHome)}, 0, {JsonSerializer.Serialize(termId)})");
                });
                return;
            }
            cmdToExecute = secondPart;
        }
        else if (firstPart.StartsWith("cd ", StringComparison.OrdinalIgnoreCase) ||
                 firstPart.StartsWith("cd..", StringComparison.OrdinalIgnoreCase) ||
                 firstPart.StartsWith("cd/", StringComparison.OrdinalIgnoreCase) ||
                 firstPart.StartsWith("cd\\", StringComparison.OrdinalIgnoreCase))
        {
            // Forms with no space, such as cd.. or cd\src, keep everything after the two letters,
            // while cd x drops three characters. Surrounding quotes are trimmed, so cd "My Folder"
            // yields My Folder.
            string targetArg = firstPart.StartsWith("cd..", StringComparison.OrdinalIgnoreCase) || firstPart.StartsWith("cd/", StringComparison.OrdinalIgnoreCase) || firstPart.StartsWith("cd\\", StringComparison.OrdinalIgnoreCase)
                ? firstPart.Substring(2).Trim().Trim('"', '\'')
                : firstPart.Substring(3).Trim().Trim('"', '\'');
            
            string resolvedPath;
            // Moves to the parent of the current directory. At a drive root GetParent returns
            // null, and the directory stays unchanged.
            if (targetArg == ".." || targetArg == "../" || targetArg == "..\\")
            {
                resolvedPath = Directory.GetParent(currentCwd)?.FullName ?? currentCwd;
            }
            else if (targetArg == "/" || targetArg == "\\" || targetArg == "")
            {
                // A slash, a backslash or an empty target jumps to the root of the current drive,
                // so C:\w\src gives C:\.
                resolvedPath = Path.GetPathRoot(currentCwd) ?? "C:\\";
            }
            else if (targetArg == "~")
            {
                resolvedPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }
            else if (Path.IsPathRooted(targetArg))
            {
                // Rooted targets are taken as they are. Relative ones are combined with the
                // current directory and normalised by GetFullPath, so .. segments are resolved.
                resolvedPath = targetArg;
            }
            else
            {
                resolvedPath = Path.GetFullPath(Path.Combine(currentCwd, targetArg));
            }

            // Only an existing directory is accepted. The stored directory changes before the page
            // is told and before any following command runs.
            if (Directory.Exists(resolvedPath))
            {
                _terminalCwds[termId] = resolvedPath;
                currentCwd = resolvedPath;
                Dispatcher.Invoke(() =>
                {
                    ExecuteJs($"window.onTerminalCwdChanged && window.onTerminalCwdChanged({JsonSerializer.Serialize(termId)}, {JsonSerializer.Serialize(resolvedPath)})");
                });

                if (string.IsNullOrEmpty(secondPart))
                {
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs($"window.onTerminalResult({JsonSerializer.Serialize("Directory changed to: " + resolvedPath)}, 0, {JsonSerializer.Serialize(termId)})");
                    });
                    return;
                }
                cmdToExecute = secondPart;
            }
            else
            {
                // A missing target reports exit code 1, leaves the stored directory unchanged and
                // skips any following command.
                Dispatcher.Invoke(() =>
                {
                    ExecuteJs($"window.onTerminalResult({JsonSerializer.Serialize("cd: Cannot find path '" + targetArg + "' because it does not exist.")}, 1, {JsonSerializer.Serialize(termId)})");
                });
                return;
            }
        }

        // STORE CWD FOR THIS TERMINAL ID ************************************************************
        _terminalCwds[termId] = currentCwd;

        // The process runs on a thread-pool task so the caller is not blocked. cmdToExecute,
        // currentCwd, shell and termId are captured as locals.
        Task.Run(() =>
        {
            try
            {
                string exePath = "powershell.exe";
                // Default PowerShell branch: && is replaced by ; and double quotes are
                // backslash-escaped to sit inside the quoted -Command argument. For example, npm i
                // && echo "ok" becomes -NoProfile -Command "npm i ; echo \"ok\"".
                string args = "-NoProfile -Command \"" + cmdToExecute.Replace("&&", ";").Replace("\"", "\\\"") + "\"";

                // Shell names compare case-insensitively. An unknown or null shell keeps the
                // PowerShell settings above.
                if (shell?.ToLowerInvariant() == "cmd")
                {
                    exePath = "cmd.exe";
                    // cmd.exe gets the command unescaped inside /c "...", so && keeps its cmd
                    // meaning.
                    args = "/c \"" + cmdToExecute + "\"";
                }
                else if (shell?.ToLowerInvariant() == "bash")
                {
                    string gitBash = "C:\\Program Files\\Git\\bin\\bash.exe";
                    // bash is used only from this fixed install path. When it is missing, the
                    // command runs in PowerShell instead, without the && replacement used by the
                    // default branch.
                    if (File.Exists(gitBash))
                    {
                        exePath = gitBash;
                        args = "-c \"" + cmdToExecute.Replace("\"", "\\\"") + "\"";
                    }
                    else
                    {
                        exePath = "powershell.exe";
                        args = "-NoProfile -Command \"" + cmdToExecute.Replace("\"", "\\\"") + "\"";
                    }
                }
                else if (shell?.ToLowerInvariant() == "node")
                {
                    // Only a file name is given for node and python, so the executable is looked
                    // up on PATH. The command text runs as an inline script.
                    exePath = "node.exe";
                    args = "-e \"" + cmdToExecute.Replace("\"", "\\\"") + "\"";
                }
                else if (shell?.ToLowerInvariant() == "python")
                {
                    exePath = "python.exe";
                    args = "-c \"" + cmdToExecute.Replace("\"", "\\\"") + "\"";
                }

                var startInfo = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = args,
                    WorkingDirectory = currentCwd,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                // The process is disposed when the task ends. Its dictionary entry lets
                // KillTerminalProcess reach it while it runs.
                using var proc = new Process { StartInfo = startInfo };
                _runningTerminalProcesses[termId] = proc;

                proc.Start();

                // Both pipes are drained at the same time, and to the end, before waiting for
                // exit. Reading them one after the other could stall once the process fills the
                // other pipe's buffer.
                var stdoutTask = proc.StandardOutput.ReadToEndAsync();
                var stderrTask = proc.StandardError.ReadToEndAsync();
                Task.WaitAll(stdoutTask, stderrTask);
                // The streams end only when the process closes them, so this wait usually returns
                // at once; the 60-second limit bounds it otherwise.
                proc.WaitForExit(60000);

                var outResult = stdoutTask.Result;
                var errResult = stderrTask.Result;
                var outputText = outResult;
                if (!string.IsNullOrEmpty(errResult))
                {
                    // Standard error follows standard output, separated by a newline only when
                    // both are non-empty.
                    outputText += (!string.IsNullOrEmpty(outputText) ? "\n" : "") + errResult;
                }

                int exitCode = proc.ExitCode;
                _runningTerminalProcesses.TryRemove(termId, out _);

                // Values are serialized before the Invoke, so the UI thread only runs the script.
                string safeOutput = JsonSerializer.Serialize(outputText);
                string safeTermId = JsonSerializer.Serialize(termId);
                Dispatcher.Invoke(() =>
                {
                    ExecuteJs($"window.onTerminalResult({safeOutput}, {exitCode}, {safeTermId})");
                });
            }
            catch (Exception ex)
            {
                // When starting or reading fails, the terminal still gets a result with exit code
                // 1.
                _runningTerminalProcesses.TryRemove(termId, out _);
                string safeErr = JsonSerializer.Serialize("Error executing command: " + ex.Message);
                string safeTermId = JsonSerializer.Serialize(termId);
                Dispatcher.Invoke(() =>
                {
                    ExecuteJs($"window.onTerminalResult({safeErr}, 1, {safeTermId})");
                });
            }
        });
    }

    private void KillTerminalProcess(string termId)
    {
        // TryRemove both fetches and unregisters the process, so a second kill for the same id
        // does nothing.
        if (_runningTerminalProcesses.TryRemove(termId, out var proc))
        {
            try
            {
                if (!proc.HasExited)
                {
                    // Kill(true) ends the whole process tree, including children started by the
                    // shell. The page then receives exit code 130 for the stop.
                    proc.Kill(true);
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs("window.onTerminalResult('Process terminated by user (SIGKILL).', 130, " + JsonSerializer.Serialize(termId) + ")");
                    });
                }
            }
            catch { /* IGNORE */ }
        }
    }

    /// <summary>
    /// Applies one AI-proposed file change. The path must resolve inside the open workspace before
    /// the action type picks a file method, and then a line is added to the recent-action log.
    /// </summary>
    private void ApplyAiFileAction(JsonElement root)
    {
        try
        {
            // A missing action_type makes GetProperty throw, which ends in the error notification.
            string actionType = root.GetProperty("action_type").GetString();
            string path = root.TryGetProperty("path", out JsonElement pathEl) ? pathEl.GetString() : "";
            string content = root.TryGetProperty("content", out JsonElement contEl) ? contEl.GetString() : "";
            string newPath = root.TryGetProperty("new_path", out JsonElement newPathEl) ? newPathEl.GetString() : "";

            path = path ?? "";
            if (string.IsNullOrEmpty(_workspaceRoot))
            {
                throw new UnauthorizedAccessException("No workspace folder is open for: " + path);
            }
            string rootFull = Path.GetFullPath(_workspaceRoot);
            // Combining with the root and then normalising resolves .. segments before the check.
            // With root C:\proj, the path ..\x becomes C:\x and is rejected.
            string fullPath = Path.GetFullPath(Path.Combine(rootFull, path));
            // The separator is appended so a sibling such as C:\proj2 does not pass as inside
            // C:\proj. An empty path resolves to the root itself, which lacks the trailing
            // separator and is rejected too.
            string rootWithSep = Path.EndsInDirectorySeparator(rootFull) ? rootFull : rootFull + Path.DirectorySeparatorChar;
            if (!fullPath.StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase))
            {
                throw new UnauthorizedAccessException("Path is outside the current workspace: " + path);
            }

            // Each action accepts a short and a _file spelling. An unrecognised or null type
            // changes no file but is still logged below.
            switch (actionType?.ToLowerInvariant())
            {
                case "create":
                case "create_file":
                    // The path is split into folder and name so CreateFileAction can create
                    // missing folders and refuse to overwrite.
                    CreateFileAction(Path.GetDirectoryName(fullPath), Path.GetFileName(fullPath), content ?? "");
                    break;
                case "edit":
                case "edit_file":
                    // The file is written first and then reopened, so the editor receives the new
                    // content.
                    SaveFile(fullPath, content ?? "");
                    OpenFile(fullPath);
                    break;
                case "rename":
                case "rename_file":
                    // Only the last segment of new_path is used, so lib/util.js renames the item
                    // to util.js in its original folder.
                    RenameFileAction(fullPath, Path.GetFileName(newPath ?? ""));
                    break;
                case "delete":
                case "delete_file":
                    DeleteFileAction(fullPath);
                    break;
            }

            // The logged path is workspace-relative when possible. The log entry is written even
            // when the file method reported an error, because those methods catch their own
            // exceptions.
            string displayPath = !string.IsNullOrEmpty(_workspaceRoot) && fullPath.StartsWith(_workspaceRoot, StringComparison.OrdinalIgnoreCase) ? Path.GetRelativePath(_workspaceRoot, fullPath) : Path.GetFileName(fullPath);
            RecordAiAction(actionType?.ToUpperInvariant() + ": " + displayPath);
        }
        catch (Exception ex)
        {
            ShowNotification("Failed to apply AI action: " + ex.Message, "error");
        }
    }

    private void HandleGetProjectMemory()
    {
        try
        {
            // Empty memory, or no workspace, still produces a reply with an empty memory string.
            string memoryContent = "";
            if (!string.IsNullOrEmpty(_workspaceRoot) && Directory.Exists(_workspaceRoot))
            {
                string memPath = Path.Combine(_workspaceRoot, ".raltebex", "memory.md");
                if (File.Exists(memPath))
                {
                    memoryContent = File.ReadAllText(memPath);
                }
            }

            var actionsLog = new List<string>();
            // The log is copied under the lock and serialized outside it, so the lock is held only
            // for the copy.
            lock (_actionsLock)
            {
                actionsLog.AddRange(_recentAiActions);
            }

            var payload = JsonSerializer.Serialize(new { memory = memoryContent, actions = actionsLog, workspace = _workspaceRoot ?? "" });
            ExecuteJs("window.onProjectMemoryData(" + payload + ")");
        }
        catch { /* IGNORE */ }
    }

    private void HandleSaveProjectMemory(string content)
    {
        try
        {
            if (!string.IsNullOrEmpty(_workspaceRoot) && Directory.Exists(_workspaceRoot))
            {
                string raltebexDir = Path.Combine(_workspaceRoot, ".raltebex");
                if (!Directory.Exists(raltebexDir))
                {
                    Directory.CreateDirectory(raltebexDir);
                }
                // Replaces the whole file with the page's text, unlike UpdateProjectMemory, which
                // appends. With no workspace open, nothing is written and no message is shown.
                File.WriteAllText(Path.Combine(raltebexDir, "memory.md"), content);
                ExecuteJs("window.showAppNotification('Project Memory (.raltebex/memory.md) saved successfully!', 'success')");
            }
        }
        catch (Exception ex)
        {
            ShowNotification("Failed to save memory: " + ex.Message, "error");
        }
    }

    /// <summary>
    /// Sends the selected code and the instruction to the chat completions endpoint and returns the
    /// model's replacement text to the page, keyed by msg_id. A failed first request is retried
    /// once with a fixed fallback model, and errors of any kind end in window.onInlineEditError.
    /// </summary>
    private async Task HandleAiInlineEdit(JsonElement root)
    {
        string msgId = root.GetProperty("msg_id").GetString() ?? ("inline_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        string prompt = root.GetProperty("prompt").GetString() ?? "";
        string selectedCode = root.GetProperty("selected_code").GetString() ?? "";
        string activeFile = root.TryGetProperty("active_file", out var fileEl) ? fileEl.GetString() : "";
        string model = root.TryGetProperty("model", out var modEl) ? modEl.GetString() : "auto-best";
        // A key in the message takes precedence over the signed-in key.
        string key = root.TryGetProperty("api_key", out var kEl) ? kEl.GetString() : _apiKey;

        if (string.IsNullOrEmpty(key))
        {
            // With no key, nothing is sent, and the page gets the sign-in message as an error for
            // this msg_id.
            ExecuteJs($"window.onInlineEditError('{msgId}', 'Please sign in with Google first.')");
            return;
        }

        try
        {
            string systemPrompt = "You are RalteBex Inline Code Generator & Refactor Engine. The user provides a selected code snippet and an instruction. You MUST return ONLY the replacement code snippet. DO NOT wrap in markdown fences (no ```). DO NOT include any explanatory text, greetings, or notes. ONLY output the replacement code.";
            string userPrompt = $"File: {activeFile}\nOriginal Code:\n{selectedCode}\n\nInstruction:\n{prompt}";

            var payload = new
            {
                model = model,
                messages = new[]
                {
                    new { role = "system", content = systemPrompt },
                    new { role = "user", content = userPrompt }
                },
                temperature = 0.3,
                max_tokens = 2500
            };

            var request = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/v1/chat/completions")
            {
                Content = JsonContent.Create(payload),
                Headers = { { "Authorization", "Bearer " + key } }
            };

            HttpResponseMessage response = await _http.SendAsync(request);
            string respString = await response.Content.ReadAsStringAsync();

            // Any non-success status triggers one retry with a fixed model and two extra headers.
            // The retry replaces the response only if it succeeds; otherwise the first response's
            // body and status are used below.
            if (!response.IsSuccessStatusCode)
            {
                var fallbackPayload = new
                {
                    model = "deepseek/deepseek-chat",
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = userPrompt }
                    },
                    temperature = 0.3,
                    max_tokens = 2500
                };

                var fallbackReq = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/v1/chat/completions")
                {
                    Content = JsonContent.Create(fallbackPayload),
                    Headers = {
                        { "Authorization", "Bearer " + key },
                        { "HTTP-Referer", DefaultApiBase },
                        { "X-Title", "RalteBex Code IDE" }
                    }
                };

                var retry = await _http.SendAsync(fallbackReq);
                if (retry.IsSuccessStatusCode)
                {
                    response = retry;
                    respString = await retry.Content.ReadAsStringAsync();
                }
            }

            JsonDocument doc = null;
            try
            {
                // A body that is not JSON is reported as text, cut to 200 characters plus "...".
                // When the body is empty, it is replaced by the status code and reason phrase.
                doc = JsonDocument.Parse(respString);
            }
            catch
            {
                string cleanMsg = respString?.Trim() ?? "";
                if (cleanMsg.Length > 200) cleanMsg = cleanMsg.Substring(0, 200) + "...";
                if (string.IsNullOrEmpty(cleanMsg)) cleanMsg = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
                ExecuteJs($"window.onInlineEditError('{msgId}', {JsonSerializer.Serialize(cleanMsg)})");
                return;
            }

            using (doc)
            {
                // A successful status must carry choices[0].message.content; a missing field
                // throws and lands in the outer catch.
                if (response.IsSuccessStatusCode)
                {
                    var content = doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString() ?? "";
                    
                    // Remove the opening fence, and the closing one when there is one, if the model hallucinated them
                    if (content.StartsWith("```"))
                    {
                        // Example: a reply of ```js, then x = 1, then ``` splits into three lines.
                        // end is 2, and Skip(1).Take(1) leaves x = 1. Without a closing fence, all
                        // lines after the first are kept, and a lone ``` becomes empty.
                        var lines = content.TrimEnd().Split('\n');
                        int end = lines.Length > 1 && lines[^1].TrimStart().StartsWith("```") ? lines.Length - 1 : lines.Length;
                        content = string.Join("\n", lines.Skip(1).Take(end - 1));
                    }
                    
                    string contentJson = JsonSerializer.Serialize(content);
                    ExecuteJs($"window.onInlineEditSuccess('{msgId}', {contentJson})");
                }
                else
                {
                    string eMsg = "AI Refactor failed";
                    // Uses error.message from the body when it is present, otherwise the generic
                    // text.
                    if (doc.RootElement.TryGetProperty("error", out var eEl) && eEl.TryGetProperty("message", out var eMsgEl))
                    {
                        eMsg = eMsgEl.GetString() ?? eMsg;
                    }
                    ExecuteJs($"window.onInlineEditError('{msgId}', {JsonSerializer.Serialize(eMsg)})");
                }
            }
        }
        catch (Exception ex)
        {
            ExecuteJs($"window.onInlineEditError('{msgId}', {JsonSerializer.Serialize(ex.Message)})");
        }
    }

    /// <summary>
    /// Maps a file extension to an editor language id, ignoring case, so App.TSX gives typescript.
    /// Files with no extension or an unknown one get plaintext.
    /// </summary>
    private static string GetMonacoLanguage(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".js" or ".mjs" or ".cjs" => "javascript",
            ".ts" or ".tsx" => "typescript",
            ".php" or ".phtml" => "php",
            ".py" or ".pyw" => "python",
            ".htm" or ".html" => "html",
            ".css" or ".scss" => "css",
            ".json" => "json",
            ".cs" => "csharp",
            ".java" => "java",
            ".cpp" or ".c" or ".h" => "cpp",
            ".go" => "go",
            ".rs" => "rust",
            ".sql" => "sql",
            ".md" or ".markdown" => "markdown",
            ".yml" or ".yaml" => "yaml",
            ".xml" => "xml",
            ".sh" or ".bash" => "shell",
            ".ps1" => "powershell",
            _ => "plaintext"
        };
    }

    /// <summary>
    /// Creates the per-user folder on every call, so callers can write into it without checking.
    /// </summary>
    private string GetAuthFilePath()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalteBexCode");
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, "auth.json");
    }

    /// <summary>
    /// Persists the user object exactly as received and then applies it. The raw JSON is inserted
    /// into the script as an object literal.
    /// </summary>
    private void SaveAndApplyAuth(JsonElement userEl)
    {
        try
        {
            string json = userEl.GetRawText();
            File.WriteAllText(GetAuthFilePath(), json);

            // Missing fields become null, which clears any earlier key or email.
            _apiKey = userEl.TryGetProperty("api_key", out var k) ? k.GetString() : null;
            _userEmail = userEl.TryGetProperty("email", out var e) ? e.GetString() : null;

            ExecuteJs("window.onAuthSuccess(" + json + ")");
        }
        catch { /* IGNORE */ }
    }

    /// <summary>
    /// Removes the saved user file and clears the in-memory credentials. The page callback is
    /// called only if it exists.
    /// </summary>
    private void HandleLogout()
    {
        try
        {
            string path = GetAuthFilePath();
            if (File.Exists(path)) File.Delete(path);

            _apiKey = null;
            _userEmail = null;

            ExecuteJs("window.onLogoutSuccess && window.onLogoutSuccess()");
        }
        catch { /* IGNORE */ }
    }

    /// <summary>
    /// Restores a saved sign-in. The page is told first, and the remaining token count is fetched
    /// afterwards when a key exists. The method is async void, so errors stay inside its catch.
    /// </summary>
    private async void LoadSavedAuth()
    {
        try
        {
            string path = GetAuthFilePath();
            if (File.Exists(path))
            {
                string json = File.ReadAllText(path);
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                _apiKey = root.TryGetProperty("api_key", out var k) ? k.GetString() : null;
                _userEmail = root.TryGetProperty("email", out var e) ? e.GetString() : null;

                ExecuteJs("window.onAuthSuccess(" + json + ")");
                if (!string.IsNullOrEmpty(_apiKey))
                {
                    await RefreshUserQuota(_apiKey);
                }
            }
        }
        catch { /* IGNORE */ }
    }

    /// <summary>
    /// Asks the server for the key's quota, with the key escaped into the query string. Only a
    /// success response whose body starts like a JSON object is parsed. The display is updated only
    /// when success is true and user.tokens_remaining exists.
    /// </summary>
    private async Task RefreshUserQuota(string apiKey)
    {
        try
        {
            var res = await _http.GetAsync(_apiBase + "/api/desktop-auth.php?action=quota&api_key=" + Uri.EscapeDataString(apiKey));
            if (res.IsSuccessStatusCode)
            {
                string s = await res.Content.ReadAsStringAsync();
                if (!string.IsNullOrEmpty(s) && s.TrimStart().StartsWith("{"))
                {
                    using var doc = JsonDocument.Parse(s);
                    // GetBoolean or GetInt64 on a value of another kind throws. The catch swallows
                    // it, and the display stays as it was.
                    if (doc.RootElement.TryGetProperty("success", out var succ) && succ.GetBoolean())
                    {
                        if (doc.RootElement.TryGetProperty("user", out var u) && u.TryGetProperty("tokens_remaining", out var rem))
                        {
                            ExecuteJs($"window.updateQuotaDisplay({rem.GetInt64()})");
                        }
                    }
                }
            }
        }
        catch { /* IGNORE */ }
    }

    /// <summary>
    /// Assembles the full prompt text in fixed sections: workspace tree, a sample of source files,
    /// the active file, the selection, recent AI actions, project memory and finally the
    /// instruction. A section is skipped when its input is missing or empty, and each section has
    /// its own size limit.
    /// </summary>
    private string BuildProjectCodebaseContext(string rootDir, string activeFile, string activeContent, string selectedCode, string prompt)
    {
        var sb = new StringBuilder();

        if (!string.IsNullOrEmpty(rootDir) && Directory.Exists(rootDir))
        {
            string workspaceName = Path.GetFileName(rootDir);
            sb.AppendLine($"=== CURRENT PROJECT WORKSPACE: {workspaceName} ===");
            sb.AppendLine($"Root Directory: {rootDir}");
            sb.AppendLine();

            sb.AppendLine("--- Project Directory Structure ---");
            try
            {
                var patterns = GetIgnorePatterns();
                // Local recursive walker that writes one indented line per entry, two spaces per
                // level.
                void walk(string dir, int depth, int maxDepth)
                {
                    if (depth > maxDepth) return; // limit recursion depth to avoid huge prompt
                    var dInfo = new DirectoryInfo(dir);
                    // Ignore checks compute relative paths from the open workspace's root, not
                    // from rootDir.
                    if (ShouldIgnorePath(dInfo, patterns)) return;

                    var entries = dInfo.GetFileSystemInfos();
                    foreach (var fsi in entries)
                    {
                        if (ShouldIgnorePath(fsi, patterns)) continue;
                        sb.AppendLine(new string(' ', depth * 2) + (fsi is DirectoryInfo ? "📁 " : "📄 ") + fsi.Name);
                        if (fsi is DirectoryInfo di)
                        {
                            walk(di.FullName, depth + 1, maxDepth);
                        }
                    }
                }
                // Depths 0 to 3 are listed, so four levels of nesting appear and deeper entries
                // are omitted.
                walk(rootDir, 0, 3);
            }
            catch { /* IGNORE */ }
            sb.AppendLine();

            // Gather source code files (first 15, to avoid exceeding token limits)
            try
            {
                sb.AppendLine("--- Project Source Code Files ---");
                // Only files with these extensions are read as source.
                var codeExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".cs", ".php", ".js", ".ts", ".py", ".html", ".css", ".json", ".sql", ".csproj", ".xaml", ".go", ".rs", ".java", ".cpp", ".c", ".h" };
                int totalSize = 0;
                var patterns = GetIgnorePatterns();
                // Every file under rootDir is listed before filtering. An unreadable folder there
                // throws, and the catch below then drops the whole file section except its
                // heading.
                var allFiles = Directory.GetFiles(rootDir, "*.*", SearchOption.AllDirectories)
                                        .Where(f => !ShouldIgnorePath(new FileInfo(f), patterns))
                                        .Where(f => codeExtensions.Contains(Path.GetExtension(f)))
                                        .OrderBy(f => f.EndsWith(".sln", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
                                        .Take(15);

                foreach (var f in allFiles)
                {
                    if (totalSize > 25000) break; // limit total context size
                    try
                    {
                        string relPath = Path.GetRelativePath(rootDir, f);
                        string content = File.ReadAllText(f);
                        // Each file counts after truncation, at most 5016 characters. After five
                        // long files the total is 25080, which exceeds 25000 and stops the loop
                        // before a sixth file.
                        if (content.Length > 5000) content = content.Substring(0, 5000) + "\n... [truncated]";
                        sb.AppendLine($"\n[File: {relPath}]");
                        // Each file is fenced with its extension as the language tag, for example
                        // cs for a .cs file.
                        sb.AppendLine("```" + Path.GetExtension(f).TrimStart('.') + "\n" + content + "\n```");
                        totalSize += content.Length;
                    }
                    catch { /* IGNORE */ }
                }
                sb.AppendLine();
            }
            catch { /* IGNORE */ }
        }

        // Active File Context
        if (!string.IsNullOrEmpty(activeFile))
        {
            sb.AppendLine($"=== CURRENTLY ACTIVE FILE IN EDITOR ===");
            sb.AppendLine($"File Path: {activeFile}");
            if (!string.IsNullOrWhiteSpace(activeContent))
            {
                // The active file keeps up to 15000 characters, more than each workspace file
                // gets.
                string activeC = activeContent.Length > 15000 ? activeContent.Substring(0, 15000) + "\n... [truncated]" : activeContent;
                sb.AppendLine("```" + Path.GetExtension(activeFile).TrimStart('.') + "\n" + activeC + "\n```");
            }
            sb.AppendLine();
        }

        // Selected Code Context
        if (!string.IsNullOrWhiteSpace(selectedCode))
        {
            sb.AppendLine($"=== USER SELECTED CODE SNIPPET ===");
            sb.AppendLine("```\n" + selectedCode + "\n```\n");
        }

        // RECENT AI ACTIONS MEMORY
        lock (_actionsLock)
        {
            if (_recentAiActions.Count > 0)
            {
                sb.AppendLine("=== RECENT AI WORKSPACE ACTIONS & WORK LOG ===");
                sb.AppendLine("(The following actions/modifications were recently performed by AI in this workspace. Use this memory to remember your previous work):");
                // Only the 20 newest of the up to 50 logged actions are included.
                foreach (var act in _recentAiActions.TakeLast(20))
                {
                    sb.AppendLine($"- {act}");
                }
                sb.AppendLine();
            }
        }

        // PROJECT MEMORY (.raltebex/memory.md)
        if (!string.IsNullOrEmpty(rootDir) && Directory.Exists(rootDir))
        {
            try
            {
                string memPath = Path.Combine(rootDir, ".raltebex", "memory.md");
                if (File.Exists(memPath))
                {
                    string memContent = File.ReadAllText(memPath);
                    if (!string.IsNullOrWhiteSpace(memContent))
                    {
                        sb.AppendLine("=== PERSISTENT PROJECT MEMORY & KNOWLEDGE BASE (.raltebex/memory.md) ===");
                        // Memory beyond 8000 characters is cut and marked as truncated.
                        sb.AppendLine(memContent.Length > 8000 ? memContent.Substring(0, 8000) + "\n... [truncated]" : memContent);
                        sb.AppendLine();
                    }
                }
            }
            catch { /* IGNORE */ }
        }

        sb.AppendLine("=== USER QUESTION / INSTRUCTION ===");
        // The instruction comes last, after all the context, and is followed by a fixed directive.
        sb.AppendLine(prompt);
        sb.AppendLine("\n[AI Directive: Act as the lead engineer on this project. Analyze the workspace files and source code provided above to directly answer the user's question, find any bugs or security risks, and provide actionable solutions.]");

        return sb.ToString();
    }
}
