/*
 * Covers the backend address and the sign-in data. ConvexConfig.Load reads the address from the
 * install data file. AuthResponse and AuthMeResponse hold what the sign-in calls return, and
 * StoredAuthSession is the session kept between runs.
 */
using System.Text.Json;

namespace DallaDex.Core.Models;

/// <summary>Where the backend lives. Read from data/convex-config.json ({"url": "..."}).</summary>
public class ConvexConfig
{
    public string Url { get; set; } = "";

    /// <summary>
    /// A missing file throws FileNotFoundException, which stops any caller that does not catch it.
    /// A file holding JSON null gives a config whose Url is "". Case-insensitive matching lets the
    /// key "url" fill Url.
    /// </summary>
    public static ConvexConfig Load()
    {
        var path = AppPaths.FindInstallDataFile("convex-config.json")
            ?? throw new FileNotFoundException("Backend setting data/convex-config.json not found.");
        return JsonSerializer.Deserialize<ConvexConfig>(File.ReadAllText(path),
            new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? new ConvexConfig();
    }
}

public class AuthUser
{
    public string UserId { get; set; } = "";
    public string Email { get; set; } = "";
    public string? Name { get; set; }
    public string? RsiHandle { get; set; }
    public bool IsAdmin { get; set; }
}

/// <summary>
/// This does not derive from ApiResponse. So it cannot be used with ConvexApiClient's generic
/// PostAsync, which requires an ApiResponse.
/// </summary>
public class AuthResponse
{
    public bool Success { get; set; }
    public string? Token { get; set; }
    /// <summary>Unix milliseconds.</summary>
    public long? ExpiresAt { get; set; }
    public AuthUser? User { get; set; }
    public string? Error { get; set; }
}

public class AuthMeResponse
{
    public bool Success { get; set; }
    public AuthUser? User { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Unlike AuthResponse.ExpiresAt, ExpiresAt here is not nullable, so a stored session always has a
/// value, 0 by default.
/// </summary>
public class StoredAuthSession
{
    public string Token { get; set; } = "";
    public long ExpiresAt { get; set; }
    public string UserId { get; set; } = "";
    public string? Email { get; set; }
    public string? Name { get; set; }
    public string? RsiHandle { get; set; }
    public bool IsAdmin { get; set; }
}
