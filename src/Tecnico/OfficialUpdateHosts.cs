/*
 * Decides whether an update download URI may be paired with a manifest URI: either they share host
 * and port, or both hosts are among the defaults of a freshly built AppConfig.
 */
using System;
using System.Linq;

namespace WelvaTia.Tecnico;

/// <summary>Hosts oficiais de atualização: os do ConsoleUrl e do UpdateManifestUrl padrão de AppConfig.</summary>
internal static class OfficialUpdateHosts
{
    private static readonly string[] Hosts =
    {
        new Uri(new AppConfig().ConsoleUrl).Host,
        new Uri(new AppConfig().UpdateManifestUrl).Host
    };

    public static bool SameOrOfficialPair(Uri manifestUri, Uri downloadUri)
    {
        // The same host on a different port falls through to the official-host check, which
        // ignores ports.
        if (string.Equals(manifestUri.Host, downloadUri.Host, StringComparison.OrdinalIgnoreCase) &&
            manifestUri.Port == downloadUri.Port)
        {
            return true;
        }

        return IsOfficial(manifestUri) && IsOfficial(downloadUri);
    }

    private static bool IsOfficial(Uri uri)
    {
        return Hosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase);
    }
}
