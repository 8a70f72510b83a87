/*
 * Client for a remote social API reached through one script URL, with the operation named in an
 * action query parameter: friends, presence, chat, party and cosmetics. Most calls first run
 * EnsureSessionAsync. It reuses a token cached in a JSON file under the app root after a "me"
 * request accepts it, or else trades the stored account's access token for a new one. Requests go
 * through GetAsync or PostAsync, which attach the token, and then Send, which parses the JSON
 * reply and turns non-success statuses into exceptions carrying the server's error text. Health
 * and the cosmetics catalog are fetched without a session.
 */
using System.IO;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ObvaVan.Desktop;

internal sealed class SocialService
{
    /// <summary>
    /// Every operation is chosen by an action query parameter appended to this one endpoint.
    /// </summary>
    public const string ApiBase = "https://www.talbemex.de/obvavan-api.php";

    private readonly HttpClient _http;
    private readonly AuthService _auth;

    public SocialService(HttpClient http, AuthService auth)
    {
        _http = http;
        _auth = auth;
    }

    /// <summary>
    /// Holds only the site session token, stored beside the profile and account files in the app
    /// root.
    /// </summary>
    private static string SessionFile => Path.Combine(ObvaVanPaths.Root, "social-session.json");

    public async Task<object> HealthAsync()
    {
        using var resp = await _http.GetAsync(ApiBase + "?action=health");
        var body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(body))
            throw new InvalidOperationException("Social-API nicht erreichbar");
        // Returns the parsed reply as a boxed JsonElement; a body that is not JSON makes the
        // deserializer throw.
        return JsonSerializer.Deserialize<JsonElement>(body)!;
    }

    public async Task<object> SyncAsync()
    {
        // One session serves the four sequential requests below.
        var token = await EnsureSessionAsync();
        var me = await GetAsync("me", token);
        var friends = await GetAsync("friends", token);
        var party = await GetAsync("party", token);
        JsonElement chatUnread;
        // Unread counts are optional: a failure leaves a default element, which Prop turns into
        // null, so the result gets an empty array.
        try { chatUnread = await GetAsync("chat_unread", token); } catch { chatUnread = default; }
        // Missing friends and unread data become empty arrays, while a missing user or party stays
        // null.
        return new
        {
            ok = true,
            user = Prop(me, "user"),
            friends = Prop(friends, "friends") ?? Array.Empty<object>(),
            party = Prop(party, "party"),
            unread = Prop(chatUnread, "unread") ?? Array.Empty<object>()
        };
    }

    public async Task<object> PresenceAsync(string status, string? server)
    {
        var token = await EnsureSessionAsync();
        return await PostAsync("presence", token, new { status, server });
    }

    public async Task<object> RequestAsync(string who)
    {
        var token = await EnsureSessionAsync();
        // The single argument is sent in both the username and uuid fields.
        return await PostAsync("request", token, new { username = who, uuid = who });
    }

    public async Task<object> AcceptAsync(string uuid)
    {
        var token = await EnsureSessionAsync();
        return await PostAsync("accept", token, new { uuid });
    }

    public async Task<object> BlockAsync(string uuid)
    {
        var token = await EnsureSessionAsync();
        return await PostAsync("block", token, new { uuid });
    }

    public async Task<object> ChatSendAsync(string uuid, string text)
    {
        var token = await EnsureSessionAsync();
        // The text goes out under both the message and text keys.
        return await PostAsync("chat_send", token, new { uuid, message = text, text });
    }

    public async Task<object> ChatHistoryAsync(string uuid)
    {
        var token = await EnsureSessionAsync();
        return await PostAsync("chat_history", token, new { uuid });
    }

    public async Task<object> ChatUnreadAsync()
    {
        var token = await EnsureSessionAsync();
        return await GetAsync("chat_unread", token);
    }

    // ── Cosmetics ──────────────────────────────────────────────────────────

    public async Task<object> CosmeticsCatalogAsync()
    {
        using var resp = await _http.GetAsync(ApiBase + "?action=cosmetics_catalog");
        var body = await resp.Content.ReadAsStringAsync();
        // Unlike HealthAsync, an empty successful body is not rejected here; it fails in the
        // parser instead.
        if (!resp.IsSuccessStatusCode)
            throw new InvalidOperationException("Cosmetics-Katalog nicht erreichbar");
        return JsonSerializer.Deserialize<JsonElement>(body)!;
    }

    public async Task<object> CosmeticsEquipAsync(JsonElement args)
    {
        var token = await EnsureSessionAsync();
        object payload;
        // Takes the list from "equipped", otherwise from "ids"; anything else, including a JSON
        // null in those properties, sends an empty array.
        if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("equipped", out var eq))
            payload = JsonSerializer.Deserialize<object>(eq.GetRawText()) ?? Array.Empty<object>();
        else if (args.ValueKind == JsonValueKind.Object && args.TryGetProperty("ids", out var ids))
            payload = JsonSerializer.Deserialize<object>(ids.GetRawText()) ?? Array.Empty<object>();
        else payload = Array.Empty<object>();
        return await PostAsync("cosmetics_equip", token, new { equipped = payload });
    }

    public async Task<object> CosmeticsMeAsync()
    {
        var token = await EnsureSessionAsync();
        return await GetAsync("cosmetics_me", token);
    }

    public async Task<object> PartyCreateAsync()
    {
        var token = await EnsureSessionAsync();
        return await PostAsync("party_create", token, new { });
    }

    public async Task<object> PartyInviteAsync(string uuid)
    {
        var token = await EnsureSessionAsync();
        return await PostAsync("party_invite", token, new { uuid });
    }

    public async Task<object> PartyLeaveAsync()
    {
        var token = await EnsureSessionAsync();
        return await PostAsync("party_leave", token, new { });
    }

    // ── Session ────────────────────────────────────────────────────────────

    private async Task<string> EnsureSessionAsync()
    {
        // Vorhandene Site-Session reicht, solange sie gültig ist.
        if (File.Exists(SessionFile))
        {
            // Any failure here, such as an unreadable file, a missing token property, a rejected
            // token or a network error, falls through to a fresh login below.
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(SessionFile));
                var token = doc.RootElement.GetProperty("token").GetString();
                if (!string.IsNullOrEmpty(token))
                {
                    await GetAsync("me", token); // ungültig → wirft
                    return token;
                }
            }
            catch { }
        }

        // Without a stored account no session can be created and the call fails.
        var account = _auth.Load() ?? throw new InvalidOperationException("Bitte zuerst mit Microsoft anmelden.");
        // The auth call passes no session token, so PostAsync adds no auth headers to it.
        var resp = await PostAsync("auth", null, new { accessToken = account.AccessToken });
        var newToken = resp.GetProperty("token").GetString()
                       ?? throw new InvalidOperationException("Social-Login fehlgeschlagen");
        Directory.CreateDirectory(ObvaVanPaths.Root);
        // Overwrites the old, rejected token so the next call checks the new one first.
        File.WriteAllText(SessionFile, JsonSerializer.Serialize(new { token = newToken }, JsonUtil.Opts));
        return newToken;
    }

    private async Task<JsonElement> GetAsync(string action, string token)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ApiBase + "?action=" + action);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        // The token goes both in the Authorization header and in X-ObvaVan-Token, because some
        // servers drop the Authorization header before it reaches the script.
        req.Headers.TryAddWithoutValidation("X-ObvaVan-Token", token);
        return await Send(req);
    }

    private async Task<JsonElement> PostAsync(string action, string? token, object body)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, ApiBase + "?action=" + action);
        // Headers are added only when a token exists, which leaves the initial auth call without
        // them.
        if (!string.IsNullOrEmpty(token))
        {
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            req.Headers.TryAddWithoutValidation("X-ObvaVan-Token", token);
        }
        // Bodies use default serializer options, so field names go out exactly as written in the
        // anonymous objects, e.g. accessToken or equipped.
        req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        return await Send(req);
    }

    private async Task<JsonElement> Send(HttpRequestMessage req)
    {
        using var resp = await _http.SendAsync(req);
        var body = await resp.Content.ReadAsStringAsync();
        // An empty body is an error even with a success status, and it is caught before any JSON
        // parsing.
        if (string.IsNullOrWhiteSpace(body))
            throw new InvalidOperationException("Leere Social-API Antwort");
        using var doc = JsonDocument.Parse(body);
        // Cloned because doc is disposed on return while the element is still used by callers.
        var el = doc.RootElement.Clone();
        if (!resp.IsSuccessStatusCode)
        {
            // Uses the reply's "error" value when present and the raw body otherwise as the
            // exception message.
            var msg = el.TryGetProperty("error", out var e) ? e.GetString() : body;
            throw new InvalidOperationException(msg ?? "Social-API Fehler");
        }
        return el;
    }

    private static object? Prop(JsonElement el, string name)
    {
        // JSON null and an absent property both count as missing, so callers can substitute
        // defaults with ??.
        if (el.ValueKind == JsonValueKind.Object && el.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null && v.ValueKind != JsonValueKind.Undefined)
            return v;
        return null;
    }
}
