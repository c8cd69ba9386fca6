/*
 * Signs the desktop user in to a remote auth server, by password or by a Google ID token, and
 * keeps the returned session token on disk, encrypted for the current Windows user. Login, startup
 * restore and revalidation all end in the same state: _currentSession is set, _sessionValidated
 * records whether the server confirmed it, and the session is saved again. TryRestoreSessionAsync
 * turns the saved file back into a session, while RevalidateAsync refreshes profile and admin
 * fields for a session already in memory. Logout and a rejected restore delete the file, but a
 * rejected revalidation only clears the validated flag.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

/// <summary>
/// Desktop authentication service — calls the Convex HTTP auth endpoints and
/// stores the session JWT locally with DPAPI encryption.
/// </summary>
public sealed class AuthService : IDisposable
{
    private readonly HttpClient _httpClient;
    private readonly string _baseUrl;
    private readonly string _tokenFilePath;
    private readonly JsonSerializerOptions _jsonOptions;
    private StoredAuthSession? _currentSession;
    /// <summary>
    /// True only after the server has confirmed the current session in this process; an offline
    /// restore leaves it false.
    /// </summary>
    private bool _sessionValidated;
    private readonly string _deviceId;

    public event Action<AuthUser>? LoggedIn;
    public event Action? LoggedOut;

    /// <summary>
    /// ExpiresAt is in Unix milliseconds; a session is live only while that value is later than the
    /// current UTC time.
    /// </summary>
    public bool IsAuthenticated => _currentSession != null &&
        !string.IsNullOrEmpty(_currentSession.Token) &&
        _currentSession.ExpiresAt > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public string? Token => IsAuthenticated ? _currentSession?.Token : null;
    public string? UserId => IsAuthenticated ? _currentSession?.UserId : null;
    /// <summary>
    /// Unlike Token and UserId, these profile fields are still returned after the session has
    /// expired.
    /// </summary>
    public string? Email => _currentSession?.Email;
    public string? Name => _currentSession?.Name;
    public string? RsiHandle => _currentSession?.RsiHandle;
    /// <summary>
    /// Requires server confirmation, so an admin flag restored from disk while offline reads as
    /// false until a revalidation succeeds.
    /// </summary>
    public bool IsAdmin => _sessionValidated && (_currentSession?.IsAdmin ?? false);
    public bool IsSessionValidated => _sessionValidated;

    public AuthService(ConvexConfig config)
    {
        _baseUrl = config.Url.TrimEnd('/');
        // Every server call shares this client and its 15-second timeout; a timeout surfaces as an
        // exception, which the restore and revalidate paths catch.
        _httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // Camel-case naming applies to request bodies, to responses and to the saved session file.
        _jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

        // Stable per-machine device identifier
        _deviceId = "desktop-" + Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(
                System.Text.Encoding.UTF8.GetBytes(Environment.MachineName)))[..16];

        // The session file is kept under LocalAppData\DallaDex rather than UserDataDir.
        string appData = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DallaDex");
        // Created here so SaveSession can write auth.dat without checking for the directory first.
        Directory.CreateDirectory(appData);
        _tokenFilePath = Path.Combine(appData, "auth.dat");
    }

    /// <summary>
    /// Attempts to restore a previously saved session from DPAPI-encrypted storage.
    /// If the server cannot be reached, the stored session is trusted without validation.
    /// </summary>
    public async Task<bool> TryRestoreSessionAsync(CancellationToken ct = default)
    {
        StoredAuthSession? session = LoadStoredSession();
        if (session == null) return false;

        // A file that has already expired is deleted without contacting the server.
        if (session.ExpiresAt <= DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())
        {
            ClearStoredSession();
            return false;
        }

        try
        {
            // Call /auth/me to get fresh admin status
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/me");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", session.Token);

            HttpResponseMessage response = await _httpClient.SendAsync(request, ct);
            // Any non-success status, such as a rejected or revoked token, deletes the saved
            // session, unlike the network-failure path below.
            if (!response.IsSuccessStatusCode)
            {
                ClearStoredSession();
                return false;
            }

            AuthMeResponse? meResult = await response.Content
                .ReadFromJsonAsync<AuthMeResponse>(_jsonOptions, ct);

            if (meResult?.Success != true || meResult.User == null)
            {
                ClearStoredSession();
                return false;
            }

            // Update session with fresh data from server
            session.Email = meResult.User.Email;
            session.Name = meResult.User.Name;
            session.RsiHandle = meResult.User.RsiHandle;
            session.IsAdmin = meResult.User.IsAdmin;
            // The token and expiry stay as stored; only the profile and admin fields above come
            // from the server.
            _currentSession = session;
            _sessionValidated = true;

            // Re-save with updated data
            SaveSession(session);

            // Notify that we're logged in
            LoggedIn?.Invoke(meResult.User);
            return true;
        }
        catch
        {
            // Network error — trust the stored session for offline use
            _currentSession = session;
            // The session is used but marked unvalidated, so IsAdmin stays false and LoggedIn is
            // not raised; cancellation through ct also ends up here.
            _sessionValidated = false;
            return true;
        }
    }

    /// <summary>
    /// Revalidates the current session against the server.
    /// Returns true if the session is still valid, false otherwise.
    /// </summary>
    public async Task<bool> RevalidateAsync(CancellationToken ct = default)
    {
        // Works only on a session already in memory and never reads auth.dat, so
        // TryRestoreSessionAsync must run first after startup.
        if (_currentSession == null) return false;

        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/me");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _currentSession.Token);

            HttpResponseMessage response = await _httpClient.SendAsync(request, ct);
            if (!response.IsSuccessStatusCode)
            {
                // A rejection leaves the session in memory and on disk, so IsAuthenticated can
                // stay true while IsAdmin turns false.
                _sessionValidated = false;
                return false;
            }

            AuthMeResponse? meResult = await response.Content
                .ReadFromJsonAsync<AuthMeResponse>(_jsonOptions, ct);

            if (meResult?.Success != true || meResult.User == null)
            {
                _sessionValidated = false;
                return false;
            }

            // Update with fresh data
            _currentSession.Email = meResult.User.Email;
            _currentSession.Name = meResult.User.Name;
            _currentSession.RsiHandle = meResult.User.RsiHandle;
            _currentSession.IsAdmin = meResult.User.IsAdmin;
            _sessionValidated = true;
            SaveSession(_currentSession);
            return true;
        }
        catch
        {
            _sessionValidated = false;
            return false;
        }
    }

    /// <summary>
    /// Authenticate with email + password against the Convex auth endpoint.
    /// </summary>
    public async Task<AuthResponse> LoginAsync(string email, string password, CancellationToken ct = default)
    {
        // Each login body carries the device id built in the constructor, the first 16 uppercase
        // hex characters of a SHA-256 hash of the machine name, so it stays the same across runs
        // on one machine.
        var body = new { email, password, deviceId = _deviceId };

        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/login");
        request.Content = JsonContent.Create(body, options: _jsonOptions);

        // A failed connection or a timeout throws to the caller; only an unreadable response body
        // is swallowed below.
        HttpResponseMessage response = await _httpClient.SendAsync(request, ct);

        AuthResponse? result = null;
        try { result = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions, ct); }
        catch { }

        // A success without a token or user is returned as it is but starts no session.
        if (result?.Success == true && result.Token != null && result.User != null)
        {
            // A missing expiry becomes 0, which IsAuthenticated treats as already expired.
            StoredAuthSession session = new()
            {
                Token = result.Token,
                ExpiresAt = result.ExpiresAt ?? 0,
                UserId = result.User.UserId,
                Email = result.User.Email,
                Name = result.User.Name,
                RsiHandle = result.User.RsiHandle,
                IsAdmin = result.User.IsAdmin
            };
            _currentSession = session;
            _sessionValidated = true;
            SaveSession(session);
            LoggedIn?.Invoke(result.User);
        }

        // When the body can't be read as JSON, the message comes from the status code: 401 gives
        // the invalid-credentials text and 500 gives "Login failed (HTTP 500)."
        return result ?? new AuthResponse
        {
            Success = false,
            Error = response.StatusCode switch
            {
                System.Net.HttpStatusCode.Unauthorized => "Invalid email or password.",
                System.Net.HttpStatusCode.Forbidden => "Please verify your email address before logging in.",
                _ => $"Login failed (HTTP {(int)response.StatusCode})."
            }
        };
    }

    /// <summary>
    /// Authenticate with a Google ID token (JWT). Returns the same AuthResponse as LoginAsync on success.
    /// </summary>
    public async Task<AuthResponse> GoogleAuthAsync(string idToken, CancellationToken ct = default)
    {
        var body = new { idToken, deviceId = _deviceId };

        using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/google");
        request.Content = JsonContent.Create(body, options: _jsonOptions);

        HttpResponseMessage response = await _httpClient.SendAsync(request, ct);
        // Unlike LoginAsync, a body that isn't valid JSON throws to the caller here.
        AuthResponse? result = await response.Content.ReadFromJsonAsync<AuthResponse>(_jsonOptions, ct);

        if (result?.Success == true && result.Token != null && result.User != null)
        {
            StoredAuthSession session = new()
            {
                Token = result.Token,
                ExpiresAt = result.ExpiresAt ?? 0,
                UserId = result.User.UserId,
                Email = result.User.Email,
                Name = result.User.Name,
                RsiHandle = result.User.RsiHandle,
                IsAdmin = result.User.IsAdmin
            };
            _currentSession = session;
            _sessionValidated = true;
            SaveSession(session);
            LoggedIn?.Invoke(result.User);
        }

        // A null result, such as a JSON null body, is turned into a failure response.
        return result ?? new AuthResponse { Success = false, Error = "Empty response from server" };
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        if (_currentSession != null)
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/auth/logout");
                request.Headers.Authorization =
                    new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _currentSession.Token);
                // The server call is best effort: local state is cleared and LoggedOut is raised
                // even if the call fails or is cancelled.
                await _httpClient.SendAsync(request, ct);
            }
            catch { }
        }

        _currentSession = null;
        _sessionValidated = false;
        ClearStoredSession();
        LoggedOut?.Invoke();
    }

    // ── DPAPI-encrypted persistence ──────────────────────────────────

    private void SaveSession(StoredAuthSession session)
    {
        try
        {
            string json = JsonSerializer.Serialize(session, _jsonOptions);
            byte[] plaintext = System.Text.Encoding.UTF8.GetBytes(json);
            // CurrentUser scope means only the same Windows account can decrypt auth.dat.
            byte[] encrypted = ProtectedData.Protect(plaintext, null, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(_tokenFilePath, encrypted);
        }
        catch (Exception ex)
        {
            // Save errors go only to the debug log, which is compiled out of release builds, so
            // the in-memory session keeps working but may not survive a restart.
            AppPaths.DebugLog("auth-log.txt", $"SaveSession error: {ex.Message}");
        }
    }

    private StoredAuthSession? LoadStoredSession()
    {
        try
        {
            if (!File.Exists(_tokenFilePath)) return null;

            byte[] encrypted = File.ReadAllBytes(_tokenFilePath);
            // A file written by another user, or a corrupted one, fails here and is treated the
            // same as having no saved session.
            byte[] plaintext = ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser);
            string json = System.Text.Encoding.UTF8.GetString(plaintext);
            return JsonSerializer.Deserialize<StoredAuthSession>(json, _jsonOptions);
        }
        catch (Exception ex)
        {
            AppPaths.DebugLog("auth-log.txt", $"LoadStoredSession error: {ex.Message}");
            return null;
        }
    }

    private void ClearStoredSession()
    {
        try
        {
            if (File.Exists(_tokenFilePath))
                File.Delete(_tokenFilePath);
        }
        catch { }
    }

    /// <summary>
    /// Only the HTTP client is released; the session file is left as it is.
    /// </summary>
    public void Dispose() => _httpClient.Dispose();
}
