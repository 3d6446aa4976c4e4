/*
 * Routes JSON messages posted by the WebView2 page to native handlers and runs the desktop browser
 * sign-in flow. CoreWebView2_WebMessageReceived reads the "action" field, pulls any optional
 * fields with defaults, and calls the matching handler; some cases reply to the page through
 * ExecuteJs. HandleGoogleLogin starts a one-shot loopback HttpListener, opens the system browser
 * at the server's login page, and waits in the background for the redirect carrying a token. It
 * then verifies that token with the server and applies the returned user on the UI thread. Both
 * methods share window state such as _loginListener, _apiBase, _http, _workspaceRoot and
 * _terminalCwds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace RalteBex.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Because the handler is async void, the try block is its only error boundary: anything
        /// thrown here, including a missing field or a failed await, ends up in the catch as an
        /// "Action failed" notification. An action string matching no case, or a null action, is
        /// silently ignored because the switch has no default.
        /// </summary>
        private async void CoreWebView2_WebMessageReceived(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                // WebMessageAsJson carries the page's message as JSON text, so a page that posts a
                // plain string still parses, but GetProperty("action") then throws because the
                // root is not an object.
                using var doc = JsonDocument.Parse(e.WebMessageAsJson);
                var root = doc.RootElement;
                string action = root.GetProperty("action").GetString();

                switch (action)
                {
                    case "check-auth":
                        LoadSavedAuth();
                        break;

                    case "login":
                    case "google-login":
                        await HandleGoogleLogin();
                        break;

                    case "auth-success":
                        // The user object is passed only when present; an auth-success message
                        // without "user" does nothing.
                        if (root.TryGetProperty("user", out var userProp))
                            SaveAndApplyAuth(userProp);
                        break;

                    case "logout":
                        HandleLogout();
                        break;

                    case "open-url":
                    case "open-external":
                    {
                        // UseShellExecute = true makes Windows open the value with its registered
                        // handler, so a web address opens in the default browser. An empty or
                        // missing url is skipped.
                        string url = root.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : null;
                        if (!string.IsNullOrEmpty(url))
                        {
                            Process.Start(new ProcessStartInfo
                            {
                                FileName = url,
                                UseShellExecute = true
                            });
                        }
                        break;
                    }

                    case "get-quota":
                    {
                        // Falls back to the stored _apiKey when the page sends no key; if neither
                        // is set, no quota request is made.
                        string apiKey = root.TryGetProperty("api_key", out var keyProp) ? keyProp.GetString() : _apiKey;
                        if (!string.IsNullOrEmpty(apiKey))
                            await RefreshUserQuota(apiKey);
                        break;
                    }

                    case "open-folder-dialog":
                        OpenFolderDialogAction();
                        break;

                    case "switch-workspace":
                    {
                        string path = root.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;
                        // Only an existing directory becomes the workspace root; a path that no
                        // longer exists is ignored without a message.
                        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                            SetWorkspaceRoot(path);
                        break;
                    }

                    case "remove-workspace":
                    {
                        string rmPath = root.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : null;
                        if (!string.IsNullOrEmpty(rmPath))
                        {
                            // Removal is case-insensitive and removes every matching entry, so
                            // "C:\Proj" also drops "c:\proj". No existence check is made, so stale
                            // entries can still be removed. The list is persisted before the page
                            // is told to redraw.
                            _workspaceProjects.RemoveAll(p => string.Equals(p, rmPath, StringComparison.OrdinalIgnoreCase));
                            SaveWorkspaceState();
                            SendWorkspacesUpdate();
                        }
                        break;
                    }

                    case "get-workspaces":
                        SendWorkspacesUpdate();
                        break;

                    case "get-file-for-diff":
                    {
                        // Missing fields default to empty strings so the reply payload always has
                        // all three properties.
                        string path = root.TryGetProperty("path", out var pathProp) ? pathProp.GetString() : "";
                        string snippetId = root.TryGetProperty("snippetId", out var snippetProp) ? snippetProp.GetString() : "";
                        string content = "";
                        if (!string.IsNullOrEmpty(path))
                        {
                            string fullPath = path;
                            // Relative paths are resolved against the workspace root when one is
                            // set; with no root they are tried relative to the process's current
                            // directory.
                            if (!Path.IsPathRooted(fullPath) && !string.IsNullOrEmpty(_workspaceRoot))
                                fullPath = Path.Combine(_workspaceRoot, path);
                            // A missing file is not an error here: content stays empty and the
                            // page still gets a reply.
                            if (File.Exists(fullPath))
                            {
                                try
                                {
                                    content = File.ReadAllText(fullPath);
                                }
                                catch (Exception ex)
                                {
                                    ShowNotification("Cannot read file: " + ex.Message, "error");
                                    // This break leaves the whole switch, so on a read failure the
                                    // page gets only the notification and onDiffFileLoaded is not
                                    // called.
                                    break;
                                }
                            }
                        }
                        // Serializing with JsonSerializer produces a valid JavaScript object
                        // literal, so path and content are embedded in the script without manual
                        // escaping.
                        string payload = JsonSerializer.Serialize(new { path = path, snippetId = snippetId, content = content });
                        ExecuteJs("window.onDiffFileLoaded && window.onDiffFileLoaded(" + payload + ")");
                        break;
                    }

                    case "open-dir":
                    {
                        // GetProperty throws when "path" is absent; this and the other
                        // required-field reads below rely on the outer catch to report the error.
                        string path = root.GetProperty("path").GetString();
                        if (!string.IsNullOrEmpty(path) && Directory.Exists(path))
                        {
                            ListDirectory(path);
                            // Opening a directory also moves the first terminal's working
                            // directory to it. The page is told through setTerminalCwd, and the
                            // path is serialized so quotes and backslashes stay intact.
                            _terminalCwds["term_1"] = path;
                            ExecuteJs("window.setTerminalCwd(" + JsonSerializer.Serialize(path) + ")");
                        }
                        break;
                    }

                    case "open-file":
                    {
                        string path = root.GetProperty("path").GetString();
                        // Line defaults to 1 when omitted; a non-numeric "line" makes GetInt32
                        // throw.
                        int line = root.TryGetProperty("line", out var lineProp) ? lineProp.GetInt32() : 1;
                        if (!string.IsNullOrEmpty(path))
                            OpenFile(path, line);
                        break;
                    }

                    case "save-file":
                    {
                        string path = root.GetProperty("path").GetString();
                        string content = root.GetProperty("content").GetString();
                        // An empty content string is allowed, so a file can be saved as empty;
                        // only a JSON null content is skipped.
                        if (!string.IsNullOrEmpty(path) && content != null)
                            SaveFile(path, content);
                        break;
                    }

                    case "create-file":
                    {
                        // Without "dir" the new file goes into the workspace root. A null content
                        // from JSON is turned into an empty file.
                        string dir = root.TryGetProperty("dir", out var dirProp) ? dirProp.GetString() : _workspaceRoot;
                        string name = root.GetProperty("name").GetString();
                        string content = root.TryGetProperty("content", out var contentProp) ? contentProp.GetString() : "";
                        if (!string.IsNullOrEmpty(name))
                            CreateFileAction(dir, name, content ?? "");
                        break;
                    }

                    case "create-folder":
                    {
                        string dir = root.TryGetProperty("dir", out var dirProp) ? dirProp.GetString() : _workspaceRoot;
                        string name = root.GetProperty("name").GetString();
                        if (!string.IsNullOrEmpty(name))
                            CreateFolderAction(dir, name);
                        break;
                    }

                    case "rename-file":
                    {
                        string oldPath = root.GetProperty("old_path").GetString();
                        string newName = root.GetProperty("new_name").GetString();
                        if (!string.IsNullOrEmpty(oldPath) && !string.IsNullOrEmpty(newName))
                            RenameFileAction(oldPath, newName);
                        break;
                    }

                    case "delete-file":
                    {
                        string path = root.GetProperty("path").GetString();
                        if (!string.IsNullOrEmpty(path))
                            DeleteFileAction(path);
                        break;
                    }

                    case "reveal-in-explorer":
                    {
                        string path = root.GetProperty("path").GetString();
                        if (!string.IsNullOrEmpty(path))
                            RevealInExplorerAction(path);
                        break;
                    }

                    case "quick-search":
                    {
                        // An empty query is still passed on; only a JSON null is skipped.
                        string query = root.GetProperty("query").GetString();
                        if (query != null)
                            GlobalSearchAction(query);
                        break;
                    }

                    case "list-all-files":
                        ListAllWorkspaceFilesAction();
                        break;

                    case "terminal-exec":
                    case "terminal-send":
                    {
                        // "cmd" wins over "data"; if neither is present the command is empty and
                        // nothing runs.
                        string cmd = root.TryGetProperty("cmd", out var cmdProp) ? cmdProp.GetString()
                            : root.TryGetProperty("data", out var dataProp) ? dataProp.GetString() : "";
                        string termId = root.TryGetProperty("term_id", out var termProp) ? termProp.GetString() : "term_1";
                        string shell = root.TryGetProperty("shell", out var shellProp) ? shellProp.GetString() : "powershell";
                        string cwd = root.TryGetProperty("cwd", out var cwdProp) ? cwdProp.GetString() : null;
                        if (!string.IsNullOrEmpty(cmd))
                        {
                            // Trailing CR and LF are stripped, so "dir\r\n" from the page becomes
                            // "dir". The command is recorded through RecordAiAction before it is
                            // started.
                            string command = cmd.TrimEnd('\r', '\n');
                            RecordAiAction("TERMINAL_EXEC: " + command);
                            // The ?? fallbacks cover fields sent as explicit JSON null, which
                            // TryGetProperty reports as present.
                            ExecuteTerminalCommand(command, termId ?? "term_1", shell ?? "powershell", cwd);
                        }
                        break;
                    }

                    case "terminal-kill":
                    {
                        string termId = root.TryGetProperty("term_id", out var termProp) ? termProp.GetString() : "term_1";
                        // An explicit null or empty term_id skips the kill, while a missing one
                        // targets "term_1".
                        if (!string.IsNullOrEmpty(termId))
                            KillTerminalProcess(termId);
                        break;
                    }

                    case "ai-inline-edit":
                        await HandleAiInlineEdit(root);
                        break;

                    case "ai-apply-action":
                        ApplyAiFileAction(root);
                        break;

                    case "ai-chat":
                        await HandleAiChat(root);
                        break;

                    case "get-project-memory":
                        HandleGetProjectMemory();
                        break;

                    case "save-project-memory":
                    {
                        string content = root.TryGetProperty("content", out var contentProp) ? contentProp.GetString() : "";
                        // A null content is saved as an empty string.
                        HandleSaveProjectMemory(content ?? "");
                        break;
                    }

                    case "git-status":
                        HandleGitStatus();
                        break;

                    case "git-init":
                        HandleGitInit();
                        break;

                    case "git-commit":
                    {
                        // The fixed message is used both when "message" is missing and when it is
                        // null.
                        string message = root.TryGetProperty("message", out var msgProp) ? msgProp.GetString() : "Update code via RalteBex AI";
                        HandleGitCommit(message ?? "Update code via RalteBex AI");
                        break;
                    }

                    case "git-push":
                        HandleGitPush();
                        break;

                    case "git-diff":
                        HandleGitDiffForAi();
                        break;

                    case "ai-autocomplete":
                        await HandleAiAutocomplete(root);
                        break;

                    case "http-client-send":
                        await HandleHttpClientSend(root);
                        break;

                    case "db-connect":
                        await HandleDbConnect(root);
                        break;

                    case "db-get-schema":
                        await HandleDbGetSchema(root);
                        break;

                    case "db-query":
                        await HandleDbQuery(root);
                        break;

                    case "ftp-deploy":
                        await HandleFtpDeploy(root);
                        break;

                    case "scaffold-project":
                        await HandleScaffoldProject(root);
                        break;

                    case "index-codebase":
                        HandleIndexCodebase();
                        break;

                    case "check-for-updates":
                        // Called without await, so this case returns at once and the message
                        // handler does not wait for the update check.
                        CheckForUpdatesAsync(true);
                        break;

                    case "download-and-install-update":
                    {
                        // The url may be null here; it is passed on unchecked, and this call is
                        // also not awaited.
                        string url = root.TryGetProperty("url", out var urlProp) ? urlProp.GetString() : null;
                        DownloadAndInstallUpdateAsync(url);
                        break;
                    }

                    case "rag-natural-search":
                    {
                        string query = root.TryGetProperty("query", out var queryProp) ? queryProp.GetString() : "";
                        // A missing or null query becomes an empty string before the search runs.
                        HandleNaturalLanguageSearch(query ?? "");
                        break;
                    }

                    case "submit-feedback":
                        await HandleSubmitFeedback(root);
                        break;

                    case "docker-status":
                        HandleDockerStatus();
                        break;

                    case "docker-action":
                        HandleDockerAction(root);
                        break;

                    case "docker-logs":
                        HandleDockerLogs(root);
                        break;

                    case "security-audit-scan":
                        HandleSecurityAuditScan();
                        break;
                }
            }
            catch (Exception ex)
            {
                // The exception message is shown as it is, so errors from handlers awaited above
                // reach the user through this one place.
                ShowNotification("Action failed: " + ex.Message, "error");
            }
        }

        /// <summary>
        /// Returns as soon as the browser has been launched; the callback wait and token check
        /// continue on background tasks, so the awaiting message handler does not block on the user
        /// signing in.
        /// </summary>
        private async Task HandleGoogleLogin()
        {
            HttpListener listener = null;
            try
            {
                // Find a random free port to prevent port permission failures (e.g. 403 Forbidden) under restricted environments
                var tempSocketListener = new TcpListener(IPAddress.Loopback, 0);
                tempSocketListener.Start();
                // Port 0 asks the OS for any free loopback port; the temporary listener is stopped
                // right away so HttpListener can bind that same port.
                int dynamicPort = ((IPEndPoint)tempSocketListener.LocalEndpoint).Port;
                tempSocketListener.Stop();

                // HttpListener prefixes must end with a slash, which is why the callback URL ends
                // in "/callback/".
                string dynamicCallbackUrl = $"http://127.0.0.1:{dynamicPort}/callback/";

                // Stopping any earlier listener cancels a sign-in still waiting from a previous
                // click. Its pending GetContextAsync then ends with an exception, which the empty
                // catch in that background task swallows.
                _loginListener?.Stop();
                listener = _loginListener = new HttpListener();
                listener.Prefixes.Add(dynamicCallbackUrl);
                listener.Start();

                string url = $"{_apiBase}/api/desktop-auth.php?action=desktop_login&switch=1&redirect_uri={Uri.EscapeDataString(dynamicCallbackUrl)}";

                // Open Google login OS browser
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });

                // Wait for callback
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Only the first request to the listener is handled. Any request, even one
                        // without a token, ends the wait.
                        var context = await listener.GetContextAsync();
                        var query = System.Web.HttpUtility.ParseQueryString(context.Request.Url.Query);
                        // A callback without a token is stopped here with no notification; the
                        // browser still shows the success page.
                        string token = query["token"];

                        // Send a success response in browser
                        byte[] buffer = Encoding.UTF8.GetBytes("<html><body><h2>Login Successful</h2><p>You may close this window and return to RalteBex Desktop.</p><script>setTimeout(()=>window.close(),3000);</script></body></html>");
                        // The page is written before the token is verified, so the browser shows
                        // "Login Successful" whatever the server later answers.
                        context.Response.ContentLength64 = buffer.Length;
                        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
                        context.Response.OutputStream.Close();

                        // The listener is stopped after this one response, so the port is released
                        // and later requests are refused.
                        listener.Stop();

                        if (!string.IsNullOrEmpty(token))
                        {
                            _ = Task.Run(async () =>
                            {
                                try
                                {
                                    var verifyReq = new { action = "verify", token = token };
                                    // The token is posted as JSON {action: "verify", token}. The
                                    // status code is not checked, and a non-JSON body makes
                                    // ReadFromJsonAsync throw into the catch below.
                                    var verifyRes = await _http.PostAsJsonAsync($"{_apiBase}/api/auth-token.php", verifyReq);
                                    var verifyObj = await verifyRes.Content.ReadFromJsonAsync<JsonElement>();
                                    // Only an object under "data" counts as success; a missing,
                                    // null or non-object value is reported as a rejected token.
                                    if (verifyObj.TryGetProperty("data", out var dataProp) && dataProp.ValueKind == JsonValueKind.Object)
                                    {
                                        // SaveAndApplyAuth touches window state, so it is
                                        // marshalled to the UI thread; BeginInvoke queues it
                                        // without blocking this background task.
                                        Dispatcher.BeginInvoke(new Action(() => SaveAndApplyAuth(dataProp)));
                                    }
                                    else
                                    {
                                        // Invoke blocks this background task until the
                                        // notification has been shown on the UI thread.
                                        Dispatcher.Invoke(() => ShowNotification("Sign-in failed: the token was not accepted.", "error"));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Dispatcher.Invoke(() => ShowNotification("Sign-in failed: " + ex.Message, "error"));
                                }
                            });
                        }
                    }
                    catch { }
                });
            }
            catch (Exception ex)
            {
                try
                {
                    // Stop is wrapped in its own try so a failure while stopping cannot hide the
                    // original error reported below.
                    listener?.Stop();
                }
                catch { }
                ShowNotification("OAuth initialization error: " + ex.Message, "error");
            }
        }
    }
}
