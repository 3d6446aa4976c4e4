/*
 * Handles chat requests from the web front end by sending the prompt, capped history and optional
 * images to a chosen model provider. Replies and errors go back through ExecuteJs callbacks keyed
 * by the message id. It also runs the git command-line tool in the workspace for status, init,
 * commit, push and diff. For the default gateway, HandleAiChat retries a fixed list of models
 * after a failed call, then parses one of three reply shapes and saves any memory tags through
 * UpdateProjectMemory. Each git handler runs on a thread-pool task and posts its result through
 * Dispatcher.Invoke. Init, commit and push then call HandleGitStatus, so the front end receives a
 * fresh status.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace RalteBex.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Reads the request fields from the front-end message, sends one chat request and reports
        /// the outcome through window.onAiResponse or window.onAiError with the same message id.
        /// Every path, including the catch blocks, ends in one of those two callbacks.
        /// </summary>
        private async Task HandleAiChat(JsonElement root)
        {
            // A missing "msg_id", "prompt" or "model" takes the same default as a JSON null.
            var msgId = (root.TryGetProperty("msg_id", out var mi) ? mi.GetString() : null) ?? $"ai_{DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            // The id is JSON-serialized so it lands in the script text as a quoted, escaped string
            // literal. Every callback below embeds this form rather than the raw id.
            var jsMsgId = JsonSerializer.Serialize(msgId);
            // An empty prompt is still sent. "auto-best" is the model name when the message names
            // none and no custom_model is set.
            var prompt = (root.TryGetProperty("prompt", out var pr) ? pr.GetString() : null) ?? "";
            var model = (root.TryGetProperty("model", out var md) ? md.GetString() : null) ?? "auto-best";
            // Unlike the fields above, these give null when the property holds a JSON null, and an
            // empty string only when the property is absent.
            var selectedCode = root.TryGetProperty("selected_code", out var sc) ? sc.GetString() : "";
            var activeFile = root.TryGetProperty("active_file", out var af) ? af.GetString() : "";
            var activeContent = root.TryGetProperty("active_content", out var ac) ? ac.GetString() : "";
            // When "api_key" is absent the stored _apiKey is used. When it is present but JSON
            // null, key becomes null and the sign-in check below treats it as empty.
            var key = root.TryGetProperty("api_key", out var ak) ? ak.GetString() : _apiKey;
            
            // An absent "custom_provider" selects the default gateway branch. Any value not
            // matched by the provider chain below also falls through to that gateway.
            var customProvider = root.TryGetProperty("custom_provider", out var cp) ? cp.GetString() : "raltebex";
            var customApiKey = root.TryGetProperty("custom_api_key", out var cak) ? cak.GetString() : "";
            var customBaseUrl = root.TryGetProperty("custom_base_url", out var cbu) ? cbu.GetString() : "";
            var customModel = root.TryGetProperty("custom_model", out var cm) ? cm.GetString() : "";

            var activeSkillPrompt = root.TryGetProperty("skill_prompt", out var spEl) ? spEl.GetString() : "";
            var activeSkillName = root.TryGetProperty("skill_name", out var snEl) ? snEl.GetString() : "";

            // Sign-in is demanded only when neither key is set and the provider is the default
            // gateway or empty. Other providers go on to send their request with whatever key they
            // were given.
            if (string.IsNullOrEmpty(key) && string.IsNullOrEmpty(customApiKey))
            {
                if (customProvider == "raltebex" || string.IsNullOrEmpty(customProvider))
                {
                    ExecuteJs($"window.onAiError({jsMsgId}, 'Please sign in with Google to connect your RalteBex API Key or configure a Custom AI API Key in Settings.')");
                    return;
                }
            }

            // Started before the request is built and stopped right after the first send returns.
            // The reported ms therefore excludes gateway fallback retries and reading the body.
            var sw = Stopwatch.StartNew();
            try
            {
                // The prompt teaches the model the action tag syntax. Of those tags, only
                // UPDATE_MEMORY is handled in this method, where it is saved and then stripped
                // from the reply.
                var systemPrompt = """
You are RalteBex Code Assistant, an elite AI coding copilot and autonomous software engineer built directly into the RalteBex Code IDE (similar to Cursor and Antigravity). You have direct context, full awareness, and access to the user's project workspace files, folder hierarchy, and active code editor.

Capabilities & Guidelines:
1. Always analyze the provided project workspace files, directory tree, and active editor content.
2. When answering coding questions, explain concepts clearly, detect bugs, and write clean, production-ready code.
3. You HAVE FULL CAPABILITIES to edit files, create new files, delete files, and execute terminal commands in the user's project when needed.
4. STRICT ACTION TAG PROTOCOL:
- ONLY emit Action Tags (<<<EDIT_FILE:...>>>, <<<CREATE_FILE:...>>>, <<<EXEC_COMMAND:...>>>) when the user EXPLICITLY asks to edit files, create files, apply code fixes, or run a terminal command.
- If the user asks general questions, analysis, explanations, or asks if there are bugs (e.g. 'apakah ada bug?', 'bagaimana cara...'), respond purely in descriptive Markdown text. DO NOT emit Action Tags or automatic command execution blocks.
- If recommending terminal commands in explanations, write them in standard Markdown code blocks (` ```bash ... ``` `), NEVER in <<<EXEC_COMMAND:...>>> unless specifically requested by user.
- NEVER invent, assume, or blindly execute package manager commands like 'composer update' or 'npm audit fix'.

Action Tag formats (used ONLY when user requests actions):
To edit/update an existing file:
<<<EDIT_FILE: relative/path/to/file.ext
[full updated file content here]
>>>

To create a new file:
<<<CREATE_FILE: relative/path/to/file.ext
[full new file content here]
>>>

To rename a file:
<<<RENAME_FILE: old/path/to/file.ext -> new/path/to/file.ext>>>

To delete a file:
<<<DELETE_FILE: relative/path/to/file.ext>>>

To execute a command in the terminal:
<<<EXEC_COMMAND: command to run>>>

Memory & Workspace Awareness Directives:
5. Multi-Turn Session Memory: You have FULL MULTI-TURN MEMORY of prior messages in this conversation. Always remember earlier context, code files, and user requests.
6. Workspace Action Log: You have direct visibility into RECENT AI WORKSPACE ACTIONS and the PERSISTENT PROJECT MEMORY (.raltebex/memory.md). Always acknowledge what you have already implemented, modified, or executed in this workspace.
7. To record architectural decisions or milestone facts into the project's permanent memory, output:
<<<UPDATE_MEMORY: key fact, architecture decision, or work log note to persist>>> (this tag will be recorded to disk and stripped from the visible chat output).
""";

                // A skill block is appended only when the skill prompt has non-whitespace text. A
                // null skill name prints as an empty label, because concatenating null yields an
                // empty string.
                if (!string.IsNullOrWhiteSpace(activeSkillPrompt))
                {
                    systemPrompt += "\n\n" +
                        "==============================================\n" +
                        "[ACTIVE SPECIALIZED AI SKILL: " + activeSkillName?.ToUpperInvariant() + "]\n" +
                        activeSkillPrompt + "\n" +
                        "Follow all domain directives and expert standards specified in this active skill.\n" +
                        "==============================================";
                }

                // Package project codebase context
                string augmentedPrompt = BuildProjectCodebaseContext(_workspaceRoot, activeFile, activeContent, selectedCode, prompt);

                // Only non-empty strings are kept. An array element that is not a string makes
                // GetString throw, which ends in the general catch as an error callback.
                var imageUrls = new List<string>();
                if (root.TryGetProperty("images", out var imgArr) && imgArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var img in imgArr.EnumerateArray())
                    {
                        var url = img.GetString();
                        if (!string.IsNullOrEmpty(url)) imageUrls.Add(url);
                    }
                }

                object userMessageContent;
                // With images, the user turn becomes a list of parts: the text first, then one
                // image_url part per URL. Two URLs give three parts. Without images the content
                // stays a plain string.
                if (imageUrls.Count > 0)
                {
                    var contentList = new List<object>
                    {
                        new { type = "text", text = augmentedPrompt }
                    };
                    foreach (var url in imageUrls)
                    {
                        contentList.Add(new { type = "image_url", image_url = new { url } });
                    }
                    userMessageContent = contentList;
                }
                else
                {
                    userMessageContent = augmentedPrompt;
                }

                // messagesList starts with the system prompt and feeds the OpenAI-style bodies.
                // chatHistory holds the same turns without the system entry, for the "anthropic"
                // body, which carries the system prompt in its own field.
                var messagesList = new List<object>
                {
                    new { role = "system", content = systemPrompt }
                };

                var chatHistory = new List<object>();

                if (root.TryGetProperty("history", out var histArr) && histArr.ValueKind == JsonValueKind.Array)
                {
                    foreach (var histItem in histArr.EnumerateArray())
                    {
                        var hRole = histItem.TryGetProperty("role", out var hr) ? hr.GetString() : "user";
                        // Missing or non-string content, such as an array or object, counts as
                        // empty, and that history entry is skipped.
                        var hContent = histItem.TryGetProperty("content", out var hc) && hc.ValueKind == JsonValueKind.String ? hc.GetString() : "";
                        if (!string.IsNullOrWhiteSpace(hContent))
                        {
                            // Each history entry is capped at 4000 characters plus a marker. A
                            // 5000-character entry is sent as its first 4000 characters followed
                            // by "... [truncated]". The current prompt is not capped here.
                            if (hContent.Length > 4000)
                            {
                                hContent = hContent.Substring(0, 4000) + "... [truncated]";
                            }
                            // Any role other than "assistant", including "system", is sent as
                            // "user", so history never adds a second system message.
                            var safeRole = hRole == "assistant" ? "assistant" : "user";
                            messagesList.Add(new { role = safeRole, content = hContent });
                            chatHistory.Add(new { role = safeRole, content = hContent });
                        }
                    }
                }

                // The current prompt always goes last, after the history, in both lists.
                messagesList.Add(new { role = "user", content = userMessageContent });
                chatHistory.Add(new { role = "user", content = userMessageContent });

                // Shared body for the OpenAI-compatible branches, the gateway and its fallback. A
                // non-empty custom_model overrides the requested model name.
                var requestBody = new
                {
                    model = string.IsNullOrEmpty(customModel) ? model : customModel,
                    messages = messagesList.ToArray(),
                    temperature = 0.7,
                    max_tokens = 4096
                };

                HttpRequestMessage httpReq;
                // Providers are matched by exact, case-sensitive string. "OpenAI", for example,
                // does not match and falls to the gateway branch.
                if (customProvider == "openai")
                {
                    httpReq = new HttpRequestMessage(HttpMethod.Post, "https://api.openai.com/v1/chat/completions")
                    {
                        Content = JsonContent.Create(requestBody),
                        Headers = { { "Authorization", "Bearer " + customApiKey } }
                    };
                }
                else if (customProvider == "anthropic")
                {
                    // This body has its own default model and a larger token limit, and sends the
                    // system prompt in "system" rather than as a message.
                    var anthropicBody = new
                    {
                        model = string.IsNullOrEmpty(customModel) ? "claude-3-7-sonnet-20250219" : customModel,
                        max_tokens = 8192,
                        system = systemPrompt,
                        messages = chatHistory.ToArray()
                    };
                    httpReq = new HttpRequestMessage(HttpMethod.Post, "https://api.anthropic.com/v1/messages")
                    {
                        Content = JsonContent.Create(anthropicBody),
                        Headers = { 
                            { "x-api-key", customApiKey },
                            { "anthropic-version", "2023-06-01" }
                        }
                    };
                }
                else if (customProvider == "gemini")
                {
                    // The "gemini" request carries only the augmented prompt as a single text
                    // part. The system prompt, history and images are not included.
                    var geminiModel = string.IsNullOrEmpty(customModel) ? "gemini-2.5-flash" : customModel;
                    var geminiBody = new
                    {
                        contents = new[]
                        {
                            new { parts = new[] { new { text = augmentedPrompt } } }
                        }
                    };
                    httpReq = new HttpRequestMessage(HttpMethod.Post, $"https://generativelanguage.googleapis.com/v1beta/models/{geminiModel}:generateContent?key={customApiKey}")
                    {
                        Content = JsonContent.Create(geminiBody)
                    };
                }
                else if (customProvider == "deepseek")
                {
                    // Apart from the endpoint, this request is built the same way as the "openai"
                    // one: the shared body plus a bearer custom key.
                    httpReq = new HttpRequestMessage(HttpMethod.Post, "https://api.deepseek.com/chat/completions")
                    {
                        Content = JsonContent.Create(requestBody),
                        Headers = { { "Authorization", "Bearer " + customApiKey } }
                    };
                }
                else if (customProvider == "ollama")
                {
                    // Trailing slashes are removed before "/v1/chat/completions" is appended, so a
                    // base ending in "/" does not produce a double slash.
                    string ollamaUrl = string.IsNullOrEmpty(customBaseUrl) ? "http://localhost:11434" : customBaseUrl.TrimEnd('/');
                    httpReq = new HttpRequestMessage(HttpMethod.Post, $"{ollamaUrl}/v1/chat/completions")
                    {
                        Content = JsonContent.Create(requestBody)
                    };
                }
                else if (customProvider == "custom")
                {
                    // The base may be given with or without the endpoint path. A base ending in
                    // "/v1/" becomes ".../v1/chat/completions", while one already ending in
                    // "/chat/completions" (in any case) is used as is.
                    string cloudUrl = string.IsNullOrEmpty(customBaseUrl) ? "http://localhost:1234/v1" : customBaseUrl.TrimEnd('/');
                    string targetUrl = cloudUrl.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase) 
                        ? cloudUrl 
                        : cloudUrl + "/chat/completions";

                    httpReq = new HttpRequestMessage(HttpMethod.Post, targetUrl)
                    {
                        Content = JsonContent.Create(requestBody),
                        Headers = { { "Authorization", "Bearer " + customApiKey } }
                    };
                }
                else
                {
                    // Default is RalteBex
                    var jsonPayload = JsonSerializer.Serialize(requestBody);
                    // The gateway receives the whole JSON body as Base64 of its UTF-8 bytes,
                    // wrapped in a single "payload" field. It is authorized with the sign-in key,
                    // not custom_api_key.
                    var encodedPayload = Convert.ToBase64String(Encoding.UTF8.GetBytes(jsonPayload));
                    var wrappingBody = new { payload = encodedPayload };

                    httpReq = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/v1/chat/completions")
                    {
                        Content = JsonContent.Create(wrappingBody),
                        Headers = { { "Authorization", "Bearer " + key } }
                    };
                }

                // Exceptions from sending, including timeouts, go to the catch blocks at the end
                // of the method.
                var response = await _http.SendAsync(httpReq);
                sw.Stop();

                // The body is read before the status check so it can be searched for quota markers
                // and error text.
                var respString = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    // Only gateway failures get recovery; other providers go straight to parsing,
                    // which reports their error. Exhaustion is recognised by any of three marker
                    // phrases, but the third counts only when the body lacks the word tested after
                    // it.
                    if (customProvider == "raltebex" || string.IsNullOrEmpty(customProvider))
                    {
                        // Detect RalteBex quota exhaustion
                        if ((!string.IsNullOrEmpty(respString) && respString.Contains("insufficient_quota", StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrEmpty(respString) && respString.Contains("key_spending_limit_exceeded", StringComparison.OrdinalIgnoreCase)) ||
                            (!string.IsNullOrEmpty(respString) && respString.Contains("Saldo token akun Anda telah habis", StringComparison.OrdinalIgnoreCase) && !respString.Contains("openrouter", StringComparison.OrdinalIgnoreCase)))
                        {
                            // When the quota is exhausted, no fallback is tried. The top-up modal
                            // opens, the same text fails the request, and the method returns.
                            string topupMsg = "Saldo token akun RalteBex Anda telah habis (0 Tokens Remaining). Silakan lakukan Top Up untuk melanjutkan.";
                            // Show top-up modal
                            ExecuteJs($"window.showTopupModal({JsonSerializer.Serialize(topupMsg)})");
                            ExecuteJs($"window.onAiError({jsMsgId}, {JsonSerializer.Serialize(topupMsg)})");
                            return;
                        }

                        // Fall back to alternative models through the gateway
                        int affordableTokens = 8192;
                        if (!string.IsNullOrEmpty(respString))
                        {
                            // The error text may state how many tokens can be afforded. The limit
                            // becomes that number minus 32, with a floor of 256: "can only afford
                            // 1000" gives 968, while "can only afford 100" gives 256. Without a
                            // match the limit stays at 8192.
                            var affordMatch = Regex.Match(respString, @"can only afford (\d+)", RegexOptions.IgnoreCase);
                            if (affordMatch.Success && int.TryParse(affordMatch.Groups[1].Value, out int affordVal))
                            {
                                affordableTokens = Math.Max(256, affordVal - 32);
                            }
                        }

                        // Tried in this order until one succeeds. Each request goes to the same
                        // gateway endpoint with the plain JSON body, not the Base64 wrapper used
                        // for the first call.
                        var directModels = new List<string> {
                            "deepseek/deepseek-chat",
                            "google/gemini-2.5-flash",
                            "openrouter/free",
                            "minimax/minimax-m3:free",
                            "nvidia/nemotron-3-super-120b-a12b:free"
                        };

                        foreach (var dModel in directModels.Distinct())
                        {
                            // The three free entries get a fixed 4096 tokens, and the two paid
                            // ones use the current affordableTokens.
                            var tokensForModel = dModel.EndsWith(":free", StringComparison.OrdinalIgnoreCase) || dModel == "openrouter/free" ? 4096 : affordableTokens;
                            var fallbackBody = new
                            {
                                model = dModel,
                                messages = messagesList.ToArray(),
                                temperature = 0.7,
                                max_tokens = tokensForModel
                            };

                            // Sent with the sign-in key plus referer and title headers; the
                            // referer is DefaultApiBase.
                            var directHttpReq = new HttpRequestMessage(HttpMethod.Post, _apiBase + "/v1/chat/completions")
                            {
                                Content = JsonContent.Create(fallbackBody),
                                Headers = { 
                                    { "Authorization", "Bearer " + key },
                                    { "HTTP-Referer", DefaultApiBase },
                                    { "X-Title", "RalteBex Code IDE" }
                                }
                            };

                            var directResp = await _http.SendAsync(directHttpReq);
                            var directRespString = await directResp.Content.ReadAsStringAsync();

                            // The first success replaces both the response and its body, so the
                            // parsing below treats it as if the original call had worked. If every
                            // entry fails, the original failed response and body remain and their
                            // error is reported.
                            if (directResp.IsSuccessStatusCode)
                            {
                                response = directResp;
                                respString = directRespString;
                                break;
                            }
                            else
                            {
                                // Update affordableTokens if this model also returned a strict credit mismatch
                                if (directRespString.Contains("can only afford", StringComparison.OrdinalIgnoreCase))
                                {
                                    // An affordable count read from this failure applies only to
                                    // later paid entries. After the second entry only free ones
                                    // remain, and they keep 4096.
                                    var affordMatch = Regex.Match(directRespString, @"can only afford (\d+)", RegexOptions.IgnoreCase);
                                    if (affordMatch.Success && int.TryParse(affordMatch.Groups[1].Value, out int affordVal))
                                    {
                                        affordableTokens = Math.Max(256, affordVal - 32);
                                    }
                                }
                            }
                        }
                    }
                }

                JsonDocument doc;
                try
                {
                    // A body that is not JSON is reported as its first 300 trimmed characters,
                    // with "..." added when cut, or as the HTTP status and reason phrase when the
                    // body is empty.
                    doc = JsonDocument.Parse(respString);
                }
                catch
                {
                    var errSnippet = respString?.Trim() ?? "";
                    if (errSnippet.Length > 300) errSnippet = errSnippet.Substring(0, 300) + "...";
                    if (string.IsNullOrEmpty(errSnippet)) errSnippet = $"HTTP {(int)response.StatusCode}: {response.ReasonPhrase}";
                    
                    ExecuteJs($"window.onAiError({jsMsgId}, {JsonSerializer.Serialize(errSnippet)})");
                    return;
                }

                // The parsed document is disposed when this block ends, including on the early
                // return for an error status.
                using (doc)
                {
                    // The error text is chosen in this order: error.message when error is an
                    // object, then error itself when it is a string, else a generic text with the
                    // status code. For example, {"error":"bad key"} with status 401 reports "bad
                    // key".
                    if (!response.IsSuccessStatusCode)
                    {
                        string serverErr = "AI Gateway Error (" + (int)response.StatusCode + ")";
                        var rootError = doc.RootElement;
                        if (rootError.TryGetProperty("error", out var errEl))
                        {
                            if (errEl.ValueKind == JsonValueKind.Object && errEl.TryGetProperty("message", out var msgEl))
                            {
                                serverErr = msgEl.GetString() ?? serverErr;
                            }
                            else if (errEl.ValueKind == JsonValueKind.String)
                            {
                                serverErr = errEl.GetString() ?? serverErr;
                            }
                        }
                        ExecuteJs($"window.onAiError({jsMsgId}, {JsonSerializer.Serialize(serverErr)})");
                        return;
                    }

                    string assistantText = "";
                    bool parsed = false;
                    
                    // Three reply shapes are tried in turn. parsed skips the later shapes only
                    // once an earlier one found content, so an "anthropic" reply without a content
                    // array still gets the choices check.
                    if (customProvider == "anthropic")
                    {
                        var respRoot = doc.RootElement;
                        if (respRoot.TryGetProperty("content", out var contentArr) && contentArr.GetArrayLength() > 0)
                        {
                            // A missing nested property here throws KeyNotFoundException, which
                            // ends in the general catch and its error callback.
                            assistantText = contentArr[0].GetProperty("text").GetString() ?? "";
                            parsed = true;
                        }
                    }
                    if (!parsed && customProvider == "gemini")
                    {
                        var respRoot = doc.RootElement;
                        if (respRoot.TryGetProperty("candidates", out var candidatesArr) && candidatesArr.GetArrayLength() > 0)
                        {
                            assistantText = candidatesArr[0].GetProperty("content").GetProperty("parts")[0].GetProperty("text").GetString() ?? "";
                            parsed = true;
                        }
                    }
                    if (!parsed)
                    {
                        var respRoot = doc.RootElement;
                        // For the choices format, message.content is read first, then
                        // message.reasoning when content is blank, then a top-level text field
                        // when the choice has no message object.
                        if (respRoot.TryGetProperty("choices", out var choicesArr) && choicesArr.GetArrayLength() > 0)
                        {
                            var firstChoice = choicesArr[0];
                            if (firstChoice.TryGetProperty("message", out var msgObj))
                            {
                                if (msgObj.TryGetProperty("content", out var contentEl) && contentEl.ValueKind == JsonValueKind.String)
                                {
                                    assistantText = contentEl.GetString() ?? "";
                                }
                                if (string.IsNullOrWhiteSpace(assistantText) && msgObj.TryGetProperty("reasoning", out var reasoningEl) && reasoningEl.ValueKind == JsonValueKind.String)
                                {
                                    assistantText = reasoningEl.GetString() ?? "";
                                }
                            }
                            else if (firstChoice.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String)
                            {
                                assistantText = textEl.GetString() ?? "";
                            }
                        }
                    }

                    // A blank reply is replaced by a fixed notice, so the front end always
                    // receives non-empty text.
                    if (string.IsNullOrWhiteSpace(assistantText))
                    {
                        assistantText = "Maaf, model tidak mengembalikan respons teks. Silakan coba kembali.";
                    }

                    if (!string.IsNullOrWhiteSpace(assistantText))
                    {
                        // Extract UPDATE_MEMORY tags and persist them before stripping from the UI response
                        foreach (Match memMatch in Regex.Matches(assistantText, @"<<<UPDATE_MEMORY:\s*([\s\S]*?)>>>", RegexOptions.IgnoreCase))
                        {
                            // Each tag is matched lazily up to the first ">>>", and its captured
                            // fact is trimmed and saved before all tags are removed. For example,
                            // "Done <<<UPDATE_MEMORY: uses port 8080>>>" saves "uses port 8080"
                            // and shows "Done".
                            string memFact = memMatch.Groups[1].Value.Trim();
                            UpdateProjectMemory(memFact);
                        }

                        assistantText = Regex.Replace(assistantText, @"<<<UPDATE_MEMORY:\s*[\s\S]*?>>>", "").Trim();
                    }

                    var rootMain = doc.RootElement;
                    // The response's own "model" field wins when present, so a gateway fallback
                    // reports the model that actually answered. Otherwise the requested name is
                    // shown.
                    var modelUsed = rootMain.TryGetProperty("model", out var modEl) ? modEl.GetString() : (string.IsNullOrEmpty(customModel) ? model : customModel);
                    var tokensUsed = 0;
                    if (rootMain.TryGetProperty("usage", out var usageEl) && usageEl.TryGetProperty("total_tokens", out var totalEl))
                    {
                        // A total_tokens that is not a whole number leaves tokens at 0; the reply
                        // is still shown.
                        if (totalEl.ValueKind == JsonValueKind.Number && totalEl.TryGetInt32(out var totalTokens))
                        {
                            tokensUsed = totalTokens;
                        }
                    }

                    // ms is the time until the first send returned, as measured by the stopwatch
                    // above.
                    var resultData = new
                    {
                        model = modelUsed,
                        ms = sw.ElapsedMilliseconds,
                        tokens = tokensUsed
                    };

                    string safeAssistant = JsonSerializer.Serialize(assistantText);
                    string safeData = JsonSerializer.Serialize(resultData);
                    // All three arguments are serialized JSON, so the reply embeds as a string
                    // literal whatever quotes or newlines it holds.
                    ExecuteJs($"window.onAiResponse({jsMsgId}, {safeAssistant}, {safeData})");

                    if (customProvider == "raltebex" || string.IsNullOrEmpty(customProvider))
                    {
                        if (!string.IsNullOrEmpty(key))
                        {
                            // The quota refresh is started without awaiting it, and only for the
                            // default gateway with a non-empty key. Its outcome does not affect
                            // this reply.
                            _ = RefreshUserQuota(key);
                        }
                    }
                }
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its timeout as TaskCanceledException, so that case gets its
                // own message ahead of the general handler.
                sw.Stop();
                ExecuteJs($"window.onAiError({jsMsgId}, 'Request timed out: Upstream AI provider took too long to respond. Please switch model or verify API Key.')");
            }
            catch (Exception ex)
            {
                sw.Stop();
                string cleanMsg = ex.Message;
                // An exception message containing this JSON parser phrase is replaced with a short
                // readable text. Any other message is passed on unchanged.
                if (cleanMsg.Contains("invalid start of a value", StringComparison.OrdinalIgnoreCase))
                {
                    cleanMsg = "Upstream server returned non-JSON response.";
                }
                ExecuteJs($"window.onAiError({jsMsgId}, {JsonSerializer.Serialize(cleanMsg)})");
            }
        }

        /// <summary>
        /// Reports the branch and changed files to window.onGitStatus, always with an isGit flag so
        /// the front end can tell a plain folder from a repository. The work runs on a thread-pool
        /// task, and each ExecuteJs call goes through Dispatcher.Invoke.
        /// </summary>
        private void HandleGitStatus()
        {
            _ = Task.Run(() =>
            {
                if (string.IsNullOrEmpty(_workspaceRoot) || !Directory.Exists(_workspaceRoot))
                {
                    Dispatcher.Invoke(() => ExecuteJs("window.onGitStatus({ isGit: false, branch: '', files: [] })"));
                    return;
                }

                try
                {
                    var gitDir = Path.Combine(_workspaceRoot, ".git");
                    // Only a .git directory at the workspace root counts as a repository; parent
                    // folders are not searched.
                    if (!Directory.Exists(gitDir))
                    {
                        Dispatcher.Invoke(() => ExecuteJs("window.onGitStatus({ isGit: false, branch: '', files: [] })"));
                        return;
                    }

                    var branchInfo = new ProcessStartInfo
                    {
                        FileName = "git",
                        Arguments = "branch --show-current",
                        WorkingDirectory = _workspaceRoot,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    // Output is read to the end before waiting, so the process cannot stall on a
                    // full output pipe. The wait is then capped at 3 seconds.
                    using (var bProc = Process.Start(branchInfo))
                    {
                        // If the process could not be started, the branch falls back to "main".
                        // Empty output, as in a detached HEAD, is reported as "HEAD" further down.
                        var branch = bProc?.StandardOutput.ReadToEnd().Trim() ?? "main";
                        bProc?.WaitForExit(3000);

                        var statusInfo = new ProcessStartInfo
                        {
                            FileName = "git",
                            Arguments = "status --porcelain",
                            WorkingDirectory = _workspaceRoot,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };

                        using (var sProc = Process.Start(statusInfo))
                        {
                            var statusOut = sProc?.StandardOutput.ReadToEnd() ?? "";
                            // The status output is likewise read in full first, then the wait is
                            // capped at 5 seconds.
                            sProc?.WaitForExit(5000);

                            // --porcelain lines hold two status columns, a space, then the path. "
                            // M src/a.cs" yields status "M" and path "src/a.cs", and "??
                            // notes.txt" yields "??". A rename line keeps "old -> new" as its
                            // path.
                            var lines = statusOut.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            var files = new List<object>();
                            foreach (var line in lines)
                            {
                                // Lines shorter than three characters have no path and are
                                // skipped.
                                if (line.Length >= 3)
                                {
                                    var statusCode = line.Substring(0, 2).Trim();
                                    var filePath = line.Substring(3).Trim();
                                    files.Add(new { status = statusCode, path = filePath });
                                }
                            }

                            var payload = JsonSerializer.Serialize(new
                            {
                                isGit = true,
                                branch = string.IsNullOrEmpty(branch) ? "HEAD" : branch,
                                files = files
                            });

                            Dispatcher.Invoke(() => ExecuteJs($"window.onGitStatus({payload})"));
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Failures, such as git not being found when the process is started, still
                    // answer with isGit false plus the exception message. The doubled braces emit
                    // the literal braces of the object.
                    Dispatcher.Invoke(() => ExecuteJs($"window.onGitStatus({{ isGit: false, error: {JsonSerializer.Serialize(ex.Message)}, files: [] }})"));
                }
            });
        }

        /// <summary>
        /// Runs git init in the workspace, shows a success or error notification, then refreshes
        /// the status. With no usable workspace it returns without any notification.
        /// </summary>
        private void HandleGitInit()
        {
            _ = Task.Run(() =>
            {
                if (string.IsNullOrEmpty(_workspaceRoot) || !Directory.Exists(_workspaceRoot)) return;
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "git",
                        Arguments = "init",
                        WorkingDirectory = _workspaceRoot,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        // Stderr is read before waiting so its text is ready for the error
                        // notification.
                        var stdErr = proc?.StandardError.ReadToEnd();
                        proc?.WaitForExit(5000);
                        Dispatcher.Invoke(() => {
                            // The call is guarded with &&, so nothing runs when the front end has
                            // not defined showAppNotification.
                            if (proc?.ExitCode == 0) ExecuteJs("window.showAppNotification && window.showAppNotification('Git repository initialized successfully!', 'success')");
                            else ExecuteJs($"window.showAppNotification && window.showAppNotification({JsonSerializer.Serialize("Git init failed: " + stdErr)}, 'error')");
                            // HandleGitStatus starts its own task, so calling it here on the UI
                            // thread does not block on git.
                            HandleGitStatus();
                        });
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => ExecuteJs($"window.showAppNotification && window.showAppNotification({JsonSerializer.Serialize("Git init failed: " + ex.Message)}, 'error')"));
                }
            });
        }

        /// <summary>
        /// Stages everything with add -A and then commits with the given message. The commit runs
        /// once staging exits or its 5-second wait ends.
        /// </summary>
        private void HandleGitCommit(string message)
        {
            _ = Task.Run(() =>
            {
                if (string.IsNullOrEmpty(_workspaceRoot)) return;
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "git",
                        Arguments = "add -A",
                        WorkingDirectory = _workspaceRoot,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var addProc = Process.Start(psi))
                    {
                        addProc?.WaitForExit(5000);

                        // ArgumentList passes the message as one argument, so spaces and quotes in
                        // it need no escaping.
                        var commitPsi = new ProcessStartInfo
                        {
                            FileName = "git",
                            ArgumentList = { "commit", "-m", message },
                            WorkingDirectory = _workspaceRoot,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };

                        using (var comProc = Process.Start(commitPsi))
                        {
                            var stdOut = comProc?.StandardOutput.ReadToEnd();
                            var stdErr = comProc?.StandardError.ReadToEnd();
                            comProc?.WaitForExit(10000);

                            Dispatcher.Invoke(() => {
                                // On failure stderr is shown, or stdout when stderr is blank; git
                                // writes messages such as "nothing to commit" to stdout.
                                if (comProc?.ExitCode == 0) ExecuteJs($"window.showAppNotification('Git: Committed successfully!', 'success')");
                                else ExecuteJs($"window.showAppNotification({JsonSerializer.Serialize("Git Commit failed: " + (string.IsNullOrWhiteSpace(stdErr) ? stdOut : stdErr))}, 'error')");
                                HandleGitStatus();
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => ExecuteJs($"window.showAppNotification({JsonSerializer.Serialize("Git Commit failed: " + ex.Message)}, 'error')"));
                }
            });
        }

        /// <summary>
        /// Runs a bare git push, so the remote and branch come from the repository's own
        /// configuration. The wait is capped at 20 seconds, then the result is reported and the
        /// status refreshed.
        /// </summary>
        private void HandleGitPush()
        {
            _ = Task.Run(() =>
            {
                if (string.IsNullOrEmpty(_workspaceRoot)) return;
                try
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "git",
                        Arguments = "push",
                        WorkingDirectory = _workspaceRoot,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        var stdOut = proc?.StandardOutput.ReadToEnd();
                        var stdErr = proc?.StandardError.ReadToEnd();
                        proc?.WaitForExit(20000);

                        Dispatcher.Invoke(() => {
                            // A non-zero exit shows stderr, where git writes push errors.
                            if (proc?.ExitCode == 0) ExecuteJs($"window.showAppNotification('Git: Pushed to remote!', 'success')");
                            else ExecuteJs($"window.showAppNotification({JsonSerializer.Serialize("Git Push failed: " + stdErr)}, 'error')");
                            HandleGitStatus();
                        });
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => ExecuteJs($"window.showAppNotification({JsonSerializer.Serialize("Git Push failed: " + ex.Message)}, 'error')"));
                }
            });
        }

        /// <summary>
        /// Sends the workspace changes as text to window.onGitDiffForAi. Errors use
        /// ShowNotification instead of a script callback.
        /// </summary>
        private void HandleGitDiffForAi()
        {
            _ = Task.Run(() =>
            {
                if (string.IsNullOrEmpty(_workspaceRoot)) return;
                try
                {
                    // diff HEAD compares the working tree, both staged and unstaged changes,
                    // against the last commit. Untracked files do not appear in it.
                    var psi = new ProcessStartInfo
                    {
                        FileName = "git",
                        Arguments = "diff HEAD",
                        WorkingDirectory = _workspaceRoot,
                        RedirectStandardOutput = true,
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };

                    using (var proc = Process.Start(psi))
                    {
                        var diff = proc?.StandardOutput.ReadToEnd() ?? "";
                        proc?.WaitForExit(10000);

                        // When the diff is blank, for example with no tracked changes or no
                        // commits yet, the short status list is sent instead; it also names
                        // untracked files.
                        if (string.IsNullOrWhiteSpace(diff))
                        {
                            var statusPsi = new ProcessStartInfo
                            {
                                FileName = "git",
                                Arguments = "status --short",
                                WorkingDirectory = _workspaceRoot,
                                RedirectStandardOutput = true,
                                UseShellExecute = false,
                                CreateNoWindow = true
                            };
                            using (var sProc = Process.Start(statusPsi))
                            {
                                diff = sProc?.StandardOutput.ReadToEnd() ?? "";
                                sProc?.WaitForExit(5000);
                            }
                        }

                        // Serialized to a JSON string so the diff's newlines and quotes embed as
                        // one literal.
                        var safeDiff = JsonSerializer.Serialize(diff);
                        Dispatcher.Invoke(() => ExecuteJs($"window.onGitDiffForAi({safeDiff})"));
                    }
                }
                catch (Exception ex)
                {
                    Dispatcher.Invoke(() => ShowNotification("Git diff failed: " + ex.Message, "error"));
                }
            });
        }
    }
}
