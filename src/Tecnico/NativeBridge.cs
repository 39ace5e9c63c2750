/*
 * Receives WebView2 web messages from pages of one allowed origin, checks them and sends each
 * named action to file, clipboard, recording, toolbar/update or window-closing handlers, then
 * posts one JSON reply per accepted request. A page first sends bridgeHandshake to get a random
 * per-instance capability token, and every other action must carry that token. Request ids are
 * remembered so that a repeated id is refused. Which actions a page may call depends on its path:
 * the main console page gets the full set, the detached session page only the handshake and window
 * closing. Replies echo the request id with ok plus either result or error.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace WelvaTia.Tecnico;

public sealed class NativeBridge
{
    /// <summary>
    /// Upper bound on remembered request ids; once exceeded, the oldest ids are forgotten and could
    /// be accepted again.
    /// </summary>
    private const int MaxRememberedRequestIds = 2048;
    private readonly NativeFileService _files;
    private readonly NativeRecordingService? _recordings;
    private readonly Func<bool, object>? _updateToolbar;
    private readonly Func<object>? _checkUpdates;
    private readonly Uri _allowedOrigin;
    /// <summary>
    /// 32 random bytes written as 64 lowercase hex characters, created once per bridge instance and
    /// handed out only in the handshake reply.
    /// </summary>
    private readonly string _capabilityToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    /// <summary>
    /// The set gives the duplicate lookup and the queue keeps insertion order for eviction; both
    /// are changed only under _requestGate.
    /// </summary>
    private readonly HashSet<string> _seenRequestIds = new(StringComparer.Ordinal);
    private readonly Queue<string> _seenRequestOrder = new();
    private readonly object _requestGate = new();
    /// <summary>
    /// Actions allowed for messages whose source path is "/" or "/index.html"; closeDetachedWindow
    /// is not in this set, so the main console cannot call it.
    /// </summary>
    private static readonly HashSet<string> MainConsoleActions = new(StringComparer.Ordinal)
    {
        "bridgeHandshake", "capabilities", "updateToolbar", "checkUpdates", "listDrives", "listDirectory",
        "getFileInfo", "pathExists", "prepareWriteFile", "readFileChunk", "writeFileChunk", "createDirectory",
        "createFile", "deleteItem", "renameItem", "openInExplorer", "getClipboardText", "setClipboardText",
        "configureRecording", "startRecordingSession", "activateRecordingSession", "appendRecordingFrame",
        "stopRecordingSession", "recordingStatus"
    };
    /// <summary>
    /// Actions allowed for messages from "/detached-session.html"; anything else from that page is
    /// refused before the capability check.
    /// </summary>
    private static readonly HashSet<string> DetachedSessionActions = new(StringComparer.Ordinal)
    {
        "bridgeHandshake", "closeDetachedWindow"
    };

    public NativeBridge(NativeFileService files, Uri allowedOrigin, NativeRecordingService? recordings = null, Func<bool, object>? updateToolbar = null, Func<object>? checkUpdates = null)
    {
        _files = files;
        _allowedOrigin = allowedOrigin;
        _recordings = recordings;
        _updateToolbar = updateToolbar;
        _checkUpdates = checkUpdates;
    }

    /// <summary>
    /// Checks run in this order: source tag, non-blank id and action, length limits, origin and
    /// path permission, then either the handshake or the capability check, then the replay check
    /// and dispatch. A message with a different source tag is ignored with no reply. Once requestId
    /// is read, any exception becomes an ok=false reply carrying that id.
    /// </summary>
    public async Task HandleAsync(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
    {
        string? requestId = null;
        try
        {
            using var document = JsonDocument.Parse(args.WebMessageAsJson);
            var root = document.RootElement;
            // A non-string source makes GetString throw; requestId is still null at that point, so
            // the catch sends nothing.
            if (!root.TryGetProperty("source", out var source) || source.GetString() != "ralnono-technician-web") return;
            requestId = root.TryGetProperty("id", out var id) ? id.GetString() : null;
            var action = root.TryGetProperty("action", out var act) ? act.GetString() : null;
            var payload = root.TryGetProperty("payload", out var pay) ? pay : default;

            // A blank id or action drops the message without a reply, since there is no id to
            // answer.
            if (string.IsNullOrWhiteSpace(requestId) || string.IsNullOrWhiteSpace(action)) return;
            // From here on, failures are answered, because requestId is already set.
            if (requestId.Length > 160 || action.Length > 80)
                throw new UnauthorizedAccessException("Mensagem nativa fora dos limites permitidos.");
            if (!IsAllowedSourceForAction(args.Source, action))
                throw new UnauthorizedAccessException("A página atual não possui permissão para esta ação nativa.");

            // The handshake skips the capability check because it is how the page learns the
            // token, but its id still enters the replay set.
            if (action == "bridgeHandshake")
            {
                RememberRequestId(requestId);
                Post(sender, new
                {
                    source = "ralnono-technician-host",
                    id = requestId,
                    ok = true,
                    result = new
                    {
                        capability = _capabilityToken,
                        scope = SourceScope(args.Source),
                        capabilitiesReady = true
                    }
                });
                return;
            }

            // The capability is checked before the id is remembered, so messages without a valid
            // token never fill or evict the replay window.
            if (!CapabilityMatches(root)) throw new UnauthorizedAccessException("Capacidade efêmera da bridge ausente ou inválida.");
            RememberRequestId(requestId);

            // The payload getters return an empty string, false or zero for missing or mistyped
            // fields, so handlers receive defaults and do their own validation. Only action names
            // that passed IsAllowedSourceForAction reach this switch.
            object result = action switch
            {
                "capabilities" => GetCapabilities(),
                "updateToolbar" => _updateToolbar?.Invoke(GetBoolean(payload, "visible")) ?? throw new InvalidOperationException("Barra de atualização indisponível."),
                "checkUpdates" => _checkUpdates?.Invoke() ?? throw new InvalidOperationException("Atualização indisponível nesta janela."),
                "listDrives" => _files.ListDrives(),
                "listDirectory" => _files.ListDirectory(GetString(payload, "path")),
                "getFileInfo" => _files.GetFileInfo(GetString(payload, "path")),
                "pathExists" => _files.PathExists(GetString(payload, "parentPath"), GetString(payload, "name")),
                "prepareWriteFile" => _files.PrepareWriteFile(GetString(payload, "parentPath"), GetString(payload, "name"), GetBoolean(payload, "overwrite")),
                "readFileChunk" => _files.ReadFileChunk(GetString(payload, "path"), GetLong(payload, "offset"), GetInteger(payload, "length")),
                "writeFileChunk" => _files.WriteFileChunk(GetString(payload, "path"), GetLong(payload, "offset"), GetString(payload, "data")),
                "createDirectory" => _files.CreateDirectory(GetString(payload, "parentPath"), GetString(payload, "name")),
                "createFile" => _files.CreateFile(GetString(payload, "parentPath"), GetString(payload, "name")),
                "deleteItem" => _files.DeleteItem(GetString(payload, "path"), GetBoolean(payload, "recursive")),
                "renameItem" => _files.RenameItem(GetString(payload, "path"), GetString(payload, "newName")),
                "openInExplorer" => _files.OpenInExplorer(GetString(payload, "path")),
                "getClipboardText" => new { text = System.Windows.Clipboard.ContainsText() ? System.Windows.Clipboard.GetText() : string.Empty },
                "setClipboardText" => SetClipboardText(GetString(payload, "text")),
                "configureRecording" => RequireRecordings().Configure(GetBoolean(payload, "enabled"), GetString(payload, "savePath"), GetString(payload, "source")),
                "startRecordingSession" => RequireRecordings().StartSession(GetString(payload, "sessionId"), GetString(payload, "technicianName"), GetString(payload, "customerName"), GetString(payload, "company"), GetString(payload, "startedAt")),
                "activateRecordingSession" => RequireRecordings().ActivateSession(GetString(payload, "sessionId")),
                "appendRecordingFrame" => RequireRecordings().AppendFrame(GetString(payload, "sessionId"), GetInteger(payload, "width"), GetInteger(payload, "height"), GetString(payload, "capturedAt"), GetString(payload, "data")),
                "stopRecordingSession" => RequireRecordings().StopSession(GetString(payload, "sessionId")),
                "recordingStatus" => RequireRecordings().Status(),
                "closeDetachedWindow" => CloseDetachedWindow(sender, GetString(payload, "sessionId")),
                _ => throw new InvalidOperationException("Ação nativa não suportada: " + action)
            };

            Post(sender, new
            {
                source = "ralnono-technician-host",
                id = requestId,
                ok = true,
                result
            });
        }
        catch (Exception ex)
        {
            // A failure before the id was read has nothing to match a reply to, so nothing is
            // posted.
            if (!string.IsNullOrWhiteSpace(requestId))
                Post(sender, new { source = "ralnono-technician-host", id = requestId, ok = false, error = FriendlyError(ex) });
        }

        await Task.CompletedTask;
    }

    private object GetCapabilities()
    {
        // ToString(3) keeps major.minor.build, e.g. "2.4.1"; "1.0.0" is used when there is no
        // entry assembly or version.
        var version = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
        return new
        {
            files = true,
            clipboard = true,
            explorer = true,
            diagnostics = true,
            fileTransfer = true,
            checkUpdates = _updateToolbar != null && _checkUpdates != null,
            recording = _recordings != null,
            recordingFormat = _recordings != null ? "AVI/MJPEG" : null,
            recordingVideoKind = _recordings != null ? "remote-screen" : null,
            recordingBackgroundActivation = true,
            platform = "windows",
            appVersion = version
        };
    }

    private NativeRecordingService RequireRecordings()
    {
        return _recordings ?? throw new InvalidOperationException("A gravação local não está disponível nesta janela do Technician.");
    }

    private static object SetClipboardText(string text)
    {
        System.Windows.Clipboard.SetText(text ?? string.Empty);
        return new { copied = true };
    }

    /// <summary>
    /// Closing is queued on the WPF dispatcher and this method returns at once, so closing=true is
    /// reported even when no window matches or Close fails. The first DetachedBrowserWindow in
    /// Application.Current.Windows order whose WebView2 is the sender is closed. If a window's URL
    /// query contains "session=" plus the escaped id, that window matches instead.
    /// </summary>
    private static object CloseDetachedWindow(CoreWebView2 sender, string? sessionId)
    {
        System.Windows.Application.Current.Dispatcher.BeginInvoke(new Action(() =>
        {
            DetachedBrowserWindow? matchedWindow = null;
            foreach (var item in System.Windows.Application.Current.Windows)
            {
                if (item is not DetachedBrowserWindow window) continue;
                if (window.CoreWebView2 == sender)
                {
                    matchedWindow = window;
                    break;
                }
                if (!string.IsNullOrWhiteSpace(sessionId) &&
                    window.CoreWebView2 != null &&
                    Uri.TryCreate(window.CoreWebView2.Source, UriKind.Absolute, out var sourceUri))
                {
                    var marker = $"session={Uri.EscapeDataString(sessionId)}";
                    if (sourceUri.Query.Contains(marker, StringComparison.Ordinal))
                    {
                        matchedWindow = window;
                        break;
                    }
                }
            }
            try { matchedWindow?.Close(); } catch { /* best effort */ }
        }));
        return new { closing = true, sessionId };
    }

    private bool IsAllowedSourceForAction(string source, string action)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return false;
        if (!string.Equals(uri.Scheme, _allowedOrigin.Scheme, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(uri.Host, _allowedOrigin.Host, StringComparison.OrdinalIgnoreCase) ||
            uri.Port != _allowedOrigin.Port) return false;

        var path = uri.AbsolutePath;
        if ((path == "/" || path.Equals("/index.html", StringComparison.OrdinalIgnoreCase)) &&
            MainConsoleActions.Contains(action)) return true;
        return path.Equals("/detached-session.html", StringComparison.OrdinalIgnoreCase) &&
               DetachedSessionActions.Contains(action);
    }

    /// <summary>
    /// Called only after the source passed IsAllowedSourceForAction, so the path is one of the
    /// three allowed pages and anything other than the detached page is the main console.
    /// </summary>
    private static string SourceScope(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)) return "unknown";
        return uri.AbsolutePath.Equals("/detached-session.html", StringComparison.OrdinalIgnoreCase)
            ? "detached-session"
            : "main-console";
    }

    /// <summary>
    /// A missing or non-string capability fails at once. FixedTimeEquals compares without stopping
    /// early on the first differing byte, and both byte copies are wiped afterwards.
    /// </summary>
    private bool CapabilityMatches(JsonElement root)
    {
        if (!root.TryGetProperty("capability", out var property) ||
            property.ValueKind != JsonValueKind.String) return false;
        var provided = property.GetString() ?? string.Empty;
        var providedBytes = System.Text.Encoding.UTF8.GetBytes(provided);
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(_capabilityToken);
        try
        {
            return providedBytes.Length == expectedBytes.Length &&
                   CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(providedBytes);
            CryptographicOperations.ZeroMemory(expectedBytes);
        }
    }

    /// <summary>
    /// A repeated id throws, and HandleAsync turns that into an error reply. Example: with 2048 ids
    /// stored, adding the 2049th dequeues and forgets the oldest, so that old id would be accepted
    /// again.
    /// </summary>
    private void RememberRequestId(string id)
    {
        lock (_requestGate)
        {
            if (!_seenRequestIds.Add(id))
                throw new UnauthorizedAccessException("Mensagem nativa repetida foi recusada.");
            _seenRequestOrder.Enqueue(id);
            while (_seenRequestOrder.Count > MaxRememberedRequestIds)
            {
                var expired = _seenRequestOrder.Dequeue();
                _seenRequestIds.Remove(expired);
            }
        }
    }

    private static string GetString(JsonElement payload, string property)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(property, out var value)) return string.Empty;
        // Non-string values come back as their JSON text, e.g. the number 42 becomes "42"; a
        // missing property or a non-object payload yields an empty string.
        return value.ValueKind == JsonValueKind.String ? value.GetString() ?? string.Empty : value.ToString();
    }

    private static bool GetBoolean(JsonElement payload, string property)
    {
        // Only a JSON true counts; the string "true", the number 1 or a missing field all give
        // false.
        return payload.ValueKind == JsonValueKind.Object &&
               payload.TryGetProperty(property, out var value) &&
               value.ValueKind == JsonValueKind.True;
    }

    private static long GetLong(JsonElement payload, string property)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(property, out var value)) return 0;
        // Falls back to parsing the JSON text, so the string "1024" works, while 1.5 or an
        // out-of-range number becomes 0.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var numeric)) return numeric;
        return long.TryParse(value.ToString(), out var parsed) ? parsed : 0;
    }

    private static int GetInteger(JsonElement payload, string property)
    {
        if (payload.ValueKind != JsonValueKind.Object || !payload.TryGetProperty(property, out var value)) return 0;
        // Same as GetLong but 32-bit: 3000000000 fails both attempts and becomes 0.
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var numeric)) return numeric;
        return int.TryParse(value.ToString(), out var parsed) ? parsed : 0;
    }

    private static string FriendlyError(Exception ex)
    {
        // The not-found arms come before IOException because both types derive from it and would
        // otherwise be taken by the generic arm.
        return ex switch
        {
            UnauthorizedAccessException => "Acesso nativo negado: " + ex.Message,
            DirectoryNotFoundException => "Pasta não encontrada: " + ex.Message,
            FileNotFoundException => "Arquivo não encontrado: " + ex.Message,
            IOException => ex.Message,
            ArgumentException => ex.Message,
            _ => ex.Message
        };
    }

    private static void Post(CoreWebView2 sender, object payload)
    {
        // Default serializer options keep property names as written, so the page receives source,
        // id, ok, result and error in exactly that casing.
        sender.PostWebMessageAsJson(JsonSerializer.Serialize(payload));
    }
}
