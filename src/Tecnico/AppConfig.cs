/*
 * Holds the technician app's settings, read once from acs-technician.json beside the executable,
 * and turns the raw URL strings into checked Uri values. Load never throws: a missing file,
 * unreadable JSON or a JSON null all fall back to the built-in defaults. GetConsoleUri throws on a
 * bad console address, while GetUpdateManifestUri returns null for one.
 */
using System;
using System.IO;
using System.Net;
using System.Text.Json;

namespace WelvaTia.Tecnico;

public sealed class AppConfig
{
    public string ConsoleUrl { get; set; } = "https://app.support-console.example/";
    public string UpdateManifestUrl { get; set; } = "https://app.support-console.example/technician-updates/latest.json";
    public bool CheckUpdatesOnStartup { get; set; } = true;
    public bool EnableDevTools { get; set; }

    /// <summary>
    /// True when the console host contains "homologacao" in any case; a value that is not an
    /// absolute URI is searched as plain text instead.
    /// </summary>
    public bool IsHomologacao
    {
        get
        {
            if (Uri.TryCreate(ConsoleUrl, UriKind.Absolute, out var uri))
            {
                return uri.Host.Contains("homologacao", StringComparison.OrdinalIgnoreCase);
            }

            return ConsoleUrl.Contains("homologacao", StringComparison.OrdinalIgnoreCase);
        }
    }

    public static AppConfig Load()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "acs-technician.json");
        if (!File.Exists(path))
        {
            return new AppConfig();
        }

        try
        {
            var json = File.ReadAllText(path);
            // Case-insensitive names let "consoleUrl" or "ConsoleUrl" both bind; properties absent
            // from the file keep their initializer defaults.
            return JsonSerializer.Deserialize<AppConfig>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            }) ?? new AppConfig();
        }
        catch
        {
            return new AppConfig();
        }
    }

    /// <summary>
    /// The IPAddress check is a second test after Uri.IsLoopback, applied to the host parsed as an
    /// address.
    /// </summary>
    private static bool IsLoopbackHost(Uri uri)
    {
        if (uri.IsLoopback)
        {
            return true;
        }

        return IPAddress.TryParse(uri.Host, out var address) && IPAddress.IsLoopback(address);
    }

    public Uri GetConsoleUri()
    {
        if (!Uri.TryCreate(ConsoleUrl, UriKind.Absolute, out var uri))
        {
            throw new InvalidOperationException("ConsoleUrl inválida em acs-technician.json.");
        }

        if (uri.Scheme == Uri.UriSchemeHttps)
        {
            return uri;
        }

        if (uri.Scheme == Uri.UriSchemeHttp && IsLoopbackHost(uri))
        {
            return uri;
        }

        throw new InvalidOperationException(
            "ConsoleUrl deve usar HTTPS. HTTP é permitido apenas em loopback para desenvolvimento local.");
    }

    public Uri? GetUpdateManifestUri()
    {
        if (!Uri.TryCreate(UpdateManifestUrl, UriKind.Absolute, out var uri))
        {
            return null;
        }

        return uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.UserInfo) ? null : uri;
    }
}
