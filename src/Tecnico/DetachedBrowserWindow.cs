/*
 * Opens a secondary WPF window around a WebView2 that shares a caller-supplied environment and
 * stays on the console's origin. InitializeAsync, which does nothing after its first run, installs
 * a page script that reports whether the remoteViewport element has focus. The host turns
 * remote-shortcut capture on or off from those reports, and captured keys are posted back to the
 * page, which forwards them to the active session as remote-input. Other page messages go to a
 * NativeBridge. Navigations and popups to other origins are cancelled and, for http or https,
 * opened in the system browser.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WelvaTia.Tecnico;

internal sealed class DetachedBrowserWindow : Window
{
    private readonly AppConfig _config;
    private readonly Uri _consoleUri;
    private readonly CoreWebView2Environment _environment;
    private readonly WebView2 _browser = new();
    private readonly NativeFileService _nativeFiles = new();
    /// <summary>
    /// Null until InitializeAsync runs; handlers check it before use.
    /// </summary>
    private NativeBridge? _nativeBridge;
    private RemoteShortcutCapture? _remoteShortcuts;
    private bool _initialized;

    public DetachedBrowserWindow(AppConfig config, Uri consoleUri, CoreWebView2Environment environment)
    {
        _config = config;
        _consoleUri = consoleUri;
        _environment = environment;
        Title = BuildWindowTitle("WelvaTia Técnico • Atendimento");
        Width = 1180;
        Height = 740;
        MinWidth = 680;
        MinHeight = 440;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        var root = new Grid();
        root.Children.Add(_browser);
        Content = root;
        ResponsiveWindowSizing.Attach(this);
        // Capture is created in InitializeAsync, so a window closed before initialization has
        // nothing to dispose.
        Closed += (_, _) => _remoteShortcuts?.Dispose();
    }

    public CoreWebView2? CoreWebView2 => _browser.CoreWebView2;

    public async Task InitializeAsync()
    {
        if (_initialized) return;

        await _browser.EnsureCoreWebView2Async(_environment);
        var core = _browser.CoreWebView2!;
        ApplyBrowserSettings(core, _config);
        // Runs in every new document; the window flag keeps a second run in the same document from
        // adding listeners twice. Focusout is re-checked after a zero timeout so activeElement
        // already reflects the new focus target.
        await core.AddScriptToExecuteOnDocumentCreatedAsync("""
            (() => {
              if (window.__acsRemoteShortcutBridgeInstalled) return;
              window.__acsRemoteShortcutBridgeInstalled = true;

              const isRemoteFocused = () => {
                const viewport = document.getElementById('remoteViewport');
                if (!viewport) return false;
                const active = document.activeElement;
                return active === viewport || viewport.contains(active);
              };

              const reportFocus = () => {
                try {
                  chrome.webview.postMessage({
                    source: 'acs-technician-shortcut',
                    type: 'focus',
                    enabled: isRemoteFocused()
                  });
                } catch {}
              };

              document.addEventListener('focusin', reportFocus, true);
              document.addEventListener('focusout', () => setTimeout(reportFocus, 0), true);
              window.addEventListener('blur', () => {
                try {
                  chrome.webview.postMessage({
                    source: 'acs-technician-shortcut',
                    type: 'focus',
                    enabled: false
                  });
                } catch {}
              });

              chrome.webview.addEventListener('message', (event) => {
                const message = event.data;
                if (!message ||
                    message.source !== 'acs-technician-host' ||
                    message.type !== 'remote-shortcut-key') return;

                const sessionId = window.ACSConsole?.getActiveSessionId?.();
                if (!sessionId) return;

                window.ACSConsole?.send?.({
                  type: 'remote-input',
                  sessionId,
                  input: {
                    kind: 'key',
                    action: message.action,
                    code: message.code
                  }
                });
              });

              setTimeout(reportFocus, 0);
            })();
            """);
        // Set up after the script and before the handlers, so the first focus report finds a
        // capture object to toggle.
        _remoteShortcuts = new RemoteShortcutCapture(this, PostRemoteShortcutKey);
        _nativeBridge = new NativeBridge(_nativeFiles, _consoleUri, null, null, null);
        core.WebMessageReceived += Core_WebMessageReceived;
        core.NavigationStarting += Core_NavigationStarting;
        core.NewWindowRequested += Core_NewWindowRequested;
        core.DOMContentLoaded += Core_DOMContentLoaded;
        // The title change is marshalled onto the UI thread, and an empty page title falls back to
        // the default text.
        core.DocumentTitleChanged += (_, _) => Dispatcher.Invoke(() =>
        {
            var documentTitle = core.DocumentTitle;
            Title = BuildWindowTitle(string.IsNullOrWhiteSpace(documentTitle)
                ? "WelvaTia Técnico • Atendimento"
                : documentTitle + " • Janela de atendimento");
        });

        _initialized = true;
    }

    internal static void ApplyBrowserSettings(CoreWebView2 core, AppConfig config)
    {
        core.Settings.IsWebMessageEnabled = true;
        core.Settings.AreDevToolsEnabled = config.EnableDevTools;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        // Appends a product token to the existing user agent, for example "...
        // WelvaTia-Tecnico/2.4.1".
        core.Settings.UserAgent = $"{core.Settings.UserAgent} WelvaTia-Tecnico/{CurrentVersion}";
    }

    private string BuildWindowTitle(string baseTitle)
    {
        return _config.IsHomologacao
            ? baseTitle + " - HOMOLOGAÇÃO"
            : baseTitle;
    }

    /// <summary>
    /// Focus reports are consumed first; everything else reaches the native bridge, which exists
    /// only after initialization.
    /// </summary>
    private async void Core_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (_browser.CoreWebView2 is null)
        {
            return;
        }

        if (TryHandleRemoteShortcutFocus(e))
        {
            return;
        }

        if (_nativeBridge is null)
        {
            return;
        }

        await _nativeBridge.HandleAsync(_browser.CoreWebView2, e);
    }

    /// <summary>
    /// Returns false, leaving the message for the bridge, when the sender is not the console
    /// origin, the JSON does not match, or parsing throws, including when the root is not an
    /// object. Only a literal true enables capture, so "enabled": 1 counts as false.
    /// </summary>
    private bool TryHandleRemoteShortcutFocus(CoreWebView2WebMessageReceivedEventArgs e)
    {
        if (!Uri.TryCreate(e.Source, UriKind.Absolute, out var sourceUri) ||
            !IsConsoleOrigin(sourceUri))
        {
            return false;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(e.WebMessageAsJson);
            var payload = document.RootElement;
            if (!payload.TryGetProperty("source", out var source) ||
                source.GetString() != "acs-technician-shortcut") return false;
            if (!payload.TryGetProperty("type", out var type) ||
                type.GetString() != "focus") return false;

            var enabled = payload.TryGetProperty("enabled", out var enabledElement) &&
                          enabledElement.ValueKind == System.Text.Json.JsonValueKind.True;
            _remoteShortcuts?.SetEnabled(enabled);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The capture callback may arrive off the UI thread, so the call re-posts itself through the
    /// dispatcher before touching WebView2.
    /// </summary>
    private void PostRemoteShortcutKey(string action, string code)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => PostRemoteShortcutKey(action, code));
            return;
        }

        if (_browser.CoreWebView2 is null) return;
        _browser.CoreWebView2.PostWebMessageAsJson(System.Text.Json.JsonSerializer.Serialize(
            new
            {
                source = "acs-technician-host",
                type = "remote-shortcut-key",
                action,
                code
            }));
    }

    /// <summary>
    /// Every navigation, same-origin ones included, turns capture off until the new page reports
    /// focus again. URIs that do not parse as absolute are left to proceed.
    /// </summary>
    private void Core_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        _remoteShortcuts?.SetEnabled(false);

        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
            IsConsoleOrigin(target))
        {
            return;
        }

        e.Cancel = true;
        OpenExternal(target);
    }

    /// <summary>
    /// Always handled, so WebView2 never opens its own popup: same-origin targets load in this
    /// window, unparsable ones are dropped, and the rest go to OpenExternal.
    /// </summary>
    private void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        e.Handled = true;
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
        {
            return;
        }

        if (IsConsoleOrigin(target))
        {
            _browser.CoreWebView2!.Navigate(target.AbsoluteUri);
            return;
        }

        OpenExternal(target);
    }

    private async void Core_DOMContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        try
        {
            // Marks the document as running in a detached native window and signals readiness;
            // script errors are ignored.
            await _browser.CoreWebView2!.ExecuteScriptAsync("""
                document.documentElement.dataset.acsNativeTechnician='1';
                document.documentElement.dataset.acsDetachedNativeWindow='1';
                window.dispatchEvent(new CustomEvent('acs:native-host-ready'));
                """);
        }
        catch
        {
        }
    }

    private bool IsConsoleOrigin(Uri target)
    {
        return IsSameOrigin(target, _consoleUri);
    }

    internal static bool IsSameOrigin(Uri target, Uri consoleUri)
    {
        return string.Equals(target.Scheme, consoleUri.Scheme, StringComparison.OrdinalIgnoreCase) &&
               string.Equals(target.Host, consoleUri.Host, StringComparison.OrdinalIgnoreCase) &&
               target.Port == consoleUri.Port;
    }

    /// <summary>
    /// Only http and https reach the shell; failures to start the browser are ignored.
    /// </summary>
    internal static void OpenExternal(Uri target)
    {
        if (target.Scheme != Uri.UriSchemeHttps && target.Scheme != Uri.UriSchemeHttp)
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private static string CurrentVersion =>
        Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";
}
