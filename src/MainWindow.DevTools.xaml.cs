/*
 * Serves the developer tools of the embedded web page: inline AI code completion, a hand-built
 * HTTP request tester, MySQL browsing and querying through a child PHP process, and FTP upload of
 * the open workspace. Each handler reads its arguments from a JsonElement and answers by calling a
 * window callback through ExecuteJs, sending an empty or error result in place of an exception.
 * The two HTTP handlers await _http directly. The database and FTP handlers do their work inside
 * Task.Run and route every ExecuteJs call through Dispatcher.Invoke. The three database handlers
 * share ReadPhpOutput for a bounded wait and TryNormalizeJsonObject to check what PHP printed
 * before it is spliced into script.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Text.Json;

namespace RalteBex.UI
{
    public partial class MainWindow : Window
    {
        #region AI Autocomplete Handler
        /// <summary>
        /// Builds a fill-in-the-middle prompt from the code before and after the cursor and posts
        /// it to a chat-completions endpoint. It answers window.onAutocompleteResult with reqId and
        /// either the cleaned completion or an empty string.
        /// </summary>
        private async Task HandleAiAutocomplete(JsonElement root)
        {
            // GetProperty throws when req_id is absent, and this runs before the try block. The
            // timestamp fallback applies only when req_id is present but null. The id is later
            // placed inside single quotes in the generated JavaScript.
            var reqId = root.GetProperty("req_id").GetString() ?? "ac_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string prefix = root.TryGetProperty("prefix", out var pProp) ? pProp.GetString() ?? "" : "";
            string suffix = root.TryGetProperty("suffix", out var sProp) ? sProp.GetString() ?? "" : "";
            string lang = root.TryGetProperty("lang", out var lProp) ? lProp.GetString() : "plaintext";
            
            // The shared _apiKey is used only when api_key is missing altogether; an api_key sent
            // as JSON null gives a null key.
            string key = root.TryGetProperty("api_key", out var kProp) ? kProp.GetString() : _apiKey;
            string provider = root.TryGetProperty("custom_provider", out var cpProp) ? cpProp.GetString() ?? "raltebex" : "raltebex";
            string cKey = root.TryGetProperty("custom_api_key", out var ckProp) ? ckProp.GetString() ?? "" : "";
            string cBase = root.TryGetProperty("custom_base_url", out var cbProp) ? cbProp.GetString() ?? "" : "";
            string cModel = root.TryGetProperty("custom_model", out var cmProp) ? cmProp.GetString() ?? "" : "";
            bool useCustom = provider == "custom";
            // A custom base URL loses its trailing slashes, and an empty one falls back to a local
            // default.
            string cUrl = string.IsNullOrEmpty(cBase) ? "http://localhost:1234/v1" : cBase.TrimEnd('/');
            string endpoint = !useCustom ? _apiBase + "/v1/chat/completions" : cUrl.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase) ? cUrl : cUrl + "/chat/completions";

            // The early empty answer happens only when both keys are empty and the provider is the
            // default one or empty. A custom provider with no key still sends its request, with an
            // empty bearer token.
            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(cKey))
            {
                // If no key, return empty suggestion gracefully
                if (provider == "raltebex" || string.IsNullOrEmpty(provider))
                {
                    ExecuteJs($"window.onAutocompleteResult && window.onAutocompleteResult('{reqId}', '')");
                    return;
                }
            }

            try
            {
                // Build inline code FIM prompt
                string systemPrompt = $"You are a high-speed inline code autocomplete engine for {lang}. Complete the code at the cursor position. Return ONLY the code to be inserted at the cursor. DO NOT use markdown fences (no ```). DO NOT repeat existing prefix or suffix code. Return ONLY pure continuation code.";
                // The [CURSOR] marker separates the two code halves so the model can tell where
                // the insertion goes.
                string userPrompt = $"Code before cursor:\n{prefix}\n\n[CURSOR]\n\nCode after cursor:\n{suffix}";

                // The model is "auto-economy" unless a custom provider names its own model. A low
                // temperature and a 60-token cap keep suggestions short and close to
                // deterministic.
                var body = new
                {
                    model = useCustom && !string.IsNullOrEmpty(cModel) ? cModel : "auto-economy",
                    messages = new[]
                    {
                        new { role = "system", content = systemPrompt },
                        new { role = "user", content = userPrompt }
                    },
                    temperature = 0.2,
                    max_tokens = 60
                };

                // The custom key authorizes custom endpoints and the gateway key authorizes
                // everything else.
                var req = new HttpRequestMessage(HttpMethod.Post, endpoint)
                {
                    Content = JsonContent.Create(body),
                    Headers = { { "Authorization", $"Bearer {(useCustom ? cKey : key)}" } }
                };

                var response = await _http.SendAsync(req);
                var respString = await response.Content.ReadAsStringAsync();

                // The retry applies only to the gateway, never to a custom provider. It resends
                // the same prompts with a fixed model and extra Referer and title headers.
                if (!response.IsSuccessStatusCode && !useCustom)
                {
                    // Fallback to fastest/stable deepseek-chat if auto fails on the gateway
                    var fallbackBody = new
                    {
                        model = "deepseek/deepseek-chat",
                        messages = new[]
                        {
                            new { role = "system", content = systemPrompt },
                            new { role = "user", content = userPrompt }
                        },
                        temperature = 0.2,
                        max_tokens = 60
                    };

                    var fallbackReq = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/v1/chat/completions")
                    {
                        Content = JsonContent.Create(fallbackBody),
                        Headers = { 
                            { "Authorization", $"Bearer {key}" },
                            { "HTTP-Referer", DefaultApiBase },
                            { "X-Title", "RalteBex Code IDE" }
                        }
                    };
                    var fallbackResp = await _http.SendAsync(fallbackReq);
                    // When the retry also fails, respString keeps the first error body. That body
                    // normally has no choices array, so it ends in an empty suggestion.
                    if (fallbackResp.IsSuccessStatusCode)
                    {
                        respString = await fallbackResp.Content.ReadAsStringAsync();
                    }
                }

                // A body that is not JSON throws here, and the catch below turns it into an empty
                // suggestion.
                using var doc = JsonDocument.Parse(respString);
                var respRoot = doc.RootElement;

                if (respRoot.TryGetProperty("choices", out var choicesProp) && choicesProp.GetArrayLength() > 0)
                {
                    var choice = choicesProp[0];
                    // A choice without message or content throws and is answered the same empty
                    // way.
                    var resText = choice.GetProperty("message").GetProperty("content").GetString() ?? "";
                    
                    // Clean results
                    resText = resText.TrimStart('\r', '\n');
                    // This strips a fenced reply. For "```js\nfoo()\n```" the lines are
                    // ["```js","foo()","```"], end is 2, and Skip(1).Take(1) keeps "foo()". A lone
                    // "```js" line gives end 1 and an empty result.
                    if (resText.StartsWith("```"))
                    {
                        var lines = resText.TrimEnd().Split('\n');
                        // The closing fence is dropped only if the last line starts with one;
                        // otherwise every line after the opening fence is kept.
                        int end = lines.Length > 1 && lines[^1].TrimStart().StartsWith("```") ? lines.Length - 1 : lines.Length;
                        resText = string.Join('\n', lines.Skip(1).Take(end - 1));
                    }

                    // Serializing gives a quoted, escaped string literal that JavaScript accepts
                    // as is.
                    string escaped = JsonSerializer.Serialize(resText);
                    ExecuteJs($"window.onAutocompleteResult && window.onAutocompleteResult('{reqId}', {escaped})");
                }
                else
                {
                    ExecuteJs($"window.onAutocompleteResult && window.onAutocompleteResult('{reqId}', '')");
                }
            }
            catch
            {
                // Any failure, network errors included, still delivers an empty suggestion for
                // this reqId.
                ExecuteJs($"window.onAutocompleteResult && window.onAutocompleteResult('{reqId}', '')");
            }
        }
        #endregion

        #region HTTP Client API Tester Handler
        /// <summary>
        /// Sends one user-described HTTP request through _http. It reports status, reason, timing,
        /// byte size, headers and body text, or an error, to window.onHttpClientResponse.
        /// </summary>
        private async Task HandleHttpClientSend(JsonElement root)
        {
            var reqId = root.GetProperty("req_id").GetString() ?? "http_" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string method = root.TryGetProperty("method", out var mProp) ? mProp.GetString() ?? "GET" : "GET";
            string url = root.TryGetProperty("url", out var uProp) ? uProp.GetString() ?? "" : "";
            string bodyText = root.TryGetProperty("body", out var bProp) ? bProp.GetString() ?? "" : "";
            // A body_type sent as JSON null leaves this null, which selects text/plain below.
            string bodyType = root.TryGetProperty("body_type", out var btProp) ? btProp.GetString() : "json";

            if (string.IsNullOrWhiteSpace(url))
            {
                // The doubled braces become a JavaScript object literal carrying only req_id and
                // the error.
                ExecuteJs($"window.onHttpClientResponse && window.onHttpClientResponse({{ req_id: '{reqId}', error: 'URL is required.' }})");
                return;
            }

            if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                url = "http://" + url;
            }

            // SendAsync uses the default completion option and finishes only after the whole body
            // is buffered. The measured time therefore covers building the request, the round trip
            // and the body download.
            var sw = Stopwatch.StartNew();
            try
            {
                // Upper-casing lets "post" compare equal to HttpMethod.Post below; a method string
                // that is not a valid token throws into the catch.
                var httpMethod = new HttpMethod(method?.ToUpperInvariant() ?? "GET");
                using var reqMsg = new HttpRequestMessage(httpMethod, url);

                // Headers
                if (root.TryGetProperty("headers", out var hProp) && hProp.ValueKind == JsonValueKind.Object)
                {
                    foreach (var prop in hProp.EnumerateObject())
                    {
                        // A header value that is not a JSON string makes GetString throw, which
                        // ends in the error response.
                        string val = prop.Value.GetString() ?? "";
                        // Empty values are skipped. Content-Type is skipped because it belongs to
                        // the content, and it is set from body_type when a body is attached.
                        if (!string.IsNullOrEmpty(val) && !prop.Name.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                        {
                            reqMsg.Headers.TryAddWithoutValidation(prop.Name, val);
                        }
                    }
                }

                // Content body
                if (httpMethod != HttpMethod.Get && httpMethod != HttpMethod.Head && !string.IsNullOrEmpty(bodyText))
                {
                    string contentType = bodyType == "json" ? "application/json" : "text/plain";
                    reqMsg.Content = new StringContent(bodyText, Encoding.UTF8, contentType);
                }

                using var resp = await _http.SendAsync(reqMsg);
                sw.Stop();

                // Reading bytes lets size_bytes count bytes rather than characters. The text is
                // always decoded as UTF-8 whatever charset the server names.
                var contentBytes = await resp.Content.ReadAsByteArrayAsync();
                string content = Encoding.UTF8.GetString(contentBytes);

                // Content headers are copied after response headers, so on a shared name the
                // content header wins. Repeated values are joined with ", ".
                var respHeaders = new Dictionary<string, string>();
                foreach (var h in resp.Headers)
                {
                    respHeaders[h.Key] = string.Join(", ", h.Value);
                }
                foreach (var h in resp.Content.Headers)
                {
                    respHeaders[h.Key] = string.Join(", ", h.Value);
                }

                var responseObj = new
                {
                    req_id = reqId,
                    status = (int)resp.StatusCode,
                    reason = resp.ReasonPhrase ?? "OK",
                    time_ms = sw.ElapsedMilliseconds,
                    size_bytes = contentBytes.Length,
                    headers = respHeaders,
                    content = content
                };

                string tosend = JsonSerializer.Serialize(responseObj);
                ExecuteJs($"window.onHttpClientResponse && window.onHttpClientResponse({tosend})");
            }
            catch (Exception ex)
            {
                sw.Stop();
                // The error report still carries the time spent before the failure.
                var errObj = new { req_id = reqId, error = ex.Message, time_ms = sw.ElapsedMilliseconds };
                ExecuteJs($"window.onHttpClientResponse && window.onHttpClientResponse({JsonSerializer.Serialize(errObj)})");
            }
        }
        #endregion

        #region Database Studio Handlers
        /// <summary>
        /// Runs on the thread pool and starts PHP to list the databases visible to the given MySQL
        /// login. It reports the result to window.onDbConnectResult.
        /// </summary>
        private Task HandleDbConnect(JsonElement root)
        {
            return Task.Run(() =>
            {
                var dbType = root.TryGetProperty("db_type", out var dbtypeProp) ? dbtypeProp.GetString() : "mysql";
                // A property sent as JSON null yields null here, and the environment assignments
                // below turn that into an empty string.
                string host = root.TryGetProperty("host", out var hProp) ? hProp.GetString() : "127.0.0.1";
                string port = root.TryGetProperty("port", out var pProp) ? pProp.GetString() : "3306";
                string user = root.TryGetProperty("user", out var uProp) ? uProp.GetString() : "root";
                string pass = root.TryGetProperty("pass", out var passProp) ? passProp.GetString() ?? "" : "";

                try
                {
                    // Use local PHP executable to do a high-speed synchronous query without native dependencies!
                    string phpPath = @"C:\xampp\php\php.exe";
                    // If the fixed install path is missing, the bare name "php" is resolved
                    // through the PATH search that Process.Start performs when UseShellExecute is
                    // false.
                    if (!File.Exists(phpPath)) phpPath = "php";

                    // The doubled braces survive interpolation as single PHP braces. The
                    // connection values reach PHP only through getenv, so they never appear in the
                    // script text.
                    string phpScript = $@"
try {{
    $pdo = new PDO('mysql:host=' . getenv('DB_HOST') . ';port=' . getenv('DB_PORT'), getenv('DB_USER'), getenv('DB_PASS'), [PDO::ATTR_ERRMODE => PDO::ERRMODE_EXCEPTION]);
    $stmt = $pdo->query('SHOW DATABASES');
    $dbs = $stmt->fetchAll(PDO::FETCH_COLUMN);
    echo json_encode(['success' => true, 'databases' => $dbs]);
}} catch (Exception $e) {{
    echo json_encode(['success' => false, 'error' => $e->getMessage()]);
}}";

                    var psi = new ProcessStartInfo
                    {
                        FileName = phpPath,
                        Arguments = $"-r \"{phpScript.Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ")}\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    psi.Environment["DB_HOST"] = host ?? "";
                    psi.Environment["DB_PORT"] = port ?? "";
                    psi.Environment["DB_USER"] = user ?? "";
                    psi.Environment["DB_PASS"] = pass ?? "";

                    using var proc = Process.Start(psi);
                    // Waits at most five seconds, and a timeout throws into the catch below.
                    string output = ReadPhpOutput(proc, 5000);

                    // Output that is not one JSON object, such as a PHP warning printed before the
                    // JSON, is replaced by a generic failure object.
                    if (!TryNormalizeJsonObject(output, out output))
                    {
                        output = JsonSerializer.Serialize(new { success = false, error = "Invalid response from PHP." });
                    }

                    // The work runs off the UI thread, so the result is handed to ExecuteJs on the
                    // dispatcher thread.
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs($"window.onDbConnectResult && window.onDbConnectResult({output})");
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        // The exception message is serialized into a quoted string so it can sit
                        // inside the object literal.
                        ExecuteJs($"window.onDbConnectResult && window.onDbConnectResult({{ success: false, error: {JsonSerializer.Serialize(ex.Message)} }})");
                    });
                }
            });
        }

        /// <summary>
        /// Opens the named database through PHP and returns every table with its column
        /// descriptions to window.onDbSchemaResult.
        /// </summary>
        private Task HandleDbGetSchema(JsonElement root)
        {
            return Task.Run(() =>
            {
                string host = root.TryGetProperty("host", out var hProp) ? hProp.GetString() : "127.0.0.1";
                string port = root.TryGetProperty("port", out var pProp) ? pProp.GetString() : "3306";
                string user = root.TryGetProperty("user", out var uProp) ? uProp.GetString() : "root";
                string pass = root.TryGetProperty("pass", out var passProp) ? passProp.GetString() ?? "" : "";
                string dbName = root.TryGetProperty("database", out var dProp) ? dProp.GetString() : "";

                try
                {
                    string phpPath = @"C:\xampp\php\php.exe";
                    if (!File.Exists(phpPath)) phpPath = "php";

                    // Get tables and column definitions (columns)
                    string phpScript = $@"
try {{
    $pdo = new PDO('mysql:host=' . getenv('DB_HOST') . ';port=' . getenv('DB_PORT') . ';dbname=' . getenv('DB_NAME'), getenv('DB_USER'), getenv('DB_PASS'), [PDO::ATTR_ERRMODE => PDO::ERRMODE_EXCEPTION]);
    $tablesStmt = $pdo->query('SHOW TABLES');
    $tables = $tablesStmt->fetchAll(PDO::FETCH_COLUMN);
    $schema = [];
    foreach ($tables as $t) {{
        $colStmt = $pdo->query('DESCRIBE `' . $t . '`');
        $cols = $colStmt->fetchAll(PDO::FETCH_ASSOC);
        $schema[$t] = $cols;
    }}
    echo json_encode(['success' => true, 'database' => getenv('DB_NAME'), 'tables' => $schema]);
}} catch (Exception $e) {{
    echo json_encode(['success' => false, 'error' => $e->getMessage()]);
}}";

                    var psi = new ProcessStartInfo
                    {
                        FileName = phpPath,
                        Arguments = $"-r \"{phpScript.Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ")}\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    psi.Environment["DB_HOST"] = host ?? "";
                    psi.Environment["DB_PORT"] = port ?? "";
                    psi.Environment["DB_USER"] = user ?? "";
                    psi.Environment["DB_PASS"] = pass ?? "";
                    psi.Environment["DB_NAME"] = dbName ?? "";

                    using var proc = Process.Start(psi);
                    // The schema walk gets six seconds because it issues one query per table.
                    string output = ReadPhpOutput(proc, 6000);

                    if (!TryNormalizeJsonObject(output, out output))
                    {
                        output = JsonSerializer.Serialize(new { success = false, error = "Invalid response from PHP." });
                    }

                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs($"window.onDbSchemaResult && window.onDbSchemaResult({output})");
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs($"window.onDbSchemaResult && window.onDbSchemaResult({{ success: false, error: {JsonSerializer.Serialize(ex.Message)} }})");
                    });
                }
            });
        }

        /// <summary>
        /// Runs one SQL statement taken from the page through PHP. It returns its rows and row
        /// count to window.onDbQueryResult, with the elapsed milliseconds as a second argument.
        /// </summary>
        private Task HandleDbQuery(JsonElement root)
        {
            return Task.Run(() =>
            {
                string host = root.TryGetProperty("host", out var hProp) ? hProp.GetString() : "127.0.0.1";
                string port = root.TryGetProperty("port", out var pProp) ? pProp.GetString() : "3306";
                // Unlike the other handlers, nulls here are replaced at once, which is why the
                // environment assignments below need no ?? for these values.
                string user = root.TryGetProperty("user", out var uProp) ? uProp.GetString() ?? "root" : "root";
                string pass = root.TryGetProperty("pass", out var passProp) ? passProp.GetString() ?? "" : "";
                string dbName = root.TryGetProperty("database", out var dProp) ? dProp.GetString() ?? "" : "";
                // A missing or null sql runs "SELECT 1".
                string sql = root.TryGetProperty("sql", out var sProp) ? sProp.GetString() ?? "SELECT 1" : "SELECT 1";

                // The timing includes PHP process start-up as well as the query itself.
                var sw = Stopwatch.StartNew();
                try
                {
                    string phpPath = @"C:\xampp\php\php.exe";
                    if (!File.Exists(phpPath)) phpPath = "php";

                    // The SQL is read from DB_SQL rather than written into the script. A statement
                    // that yields no result object gives an empty row list with count 0.
                    string phpScript = $@"
try {{
    $pdo = new PDO('mysql:host=' . getenv('DB_HOST') . ';port=' . getenv('DB_PORT') . ';dbname=' . getenv('DB_NAME'), getenv('DB_USER'), getenv('DB_PASS'), [PDO::ATTR_ERRMODE => PDO::ERRMODE_EXCEPTION]);
    $stmt = $pdo->query(getenv('DB_SQL'));
    $rows = $stmt ? $stmt->fetchAll(PDO::FETCH_ASSOC) : [];
    echo json_encode(['success' => true, 'rows' => $rows, 'count' => count($rows)]);
}} catch (Exception $e) {{
    echo json_encode(['success' => false, 'error' => $e->getMessage()]);
}}";

                    var psi = new ProcessStartInfo
                    {
                        FileName = phpPath,
                        Arguments = $"-r \"{phpScript.Replace("\"", "\\\"").Replace("\r", "").Replace("\n", " ")}\"",
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    psi.Environment["DB_HOST"] = host ?? "";
                    psi.Environment["DB_PORT"] = port ?? "";
                    psi.Environment["DB_USER"] = user;
                    psi.Environment["DB_PASS"] = pass;
                    psi.Environment["DB_NAME"] = dbName;
                    psi.Environment["DB_SQL"] = sql;

                    using var proc = Process.Start(psi);
                    // The query gets the longest wait of the three, ten seconds.
                    string output = ReadPhpOutput(proc, 10000);
                    sw.Stop();

                    if (!TryNormalizeJsonObject(output, out output))
                    {
                        output = JsonSerializer.Serialize(new { success = false, error = "Invalid response from PHP." });
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // The elapsed time is passed as a second callback argument, outside the
                        // result object.
                        ExecuteJs($"window.onDbQueryResult && window.onDbQueryResult({output}, {sw.ElapsedMilliseconds})");
                    });
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs($"window.onDbQueryResult && window.onDbQueryResult({{ success: false, error: {JsonSerializer.Serialize(ex.Message)} }}, {sw.ElapsedMilliseconds})");
                    });
                }
            });
        }

        // The PHP process is killed when it has not finished in time, as when it hangs connecting to an unreachable host.
        private static string ReadPhpOutput(Process proc, int timeoutMs)
        {
            // The read of standard output starts before the wait, so PHP can keep writing while
            // this thread waits for it to exit.
            var outputTask = proc.StandardOutput.ReadToEndAsync();
            if (!proc.WaitForExit(timeoutMs))
            {
                // Kill(true) ends the whole process tree before the timeout is reported.
                proc.Kill(true);
                // Integer division gives whole seconds, so 5000 reads as "5 seconds".
                throw new TimeoutException("PHP did not answer within " + timeoutMs / 1000 + " seconds.");
            }
            // Result blocks until the read reaches end of stream, which follows the process exit.
            return outputTask.Result;
        }

        /// <summary>
        /// Returns true only for text whose root is a JSON object, and then yields it re-serialized
        /// as one compact value that can be spliced into JavaScript. Arrays, scalars, empty text
        /// and null all give false with an empty json.
        /// </summary>
        private static bool TryNormalizeJsonObject(string text, out string json)
        {
            try
            {
                // Null text becomes "", and parsing that throws a JsonException, which is caught
                // and yields false.
                using var doc = JsonDocument.Parse(text ?? "");
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    json = JsonSerializer.Serialize(doc.RootElement);
                    return true;
                }
            }
            catch (JsonException)
            {
            }
            json = "";
            return false;
        }
        #endregion

        #region FTP Deploy to Cloud Handler
        /// <summary>
        /// Uploads every file of the open workspace, outside the ignored folders, to an FTP server
        /// under remote_dir. It creates the remote folders on the way and reports progress and the
        /// outcome to the page.
        /// </summary>
        private Task HandleFtpDeploy(JsonElement root)
        {
            return Task.Run(() =>
            {
                string host = root.TryGetProperty("host", out var hProp) ? hProp.GetString() ?? "" : "";
                string user = root.TryGetProperty("user", out var uProp) ? uProp.GetString() ?? "" : "";
                string pass = root.TryGetProperty("pass", out var pProp) ? pProp.GetString() ?? "" : "";
                string remoteDir = root.TryGetProperty("remote_dir", out var dProp) ? dProp.GetString() ?? "/public_html" : "/public_html";

                // Without an existing workspace only an error notification is sent, and no
                // progress callback runs.
                if (string.IsNullOrEmpty(_workspaceRoot) || !Directory.Exists(_workspaceRoot))
                {
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs("window.showAppNotification('No workspace open to deploy', 'error')");
                    });
                    return;
                }

                try
                {
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs("window.showAppNotification('🚀 Deploying workspace to Cloud/FTP...', 'success')");
                    });

                    // Folder names are matched case-insensitively through IsInIgnoredFolder for
                    // each file.
                    var ignored = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "bin", "obj", ".vs", ".git", "node_modules", "vendor", ".idea" };
                    // The list is built up front so files.Count is known for the percentage.
                    var files = Directory.GetFiles(_workspaceRoot, "*.*", SearchOption.AllDirectories)
                        .Where(f => !IsInIgnoredFolder(f, ignored))
                        .ToList();

                    var credentials = new NetworkCredential(user, pass);
                    // Records each remote folder path already tried, so every folder gets at most
                    // one MakeDirectory attempt per deploy.
                    var remoteFolders = new HashSet<string>();
                    int uploaded = 0;
                    foreach (var f in files)
                    {
                        // The counter rises before the upload, so the progress shown names the
                        // file about to be sent. For the 3rd of 8 files, (3/8)*100 = 37.5
                        // truncates to 37.
                        uploaded++;
                        string rel = Path.GetRelativePath(_workspaceRoot, f).Replace("\\", "/");
                        int percent = (int)((double)uploaded / files.Count * 100);
                        // Dispatcher.Invoke runs synchronously, so the closure reads uploaded and
                        // percent for the current file.
                        Dispatcher.Invoke(() =>
                        {
                            ExecuteJs($"window.onDeployProgress && window.onDeployProgress({percent}, {JsonSerializer.Serialize(rel)}, 'Uploading ({uploaded}/{files.Count})')");
                        });

                        var segments = (remoteDir + "/" + rel).Split('/', StringSplitOptions.RemoveEmptyEntries);
                        string folder = "";
                        for (int i = 0; i < segments.Length - 1; i++)
                        {
                            folder += "/" + segments[i];
                            if (remoteFolders.Add(folder))
                            {
                                // The folder may exist already; the upload below reports any real failure.
                                try { SendFtpRequest("ftp://" + host + folder, WebRequestMethods.Ftp.MakeDirectory, credentials, null); }
                                catch (WebException) { /* IGNORE */ }
                            }
                        }
                        // An upload failure throws out of the loop and ends the whole deploy in
                        // the catch; files sent before it stay on the server.
                        SendFtpRequest("ftp://" + host + "/" + string.Join("/", segments), WebRequestMethods.Ftp.UploadFile, credentials, f);
                    }

                    Dispatcher.Invoke(() =>
                    {
                        // An empty workspace skips the loop and reports "Deployed 0 files", so the
                        // division by files.Count never runs.
                        ExecuteJs($"window.onDeployProgress && window.onDeployProgress(100, 'Complete', 'Deployed {files.Count} files successfully!')");
                        ExecuteJs("window.showAppNotification('🚀 Deployment successfully synced to Cloud!', 'success')");
                    });
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() =>
                    {
                        ExecuteJs("window.showAppNotification(" + JsonSerializer.Serialize("Deploy failed: " + ex.Message) + ", 'error')");
                    });
                }
            });
        }

        /// <summary>
        /// Sends one FTP command. A null localFile sends no data, which is how folder creation is
        /// issued. Otherwise the file is copied into the request stream before the response is
        /// fetched.
        /// </summary>
        private static void SendFtpRequest(string uri, string method, NetworkCredential credentials, string localFile)
        {
            var request = (FtpWebRequest)WebRequest.Create(uri);
            request.Method = method;
            request.Credentials = credentials;
            if (localFile != null)
            {
                using var source = File.OpenRead(localFile);
                using var target = request.GetRequestStream();
                source.CopyTo(target);
            }
            // GetResponse throws a WebException when the server answers with an error status, and
            // the using statement disposes the response at once.
            using var response = (FtpWebResponse)request.GetResponse();
        }
        #endregion
    }
}
