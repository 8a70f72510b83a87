/*
 * Serves the launcher's local HTTP API. `/api/progress` returns the latest progress snapshot for
 * any method, and POST `/api/cmd` carries a JSON request whose command name `Dispatch` maps to
 * profile, account, mod, media, Java, feature-flag and social operations. Every other path or
 * method gets a 404. A command's result is wrapped in an `ApiOk` with status 200, and any
 * exception raised while dispatching becomes an `ApiErr` with status 400 carrying the exception
 * message. Profile-changing helpers load the store, change it, save it and return the whole store,
 * so the caller always sees the saved state.
 */
using System.Net;
using System.Text;
using System.Text.Json;

namespace ObvaVan.Desktop;

internal sealed class ApiRouter
{
    private readonly AuthService _auth;
    private readonly ModService _mods;
    private readonly GameLauncher _game;
    private readonly SocialService _social;
    /// <summary>
    /// `_profiles` is built here. The other services share the injected `HttpClient`.
    /// </summary>
    private readonly ProfileService _profiles = new();

    /// <summary>
    /// Construction order matters: `_mods` must exist before `_game` and `_auth` before `_social`,
    /// because both are passed in and would otherwise be null.
    /// </summary>
    public ApiRouter(HttpClient http)
    {
        _auth = new AuthService(http);
        _mods = new ModService(http);
        _game = new GameLauncher(http, _mods);
        _social = new SocialService(http, _auth);
    }

    public async Task Handle(HttpListenerContext ctx)
    {
        // A request without a URL yields an empty path and falls through to the 404 branch.
        string path = ctx.Request.Url?.AbsolutePath ?? "";
        if (path == "/api/progress")
        {
            await WriteJson(ctx, 200, ProgressHub.Last);
            return;
        }
        if (path != "/api/cmd" || ctx.Request.HttpMethod != "POST")
        {
            await WriteJson(ctx, 404, new ApiErr { Error = "not found" });
            return;
        }

        // The whole body is read at once, decoded with the encoding the client declared.
        using var reader = new StreamReader(ctx.Request.InputStream, ctx.Request.ContentEncoding);
        var req = JsonSerializer.Deserialize<ApiRequest>(await reader.ReadToEndAsync(), JsonUtil.Opts)
            ?? throw new InvalidOperationException("bad json");
        try
        {
            // `Dispatch` may return null (`logout`), which is sent as an `ApiOk` whose `Result` is
            // null.
            object result = await Dispatch(req.Cmd, req.Args);
            await WriteJson(ctx, 200, new ApiOk { Result = result });
        }
        catch (Exception ex)
        {
            await WriteJson(ctx, 400, new ApiErr { Error = ex.Message });
        }
    }

