/*
 * Manages the Microsoft account used to launch the game. It keeps the account as JSON in the
 * account file, and on logout deletes both that file and the social session file. Interactive
 * sign-in shows a `LoginWindow` on the UI thread and waits for its authorization code. It trades
 * the code at the Microsoft token endpoint, then chains Xbox Live user authentication, XSTS
 * authorization, the Minecraft `login_with_xbox` call and the profile lookup to build the
 * `Account` that is saved. `PostJson` sends the requests to the Xbox and Minecraft JSON endpoints.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace ObvaVan.Desktop;

internal sealed class AuthService
{
    private readonly HttpClient _http;

    public AuthService(HttpClient http) => _http = http;

    public Account? Load()
    {
        // Returns null when no account has been saved. `ApiRouter` relies on this to demand a
        // sign-in before launch.
        if (!File.Exists(ObvaVanPaths.AccountFile)) return null;
        return JsonSerializer.Deserialize<Account>(File.ReadAllText(ObvaVanPaths.AccountFile), JsonUtil.Opts);
    }

    public void Save(Account account)
    {
        // Creates the root folder first so the write does not fail on a first run.
        Directory.CreateDirectory(ObvaVanPaths.Root);
        File.WriteAllText(ObvaVanPaths.AccountFile, JsonSerializer.Serialize(account, JsonUtil.Opts));
    }

    public void Logout()
    {
        if (File.Exists(ObvaVanPaths.AccountFile)) File.Delete(ObvaVanPaths.AccountFile);
        // Sozialer Login auf diesem Rechner wird ebenfalls gelöscht.
        string session = Path.Combine(ObvaVanPaths.Root, "social-session.json");
        if (File.Exists(session)) File.Delete(session);
    }

    public async Task<Account?> LoginInteractiveAsync()
    {
        // Needs a running WPF application. The window is created through the Dispatcher because
        // WPF windows must be created on the UI thread.
        var app = System.Windows.Application.Current ?? throw new InvalidOperationException("Launcher-Fenster nicht bereit.");
        var win = await app.Dispatcher.InvokeAsync(() =>
        {
            var login = new ObvaVan.Desktop.LoginWindow { Owner = app.MainWindow };
            login.Show();
            login.Activate();
            return login;
        });
        // Sign-in pauses here until the login window hands over an authorization code.
        string code = await win.WaitForCodeAsync();

        (string msToken, string? refresh) = await ExchangeCodeAsync(code);
        Account account = await XboxToMinecraftAsync(msToken, refresh);
        Save(account);
        return account;
    }

    private async Task<(string msToken, string? refresh)> ExchangeCodeAsync(string code)
    {
        // Form-encoded token request. The code and redirect URI are escaped, and OAuth requires
        // the redirect URI to match the one used to obtain the code.
        string body = "client_id=" + "YOUR_CLIENT_ID" +
                      "&code=" + Uri.EscapeDataString(code) +
                      "&grant_type=authorization_code" +
                      "&redirect_uri=" + Uri.EscapeDataString("https://login.live.com/oauth20_desktop.srf");
        using var req = new HttpRequestMessage(HttpMethod.Post, "https://login.live.com/oauth20_token.srf");
        req.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");
        using var resp = await _http.SendAsync(req);
        string text = await resp.Content.ReadAsStringAsync();
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Microsoft hat kein Token geliefert.");
        using var doc = JsonDocument.Parse(text);
        var root = doc.RootElement;
        // An error reply is reported with its `error_description` if present, else with the error
        // code itself.
        if (root.TryGetProperty("error", out var err))
        {
            string? desc = root.TryGetProperty("error_description", out var d) ? d.GetString() : err.GetString();
            throw new InvalidOperationException("Microsoft: " + desc);
        }
        string token = root.GetProperty("access_token").GetString() ?? throw new InvalidOperationException("Kein Access-Token");
        // The refresh token is optional and stays null when Microsoft omits it.
        string? refresh = root.TryGetProperty("refresh_token", out var r) ? r.GetString() : null;
        return (token, refresh);
    }

    public void OpenBrowser(string url)
    {
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }

    private async Task<Account> XboxToMinecraftAsync(string msToken, string? refresh)
    {
        // Any existing "d=" prefix is stripped, then the ticket is tried with "d=" first and
        // without it if that call throws. Example: "d=abc" is tried as "d=abc", then as "abc".
        string token = msToken.StartsWith("d=", StringComparison.Ordinal) ? msToken[2..] : msToken;
        JsonElement xbl;
        try
        {
            xbl = await AuthenticateXboxAsync("d=" + token);
        }
        catch
        {
            xbl = await AuthenticateXboxAsync(token);
        }
        string liveToken = xbl.GetProperty("Token").GetString()
            ?? throw new InvalidOperationException("Xbox Live ohne Token");
        // `uhs` is taken from the first `xui` claim and later goes into the Minecraft identity
        // token.
        string uhs = xbl.GetProperty("DisplayClaims").GetProperty("xui")[0].GetProperty("uhs").GetString()!;

        var xsts = await PostJson("https://xsts.auth.xboxlive.com/xsts/authorize",
            new { Properties = new { SandboxId = "RETAIL", UserTokens = new[] { liveToken } }, RelyingParty = "rp://api.minecraftservices.com/", TokenType = "JWT" });
        // An `XErr` in the XSTS reply is reported with its raw value.
        if (xsts.TryGetProperty("XErr", out var xerr))
            throw new InvalidOperationException("Xbox Live Fehler " + xerr.GetRawText() + " (Minecraft Java auf dem Konto?)");
        string xstsToken = xsts.GetProperty("Token").GetString()!;

        var mc = await PostJson("https://api.minecraftservices.com/authentication/login_with_xbox",
            new { identityToken = $"XBL3.0 x={uhs};{xstsToken}" });
        string mcToken = mc.GetProperty("access_token").GetString()!;
        // Without `expires_in`, a lifetime of 86400 seconds (one day) is assumed.
        int expires = mc.TryGetProperty("expires_in", out var ex) ? ex.GetInt32() : 86400;

        using var req = new HttpRequestMessage(HttpMethod.Get, "https://api.minecraftservices.com/minecraft/profile");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", mcToken);
        req.Headers.Accept.ParseAdd("application/json");
        using var resp = await _http.SendAsync(req);
        string text = await resp.Content.ReadAsStringAsync();
        // A failed status or empty body means the account has no Java profile, and sign-in stops
        // here.
        if (!resp.IsSuccessStatusCode || string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException("Kein Minecraft-Java-Profil auf diesem Microsoft-Konto.");
        using var doc = JsonDocument.Parse(text);
        // `ExpiresAt` is in Unix seconds: a login at 1,000,000 with 86400 seconds of lifetime
        // gives 1,086,400.
        return new Account
        {
            Name = doc.RootElement.GetProperty("name").GetString()!,
            Uuid = doc.RootElement.GetProperty("id").GetString()!,
            AccessToken = mcToken,
            RefreshToken = refresh,
            ExpiresAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + expires
        };
    }

    private Task<JsonElement> AuthenticateXboxAsync(string rpsTicket) =>
        PostJson("https://user.auth.xboxlive.com/user/authenticate",
            new { Properties = new { AuthMethod = "RPS", SiteName = "user.auth.xboxlive.com", RpsTicket = rpsTicket }, RelyingParty = "http://auth.xboxlive.com", TokenType = "JWT" });

    private async Task<JsonElement> PostJson(string url, object payload)
    {
        // Serialized without the shared options, so property names are sent exactly as written in
        // the anonymous objects.
        string json = JsonSerializer.Serialize(payload);
        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        req.Headers.TryAddWithoutValidation("Accept", "application/json");
        req.Headers.TryAddWithoutValidation("x-xbl-contract-version", "1");
        req.Content = new StringContent(json, Encoding.UTF8);
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        using var resp = await _http.SendAsync(req);
        string text = await resp.Content.ReadAsStringAsync();
        // An empty reply throws and reports the URL and HTTP status.
        if (string.IsNullOrWhiteSpace(text)) throw new InvalidOperationException($"Leere Antwort von {url} (HTTP {(int)resp.StatusCode} {resp.StatusCode}).");
        using var doc = JsonDocument.Parse(text);
        // The element is cloned because the parsed document is disposed when this method returns,
        // and the clone stays valid after that.
        return doc.RootElement.Clone();
    }
}
