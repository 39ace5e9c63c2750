/*
 * Hosts the technician console web page in a WebView2 control below an update toolbar, and
 * connects the page to native services. The constructor builds the layout and an UpdateService
 * whose status text is posted to the UI thread. When the window loads, it may start a silent
 * update check, then creates a WebView2 environment and attaches the NativeBridge and navigation
 * handlers before the first navigation. Navigations to other origins are cancelled and passed to
 * DetachedBrowserWindow.OpenExternal. Popups for detached-session.html get their own window that
 * shares the same environment.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace WelvaTia.Tecnico;

internal sealed class MainWindow : Window
{
    private readonly AppConfig _config;
    private readonly Uri _consoleUri;
    private readonly WebView2 _browser = new();
    private readonly DockPanel _updateToolbar = new() { Margin = new Thickness(8, 4, 8, 4) };
    private readonly TextBlock _updateStatus = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly UpdateService _updates;
    private CoreWebView2Environment? _environment;

    public MainWindow(AppConfig config, Uri consoleUri)
    {
        _config = config;
        _consoleUri = consoleUri;
        Title = config.IsHomologacao ? "WelvaTia Técnico - HOMOLOGAÇÃO" : "WelvaTia Técnico";
        Width = 1280;
        Height = 800;
        MinWidth = 800;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // BeginInvoke posts each status string to this window's dispatcher, so UpdateService can
        // report from any thread without touching the TextBlock directly.
        _updates = new UpdateService(config.GetUpdateManifestUri(), status => Dispatcher.BeginInvoke(() => _updateStatus.Text = status));

        var checkButton = new Button { Content = "Verificar atualizações", Padding = new Thickness(10, 2, 10, 2) };
        // A click passes true, while the startup check in MainWindow_Loaded passes false. The
        // returned task is discarded.
        checkButton.Click += (_, _) => _ = _updates.CheckAsync(this, true);
        DockPanel.SetDock(checkButton, Dock.Right);
        _updateToolbar.Children.Add(checkButton);
        _updateToolbar.Children.Add(_updateStatus);
        var root = new DockPanel();
        DockPanel.SetDock(_updateToolbar, Dock.Top);
        root.Children.Add(_updateToolbar);
        // The browser is added last, so the DockPanel's last-child fill gives it all the space
        // below the toolbar.
        root.Children.Add(_browser);
        Content = root;
        // This must come after the sizes above are set, because Attach clamps those values to the
        // screen's work area.
        ResponsiveWindowSizing.Attach(this);

        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        if (_config.CheckUpdatesOnStartup)
        {
            _ = _updates.CheckAsync(this, false);
        }

        try
        {
            var userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelvaTia Tecnico", "WebView2");
            // The environment is kept in a field so detached session windows can reuse it, along
            // with its user data folder.
            _environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
            await _browser.EnsureCoreWebView2Async(_environment);
        }
        catch (Exception ex)
        {
            // Closing the main window ends the application, because Program sets
            // ShutdownMode.OnMainWindowClose.
            MessageBox.Show(this, "Não foi possível abrir o console (WebView2 Runtime):\n" + ex.Message, "WelvaTia", MessageBoxButton.OK, MessageBoxImage.Error);
            Close();
            return;
        }

        var core = _browser.CoreWebView2;
        DetachedBrowserWindow.ApplyBrowserSettings(core, _config);
        var nativeBridge = new NativeBridge(new NativeFileService(), _consoleUri, new NativeRecordingService(), SetUpdateToolbarVisible, StartUpdateCheck);
        // Page messages go to NativeBridge, which can call back into SetUpdateToolbarVisible and
        // StartUpdateCheck.
        core.WebMessageReceived += async (_, args) => await nativeBridge.HandleAsync(core, args);
        core.NavigationStarting += Core_NavigationStarting;
        core.NewWindowRequested += Core_NewWindowRequested;
        core.DOMContentLoaded += Core_DOMContentLoaded;
        // Every handler is attached before this first navigation, so origin filtering also covers
        // the console's own load.
        core.Navigate(_consoleUri.AbsoluteUri);
    }

    private object SetUpdateToolbarVisible(bool visible)
    {
        _updateToolbar.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // The returned object echoes the applied state back to the bridge caller.
        return new { visible };
    }

    private object StartUpdateCheck()
    {
        _ = _updates.CheckAsync(this, true);
        return new { started = true };
    }

    private void Core_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Unparseable URIs and same-origin targets are allowed through unchanged. Only other
        // absolute origins are cancelled.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target) ||
            DetachedBrowserWindow.IsSameOrigin(target, _consoleUri))
        {
            return;
        }

        e.Cancel = true;
        DetachedBrowserWindow.OpenExternal(target);
    }

    /// <summary>
    /// Cases are checked in order. An unparseable URI is silently dropped. A foreign origin opens
    /// externally. A same-origin path other than /detached-session.html, such as /reports, loads in
    /// the main view instead of a popup. Only the detached page gets a new window.
    /// </summary>
    private async void Core_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var target))
        {
            e.Handled = true;
            return;
        }

        if (!DetachedBrowserWindow.IsSameOrigin(target, _consoleUri))
        {
            e.Handled = true;
            DetachedBrowserWindow.OpenExternal(target);
            return;
        }

        if (!target.AbsolutePath.Equals("/detached-session.html", StringComparison.OrdinalIgnoreCase))
        {
            e.Handled = true;
            _browser.CoreWebView2.Navigate(target.AbsoluteUri);
            return;
        }

        // A janela destacada recebe a navegação pedida pela página: ela mesma nunca navega.
        var deferral = e.GetDeferral();
        // The deferral keeps WebView2 waiting while the window initializes asynchronously. It is
        // completed in finally, so the request is released even if initialization throws.
        try
        {
            // This handler is attached only after the environment was created, so _environment is
            // set here.
            var window = new DetachedBrowserWindow(_config, _consoleUri, _environment!);
            window.Show();
            await window.InitializeAsync();
            e.NewWindow = window.CoreWebView2;
        }
        finally
        {
            deferral.Complete();
        }
    }

    private async void Core_DOMContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        try
        {
            // The page learns it runs inside the native host from the data attribute and the
            // event. Failures are swallowed because an exception escaping this async void handler
            // would reach the dispatcher.
            await _browser.CoreWebView2.ExecuteScriptAsync("""
                document.documentElement.dataset.acsNativeTechnician='1';
                window.dispatchEvent(new CustomEvent('acs:native-host-ready'));
                """);
        }
        catch
        {
        }
    }
}