    /// <summary>
    /// Only the matched arm runs, so only that command's arguments are read. A required argument
    /// that is missing throws "Argument fehlt", and an unknown command name throws; both end as a
    /// 400 reply in `Handle`. `current_account` and `poll_login` both just read the stored account.
    /// </summary>
    private async Task<object?> Dispatch(string cmd, JsonElement args) => cmd switch
    {
        "list_versions" => await _game.ListVersionsAsync(),
        "list_profiles" => _profiles.Load(),
        "create_profile" => CreateProfile(args),
        "select_profile" => Select(Str(args, "profileId")),
        "update_profile_memory" => UpdateRam(Str(args, "profileId"), Int(args, "memoryMb")),
        "set_auto_join" => SetJoin(Str(args, "profileId"), Str(args, "server", true)),
        "current_account" => _auth.Load(),
        "start_login" => await _auth.LoginInteractiveAsync(),
        "poll_login" => _auth.Load(),
        "logout" => Logout(),
        "install_and_launch" => await Launch(Str(args, "profileId")),
        "list_mods" => _mods.List(_profiles.Get(Str(args, "profileId"))),
        "catalog_mods" => ModService.Catalog,
        "recommended_mods" => Recommended(Str(args, "version")),
        "install_modrinth_mod" => await _mods.InstallModrinthAsync(_profiles.Get(Str(args, "profileId")), Str(args, "projectId")),
        "search_modrinth" => await _mods.SearchAsync(ProfileOf(args), Str(args, "query", true), Int(args, "offset"), Int(args, "limit")),
        "uninstall_mod" => UninstallMod(Str(args, "profileId"), Str(args, "fileName")),
        "uninstall_all_mods" => UninstallAllMods(Str(args, "profileId")),
        "list_media" => MediaService.List(_profiles.Get(Str(args, "profileId"))),
        "delete_media" => DeleteMedia(Str(args, "profileId"), Str(args, "name")),
        "detect_java" => JavaFinder.Detect(Int(args, "minMajor")) ?? new JavaRuntime { Path = "", Major = 0 },
        "feature_flags" => Flags(Str(args, "version"), Str(args, "loader")),
        "open_url" => Open(Str(args, "url")),
        // Social-Dashboard
        "social_health" => await _social.HealthAsync(),
        "social_sync" => await _social.SyncAsync(),
        "social_presence" => await _social.PresenceAsync(Str(args, "status"), Str(args, "server", true)),
        "social_request" => await _social.RequestAsync(Str(args, "who")),
        "social_accept" => await _social.AcceptAsync(Str(args, "uuid")),
        "social_block" => await _social.BlockAsync(Str(args, "uuid")),
        "social_chat_send" => await _social.ChatSendAsync(Str(args, "uuid"), Str(args, "text")),
        "social_chat_history" => await _social.ChatHistoryAsync(Str(args, "uuid")),
        "social_chat_unread" => await _social.ChatUnreadAsync(),
        "social_party_create" => await _social.PartyCreateAsync(),
        "social_party_invite" => await _social.PartyInviteAsync(Str(args, "uuid")),
        "social_party_leave" => await _social.PartyLeaveAsync(),
        "cosmetics_catalog" => await _social.CosmeticsCatalogAsync(),
        "cosmetics_equip" => await _social.CosmeticsEquipAsync(args),
        "cosmetics_me" => await _social.CosmeticsMeAsync(),
        "delete_profile" => DeleteProfile(Str(args, "profileId")),
        _ => throw new InvalidOperationException("Unbekanntes Kommando: " + cmd)
    };

    /// <summary>
    /// An explicit `profileId` wins. Otherwise the selected profile is used, then the first
    /// profile, and an empty store throws. Example: no id with `SelectedId` "b" among profiles a
    /// and b gives b; if "b" no longer exists, a is used.
    /// </summary>
    private Profile ProfileOf(JsonElement args)
    {
        string pid = Str(args, "profileId", true);
        if (!string.IsNullOrWhiteSpace(pid)) return _profiles.Get(pid);
        var store = _profiles.Load();
        return store.Profiles.FirstOrDefault(p => p.ProfileId == store.SelectedId)
            ?? store.Profiles.FirstOrDefault()
            ?? throw new InvalidOperationException("Kein Profil vorhanden");
    }

    /// <summary>
    /// The new profile is appended and immediately made the selected one before saving.
    /// </summary>
    private ProfileStore CreateProfile(JsonElement args)
    {
        var store = _profiles.Load();
        var profile = ProfileService.New(Str(args, "displayName"), Str(args, "minecraftVersion"), Str(args, "loader"));
        store.Profiles.Add(profile);
        store.SelectedId = profile.ProfileId;
        _profiles.Save(store);
        return store;
    }

    private ProfileStore UpdateRam(string id, int ram)
    {
        var store = _profiles.Load();
        // `First` throws when no profile has this id, which reaches the client as a 400 error.
        var p = store.Profiles.First(x => x.ProfileId == id);
        // RAM is kept between 1024 and 32768 MB. A missing `memoryMb` reads as 0 and becomes 1024,
        // and 65536 becomes 32768.
        p.MemoryMb = Math.Clamp(ram, 1024, 32768);
        _profiles.Save(store);
        return store;
    }

    private ProfileStore SetJoin(string id, string server)
    {
        var store = _profiles.Load();
        var p = store.Profiles.First(x => x.ProfileId == id);
        // A blank or whitespace server clears auto-join by storing null.
        p.AutoJoinServer = string.IsNullOrWhiteSpace(server) ? null : server;
        _profiles.Save(store);
        return store;
    }

    private ProfileStore DeleteProfile(string id) => _profiles.Delete(id);

