/*
 * Tests friends, chat, presence, blocking, parties, cosmetics and session handling against the
 * stubbed social API. One TestApp is shared within each test, and SignIn switches between Steve
 * and Alex by logging out and saving the other account. Friends builds the common start: Steve
 * requests Alex, Alex sees the incoming request and accepts, and the app is returned with Alex
 * signed in. The caller disposes that app.
 */
using System.Text.Json;
using Xunit;

namespace ObvaVan.Desktop.Tests;

/// <summary>Friends, chat, party and cosmetics through ApiRouter against the social API stand-in.</summary>
public sealed class SocialTests
{
    private static async Task<TestApp> Friends()
    {
        var app = new TestApp(stubs: true);
        await app.SignIn(TestApp.Steve);
        // A request can name a player by name, as here, or by UUID, as later.
        await app.Ok("social_request", new { who = "alex" });
        await app.SignIn(TestApp.Alex);
        var incoming = (await app.Ok("social_sync")).GetProperty("friends").EnumerateArray().Single();
        // Alex must see exactly one entry, Steve's incoming request.
        Assert.Equal((TestApp.Steve.Uuid, "incoming"), (incoming.GetProperty("uuid").GetString(), incoming.GetProperty("state").GetString()));
        await app.Ok("social_accept", new { uuid = TestApp.Steve.Uuid });
        return app;
    }

    [Fact]
    public async Task FriendsAndChat_RequestAcceptChatPresenceBlock()
    {
        using var app = await Friends();
        await app.SignIn(TestApp.Steve);
        await app.Ok("social_chat_send", new { uuid = TestApp.Alex.Uuid, text = "Hallo Alex" });
        await app.Ok("social_presence", new { status = "online", server = "mc.example.org" });

        await app.SignIn(TestApp.Alex);
        // Alex has one unread message from Steve.
        var unread = (await app.Ok("social_chat_unread")).GetProperty("unread").EnumerateArray().Single();
        Assert.Equal((TestApp.Steve.Uuid, 1), (unread.GetProperty("uuid").GetString(), unread.GetProperty("count").GetInt32()));
        var history = (await app.Ok("social_chat_history", new { uuid = TestApp.Steve.Uuid })).GetProperty("messages");
        Assert.Equal("Hallo Alex", history.EnumerateArray().Single().GetProperty("text").GetString());
        // Reading the history marks the messages read, so both the unread list and the sync show
        // none.
        Assert.Equal(0, (await app.Ok("social_chat_unread")).GetProperty("unread").GetArrayLength());
        var sync = await app.Ok("social_sync");
        Assert.Equal(0, sync.GetProperty("unread").GetArrayLength());
        var steve = sync.GetProperty("friends").EnumerateArray().Single();
        // Steve's presence set above shows up in Alex's friend entry.
        Assert.Equal(("friend", "online", "mc.example.org"), (steve.GetProperty("state").GetString(), steve.GetProperty("status").GetString(), steve.GetProperty("server").GetString()));

        await app.Ok("social_block", new { uuid = TestApp.Steve.Uuid });
        // Blocking removes Steve from Alex's friends, and chat to him is then refused.
        Assert.Equal(0, (await app.Ok("social_sync")).GetProperty("friends").GetArrayLength());
        Assert.Equal("Nachrichten nur an Freunde", await app.Err("social_chat_send", new { uuid = TestApp.Steve.Uuid, text = "?" }));
        await app.SignIn(TestApp.Steve);
        // The blocked side cannot send a new request either.
        Assert.Equal("Spieler blockiert", await app.Err("social_request", new { who = TestApp.Alex.Uuid }));
    }

    [Fact]
    public async Task Party_CreateInviteShowLeave()
    {
        using var app = await Friends();
        // Alex is still signed in from Friends, so Alex becomes the party leader.
        await app.Ok("social_party_create");
        await app.Ok("social_party_invite", new { uuid = TestApp.Steve.Uuid });
        var party = (await app.Ok("social_sync")).GetProperty("party");
        Assert.Equal(TestApp.Alex.Uuid, party.GetProperty("leader").GetString());
        Assert.Equal("Steve", party.GetProperty("invited")[0].GetProperty("name").GetString());
        // Only friends can be invited, so an unknown UUID is refused.
        Assert.Equal("Nur Freunde können eingeladen werden", await app.Err("social_party_invite", new { uuid = "deadbeefdeadbeefdeadbeefdeadbeef" }));
        await app.Ok("social_party_leave");
        // After leaving there is no party property, and leaving again is an error.
        Assert.False((await app.Ok("social_sync")).TryGetProperty("party", out _));
        Assert.Equal("Du bist in keiner Party", await app.Err("social_party_leave"));
    }

    [Fact]
    public async Task Cosmetics_CatalogWithoutAccountEquipAndRefuseUnknown()
    {
        using var app = new TestApp(stubs: true);
        // The cosmetics catalog can be read without signing in.
        var catalog = (await app.Ok("cosmetics_catalog")).GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()).ToList();
        Assert.Contains("cape_obvavan", catalog);

        await app.SignIn(TestApp.Steve);
        await app.Ok("cosmetics_equip", new { ids = new[] { "cape_obvavan", "hat_crown" } });
        // Equipped items come back in the order they were sent.
        Assert.Equal(["cape_obvavan", "hat_crown"], (await app.Ok("cosmetics_me")).GetProperty("equipped").EnumerateArray().Select(e => e.GetString()));
        // An unknown cosmetic id is refused by name.
        Assert.Equal("Unbekanntes Cosmetic: cape_nope", await app.Err("cosmetics_equip", new { equipped = new[] { "cape_nope" } }));
    }

    [Fact]
    public async Task Session_HealthStaleTokenAndNoAccount()
    {
        using var app = new TestApp(stubs: true);
        // The health check needs no account.
        Assert.True((await app.Ok("social_health")).GetProperty("ok").GetBoolean());

        var session = Path.Combine(ObvaVanPaths.Root, "social-session.json");
        // With no saved account, each of these commands fails with the sign-in message. The dummy
        // arguments satisfy any required names.
        foreach (var cmd in new[] { "social_sync", "social_presence", "social_request", "social_accept", "social_block", "social_chat_send",
                     "social_chat_history", "social_chat_unread", "cosmetics_equip", "cosmetics_me", "social_party_create", "social_party_invite", "social_party_leave" })
            Assert.Equal("Bitte zuerst mit Microsoft anmelden.", await app.Err(cmd, new { status = "online", who = "x", uuid = "x", text = "x" }));

        new AuthService(new HttpClient()).Save(TestApp.Steve);
        // A stale session token must be replaced on the next sync, as long as a valid account is
        // saved.
        File.WriteAllText(session, "{\"token\":\"stale\"}");
        Assert.Equal("Steve", (await app.Ok("social_sync")).GetProperty("user").GetProperty("name").GetString());
        Assert.NotEqual("stale", JsonDocument.Parse(File.ReadAllText(session)).RootElement.GetProperty("token").GetString());

        // An account whose token the social server does not accept fails once no session file is
        // left to reuse.
        new AuthService(new HttpClient()).Save(new Account { Name = "Fake", Uuid = "f", AccessToken = "not-a-minecraft-token" });
        File.Delete(session);
        Assert.Equal("Minecraft-Token ungültig", await app.Err("social_sync"));
    }
}
