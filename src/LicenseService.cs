/*
 * Keeps the licence session (e-mail, server token, expiry) as JSON in the user's application-data
 * folder, and talks to a server whose base address is the LicenseServerUrl app setting.
 * ActivateAsync and HeartbeatAsync both post JSON through SendAsync. Whenever an answer comes
 * back, SendAsync replaces State and rewrites the file. An accepted answer stores the session and
 * marks it confirmed; any other answer clears the token and keeps the e-mail. When the request
 * throws, the file is left as it was, and offline mode turns on only if the stored session has not
 * expired. IsUnlocked combines these flags with the expiry check.
 */
using System.Configuration;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace Peldevik.DragRacing.Local;

/// <summary>
/// The annual licence account. The session the licence server accepted is kept in the per-user
/// folder, so it survives a restart, and each heartbeat asks the server to confirm it.
/// </summary>
internal sealed class LicenseService
{
    private static readonly JsonSerializerOptions AnswerOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Starts false, so a session loaded from disk unlocks nothing until a heartbeat or activation
    /// is accepted, or a failed request turns on offline mode.
    /// </summary>
    private bool _confirmed;

    public LicenseService()
    {
        State = Load();
    }

    public LicenseState State { get; private set; }

    /// <summary>
    /// Only while the server has accepted the stored session, or could not be reached while that
    /// accepted session is stored, and only until its expiry.
    /// </summary>
    public bool IsUnlocked => (_confirmed || IsOfflineMode) && HasUnexpiredSession;

    public bool IsOfflineMode { get; private set; }

    /// <summary>
    /// A null ExpiresUtc makes the lifted comparison false, so a state without an expiry never
    /// counts as a session.
    /// </summary>
    private bool HasUnexpiredSession => !string.IsNullOrWhiteSpace(State.SessionToken) && State.ExpiresUtc > DateTime.UtcNow;

    private static string StatePath
    {
        get
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Peldevik", "DragRacingLocal");
            // CreateDirectory does nothing when the folder exists; calling it on every access
            // means Save never meets a missing folder.
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "license.json");
        }
    }

    public Task<LicenseResult> ActivateAsync(string email, string licenseKey) =>
        SendAsync("activate", new { email, licenseKey, machine = Environment.MachineName }, email);

    public Task<LicenseResult> HeartbeatAsync() =>
        SendAsync("heartbeat", new { email = State.Email, sessionToken = State.SessionToken }, State.Email);

    private async Task<LicenseResult> SendAsync(string action, object body, string email)
    {
        string text;
        int status;
        try
        {
            // A new client per request with an 8-second timeout; a timeout surfaces as an
            // exception and takes the unreachable branch below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            // Relative resolution follows URI rules: a base ending in "/api/" gives
            // ".../api/activate", while a base ending in "/api" replaces that segment and gives
            // "/activate".
            using var response = await http.PostAsync(new Uri(new Uri(ConfigurationManager.AppSettings["LicenseServerUrl"]), action), content);
            // EnsureSuccessStatusCode is not called, so an error status still has its body parsed;
            // the status code is only used in the refusal message.
            status = (int)response.StatusCode;
            text = await response.Content.ReadAsStringAsync();
        }
        catch (Exception ex)
        {
            // Unreachable: an accepted session that has not expired goes on in offline mode.
            _confirmed = false;
            IsOfflineMode = HasUnexpiredSession;
            return new LicenseResult(false, "Serveur de licence injoignable: " + ex.GetBaseException().Message);
        }

        IsOfflineMode = false;
        LicenseAnswer? answer = null;
        // A body that is not JSON leaves answer null, which falls through to the refusal path with
        // the HTTP status message.
        try { answer = JsonSerializer.Deserialize<LicenseAnswer>(text, AnswerOptions); }
        catch (JsonException) { }
        // A heartbeat answer without a token keeps the stored one, so a confirmation that only
        // renews the expiry does not drop the session.
        var token = string.IsNullOrWhiteSpace(answer?.SessionToken) ? State.SessionToken : answer!.SessionToken;
        // Ok alone is not enough: a missing or past expiry, or no token from either source, is
        // handled as a refusal.
        if (answer is { Ok: true } && answer.ExpiresUtc > DateTime.UtcNow && !string.IsNullOrWhiteSpace(token))
        {
            State = new LicenseState { Email = email, SessionToken = token, ExpiresUtc = answer.ExpiresUtc };
            _confirmed = true;
            Save();
            return new LicenseResult(true, "");
        }

        // A refusal clears the stored session.
        _confirmed = false;
        // The refusal clears the token and expiry but keeps the e-mail, which LicenseForm prefills
        // the next time it opens.
        State = new LicenseState { Email = email };
        Save();
        return new LicenseResult(false, string.IsNullOrWhiteSpace(answer?.Error) ? $"Licence refusee (HTTP {status})" : answer!.Error);
    }

    private static LicenseState Load()
    {
        try
        {
            // A missing file, or one holding JSON null, gives an empty state; only JsonException
            // is caught here, so other read errors reach the constructor's caller.
            return File.Exists(StatePath) ? JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(StatePath)) ?? new LicenseState() : new LicenseState();
        }
        catch (JsonException)
        {
            return new LicenseState();
        }
    }

    private void Save() => File.WriteAllText(StatePath, JsonSerializer.Serialize(State));

    /// <summary>
    /// The server's answer; AnswerOptions binds its properties without regard to case, so "ok" and
    /// "Ok" both fill Ok.
    /// </summary>
    private sealed class LicenseAnswer
    {
        public bool Ok { get; set; }
        public string Error { get; set; } = "";
        public string SessionToken { get; set; } = "";
        public DateTime? ExpiresUtc { get; set; }
    }
}

/// <summary>
/// Written and read with default serializer options, so the property names in the file must match
/// these names exactly.
/// </summary>
internal sealed class LicenseState
{
    public string Email { get; set; } = "";
    public string SessionToken { get; set; } = "";
    public DateTime? ExpiresUtc { get; set; }
}

internal sealed record LicenseResult(bool Ok, string Error);
