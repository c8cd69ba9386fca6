using System.Diagnostics;

namespace DallaDex.Core.Services;

/// <summary>
/// Validates URLs before handing them to the OS browser so a compromised backend
/// or tampered update manifest can't trigger arbitrary protocol handlers (file://,
/// ms-officecmd://, custom browser shells, etc.).
///
/// Only HTTP and HTTPS are allowed for external links, and the host must be on the
/// SC DataHub allow-list. Mailto is also accepted for support links.
/// </summary>
public static class SafeUrlLauncher
{
    /// <summary>
    /// Each entry also admits its subdomains through IsHostMatch.
    /// </summary>
    private static readonly string[] DefaultAllowedHosts =
    {
        "app-portal.example",
        "accounts.google.com",
        "stripe.com",
        "checkout.stripe.com",
        "billing.stripe.com"
    };

    /// <summary>
    /// Opens the URL only if it passes validation and its host is on the allow-list.
    /// Returns true if the browser was launched.
    /// </summary>
    public static bool TryOpen(string? url, params string[] extraAllowedHosts)
    {
        if (string.IsNullOrWhiteSpace(url))
            return false;

        // Only absolute URIs are accepted, so relative paths are rejected.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return false;

        // mailto: is allowed for support links
        if (uri.Scheme == Uri.UriSchemeMailto)
            return Start(url);

        // Only HTTP(S), no other protocol handlers
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            return false;

        // Hosts are lowercased so the allow-list check is case-insensitive.
        var host = uri.Host.ToLowerInvariant();
        foreach (var allowed in DefaultAllowedHosts)
        {
            if (IsHostMatch(host, allowed))
                return Start(url);
        }
        // Hosts supplied by the caller use the same exact-or-subdomain rule as the defaults.
        foreach (var allowed in extraAllowedHosts)
        {
            if (IsHostMatch(host, allowed))
                return Start(url);
        }

        return false;
    }

    private static bool IsHostMatch(string host, string allowed)
    {
        allowed = allowed.ToLowerInvariant();
        // The leading dot means "checkout.stripe.com" matches "stripe.com", but "notstripe.com"
        // does not.
        return host == allowed || host.EndsWith("." + allowed, StringComparison.OrdinalIgnoreCase);
    }

    private static bool Start(string url)
    {
        try
        {
            // On .NET Core and later, UseShellExecute must be true for a URL to open in its
            // default handler rather than be run as a file.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            return true;
        }
        catch
        {
            // Any launch failure is reported as false instead of being thrown.
            return false;
        }
    }
}