    private ProfileStore Select(string id)
    {
        var store = _profiles.Load();
        // Rejects an unknown id with a readable message before changing the selection.
        if (store.Profiles.All(p => p.ProfileId != id)) throw new InvalidOperationException("Profil nicht gefunden");
        store.SelectedId = id;
        _profiles.Save(store);
        return store;
    }

    private object Logout()
    {
        _auth.Logout();
        // Returns null, so the reply's result is null.
        return null!;
    }

    private async Task<object> Launch(string profileId)
    {
        // Launching requires a stored account. Without one, the German sign-in message is sent
        // back as the error.
        Account acc = _auth.Load() ?? throw new InvalidOperationException("Bitte zuerst mit Microsoft anmelden.");
        var profile = _profiles.Get(profileId);
        // Presence: "In Minecraft".
        try { await _social.PresenceAsync("ingame", profile.AutoJoinServer ?? "minecraft"); } catch { }
        // The presence update above swallows every error, so an unreachable social service never
        // blocks the game launch.
        await _game.LaunchAsync(profile, acc);
        return true;
    }

    private static object Recommended(string version)
    {
        // Versions starting with "1.8" get no recommendations. Otherwise each entry pairs a mod
        // slug with a category label.
        if (version.StartsWith("1.8")) return Array.Empty<string[]>();
        return new[]
        {
            new[] { "fabric-api", "Pflicht" },
            new[] { "sodium", "Rendering" },
            new[] { "lithium", "Ticks" },
            new[] { "iris", "Shader" }
        };
    }

    private object UninstallMod(string profileId, string fileName)
    {
        _mods.Uninstall(_profiles.Get(profileId), fileName);
        return true;
    }

    private object UninstallAllMods(string profileId) => _mods.UninstallAll(_profiles.Get(profileId));

    private object DeleteMedia(string profileId, string name)
    {
        MediaService.Delete(_profiles.Get(profileId), name);
        return true;
    }

    private static FeatureFlags Flags(string version, string loader)
    {
        // The HUD and cosmetics are on only for these four exact version strings. Replay needs a
        // version other than 1.8.9 and a non-vanilla loader, e.g. "1.20.1" with "fabric" gives
        // true, while "1.8.9" with any loader gives false.
        bool full = version is "1.8.9" or "1.20.1" or "1.21.10" or "1.21.11";
        return new FeatureFlags
        {
            Hud = full,
            // Web-/Voice-Chat ist aktuell deaktiviert.
            Voice = false,
            Replay = version != "1.8.9" && loader != "vanilla",
            Cosmetics = full
        };
    }

    private object Open(string url)
    {
        // Only absolute http or https URLs reach the browser. A relative path or another scheme,
        // such as file or mailto, throws.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            throw new InvalidOperationException("Ungültige URL: " + url);
        _auth.OpenBrowser(url);
        return true;
    }

    private static string Str(JsonElement args, string key, bool optional = false)
    {
        // A key that is absent or JSON null, or args that are not an object, gives "" when
        // optional and throws otherwise.
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var v) || v.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            if (optional) return "";
            throw new InvalidOperationException("Argument fehlt: " + key);
        }
        // Non-string values are turned into their JSON text, e.g. the number 42 becomes "42".
        return v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : v.ToString();
    }

    private static int Int(JsonElement args, string key)
    {
        if (args.ValueKind != JsonValueKind.Object || !args.TryGetProperty(key, out var v)) return 0;
        // A missing key gives 0. A JSON number is read with `GetInt32`, which throws if the value
        // does not fit an int. Any other value is parsed from its text, e.g. "256" becomes 256 and
        // "abc" becomes 0.
        return v.ValueKind == JsonValueKind.Number ? v.GetInt32() : int.TryParse(v.ToString(), out int n) ? n : 0;
    }

    private static async Task WriteJson(HttpListenerContext ctx, int status, object body)
    {
        // The body is serialized first so its byte length can be set before any output is written.
        byte[] bytes = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(body, JsonUtil.Opts));
        ctx.Response.StatusCode = status;
        ctx.Response.ContentType = "application/json; charset=utf-8";
        ctx.Response.ContentLength64 = bytes.Length;
        await ctx.Response.OutputStream.WriteAsync(bytes);
        // Closing the output stream completes the response for this request.
        ctx.Response.OutputStream.Close();
    }
}
