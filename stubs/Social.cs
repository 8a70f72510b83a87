// Stand-in for the launcher's social API (www.talbemex.de/obvavan-api.php?action=...): sign-in by
// Minecraft access token, friends and requests, blocks, presence, chat with read state, parties and
// cosmetics, kept in memory. social-accounts.json stands in for Minecraft's profile service: the
// accounts (name, uuid, access token) that auth accepts and that requests can name.
using System.Text.Json;

namespace ObvaVan.Stubs;

/// <summary>
/// Every request runs under one lock; health, cosmetics_catalog and auth need no session, auth
/// trades a listed account's access token for a fresh session token, every other action must send
/// that token, and any refused action comes back as a JSON error with the status its Refused
/// carries.
/// </summary>
public sealed class Social
{
    private sealed class User
    {
        public string Name = "", Uuid = "", Token = "", Status = "offline";
        public string? Server;
        public List<string> Equipped = new();
    }

    private sealed record Message(int Id, string From, string To, string Text, DateTimeOffset Time)
    {
        public bool Read { get; set; }
    }

    private sealed class Party
    {
        public string Id = Guid.NewGuid().ToString("n"), Leader = "";
        public List<string> Members = new(), Invited = new();
    }

    private static readonly string[] Catalog = ["cape_obvavan", "cape_talbemex", "wings_dragon", "hat_crown"];

    private readonly object _gate = new();
    private readonly Dictionary<string, User> _users = new();
    private readonly Dictionary<string, string> _sessions = new();
    private readonly HashSet<(string From, string To)> _requests = new(), _blocks = new();
    private readonly HashSet<(string, string)> _friends = new();
    private readonly List<Message> _messages = new();
    private readonly List<Party> _parties = new();

    public Social(StubHost host)
    {
        foreach (var a in StubHost.Data("social-accounts.json").GetProperty("accounts").EnumerateArray())
        {
            var user = new User { Name = a.GetProperty("name").GetString()!, Uuid = a.GetProperty("uuid").GetString()!, Token = a.GetProperty("accessToken").GetString()! };
            _users[user.Uuid] = user;
        }
        host.Add("www.talbemex.de", r => { lock (_gate) return Handle(r); });
    }

    private sealed class Refused(int status, string message) : Exception(message)
    {
        public int Status { get; } = status;
    }

    private StubResponse Handle(StubRequest r)
    {
        if (r.Path != "/obvavan-api.php") return StubResponse.NotFound;
        try
        {
            var action = r.Query["action"] ?? "";
            var body = string.IsNullOrWhiteSpace(r.Body) ? default : JsonDocument.Parse(r.Body).RootElement;
            string Arg(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
            switch (action)
            {
                case "health": return StubResponse.Json(new { ok = true, service = "obvavan-social", users = _users.Count });
                case "cosmetics_catalog": return StubResponse.Json(new { items = Catalog.Select(id => new { id, name = id.Replace('_', ' '), type = id[..id.IndexOf('_')] }) });
                case "auth":
                    var account = _users.Values.FirstOrDefault(u => u.Token == Arg("accessToken")) ?? throw new Refused(401, "Minecraft-Token ungültig");
                    var token = Guid.NewGuid().ToString("n");
                    _sessions[token] = account.Uuid;
                    return StubResponse.Json(new { token, user = View(account) });
            }

            var auth = r.Headers["X-ObvaVan-Token"] ?? r.Headers["Authorization"]?.Replace("Bearer ", "");
            var me = auth != null && _sessions.TryGetValue(auth, out var uuid) ? _users[uuid] : throw new Refused(401, "Sitzung ungültig");
            var party = _parties.FirstOrDefault(p => p.Members.Contains(me.Uuid));
            switch (action)
            {
                case "me": return StubResponse.Json(new { user = View(me) });
                case "friends": return StubResponse.Json(new { friends = Friends(me) });
                case "party": return StubResponse.Json(new { party = PartyView(party) });
                case "chat_unread":
                    return StubResponse.Json(new
                    {
                        unread = _messages.Where(m => m.To == me.Uuid && !m.Read).GroupBy(m => m.From)
                            .Select(g => new { uuid = g.Key, name = _users[g.Key].Name, count = g.Count() })
                    });
                case "presence":
                    me.Status = Arg("status");
                    me.Server = Arg("server") is "" ? null : Arg("server");
                    return StubResponse.Json(new { ok = true, user = View(me) });
                case "request":
                    var target = _users.Values.FirstOrDefault(u => u.Uuid == Arg("uuid") || u.Name.Equals(Arg("username"), StringComparison.OrdinalIgnoreCase))
                                 ?? throw new Refused(404, "Spieler nicht gefunden");
                    if (target == me) throw new Refused(400, "Du kannst dir selbst keine Anfrage senden");
                    if (Blocked(me.Uuid, target.Uuid)) throw new Refused(403, "Spieler blockiert");
                    if (AreFriends(me.Uuid, target.Uuid)) throw new Refused(409, "Ihr seid schon befreundet");
                    _requests.Add((me.Uuid, target.Uuid));
                    return StubResponse.Json(new { ok = true, friends = Friends(me) });
                case "accept":
                    if (!_requests.Remove((Arg("uuid"), me.Uuid))) throw new Refused(404, "Keine Anfrage von diesem Spieler");
                    _requests.Remove((me.Uuid, Arg("uuid")));
                    _friends.Add(Pair(me.Uuid, Arg("uuid")));
                    return StubResponse.Json(new { ok = true, friends = Friends(me) });
                case "block":
                    var other = _users.GetValueOrDefault(Arg("uuid")) ?? throw new Refused(404, "Spieler nicht gefunden");
                    _friends.Remove(Pair(me.Uuid, other.Uuid));
                    _requests.RemoveWhere(q => q == (me.Uuid, other.Uuid) || q == (other.Uuid, me.Uuid));
                    _blocks.Add((me.Uuid, other.Uuid));
                    return StubResponse.Json(new { ok = true, friends = Friends(me) });
                case "chat_send":
                    var text = Arg("message") is "" ? Arg("text") : Arg("message");
                    if (text.Trim() == "") throw new Refused(400, "Leere Nachricht");
                    if (!AreFriends(me.Uuid, Arg("uuid")) || Blocked(me.Uuid, Arg("uuid"))) throw new Refused(403, "Nachrichten nur an Freunde");
                    var message = new Message(_messages.Count + 1, me.Uuid, Arg("uuid"), text, DateTimeOffset.UtcNow);
                    _messages.Add(message);
                    return StubResponse.Json(new { ok = true, message = MessageView(message) });
                case "chat_history":
                    var history = _messages.Where(m => (m.From, m.To) == (me.Uuid, Arg("uuid")) || (m.From, m.To) == (Arg("uuid"), me.Uuid)).ToList();
                    var view = history.Select(MessageView).ToList();
                    history.Where(m => m.To == me.Uuid).ToList().ForEach(m => m.Read = true);
                    return StubResponse.Json(new { messages = view });
                case "cosmetics_me": return StubResponse.Json(new { equipped = me.Equipped });
                case "cosmetics_equip":
                    var ids = body.GetProperty("equipped").EnumerateArray().Select(e => e.GetString() ?? "").ToList();
                    var unknown = ids.FirstOrDefault(id => !Catalog.Contains(id));
                    if (unknown != null) throw new Refused(400, "Unbekanntes Cosmetic: " + unknown);
                    me.Equipped = ids.Distinct().ToList();
                    return StubResponse.Json(new { ok = true, equipped = me.Equipped });
                case "party_create":
                    if (party != null) throw new Refused(409, "Du bist schon in einer Party");
                    party = new Party { Leader = me.Uuid, Members = { me.Uuid } };
                    _parties.Add(party);
                    return StubResponse.Json(new { ok = true, party = PartyView(party) });
                case "party_invite":
                    if (party == null) throw new Refused(400, "Du bist in keiner Party");
                    if (!AreFriends(me.Uuid, Arg("uuid"))) throw new Refused(403, "Nur Freunde können eingeladen werden");
                    if (!party.Invited.Contains(Arg("uuid"))) party.Invited.Add(Arg("uuid"));
                    return StubResponse.Json(new { ok = true, party = PartyView(party) });
                case "party_leave":
                    if (party == null) throw new Refused(400, "Du bist in keiner Party");
                    party.Members.Remove(me.Uuid);
                    if (party.Members.Count == 0) _parties.Remove(party);
                    else if (party.Leader == me.Uuid) party.Leader = party.Members[0];
                    return StubResponse.Json(new { ok = true, party = (object?)null });
                default: throw new Refused(400, "Unbekannte Aktion: " + action);
            }
        }
        catch (Refused ex)
        {
            return StubResponse.Json(new { error = ex.Message }, ex.Status);
        }
    }

    private static (string, string) Pair(string a, string b) => string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
    private bool AreFriends(string a, string b) => _friends.Contains(Pair(a, b));
    private bool Blocked(string a, string b) => _blocks.Contains((a, b)) || _blocks.Contains((b, a));

    private static object View(User u) => new { uuid = u.Uuid, name = u.Name, status = u.Status, server = u.Server };

    /// <summary>Friends, and pending requests marked incoming or outgoing.</summary>
    private List<object> Friends(User me)
    {
        var list = new List<object>();
        foreach (var u in _users.Values.Where(u => u != me))
        {
            var state = AreFriends(me.Uuid, u.Uuid) ? "friend"
                : _requests.Contains((u.Uuid, me.Uuid)) ? "incoming"
                : _requests.Contains((me.Uuid, u.Uuid)) ? "outgoing" : null;
            if (state != null) list.Add(new { uuid = u.Uuid, name = u.Name, state, status = u.Status, server = u.Server });
        }
        return list;
    }

    private object? PartyView(Party? p) => p == null ? null : new
    {
        id = p.Id,
        leader = p.Leader,
        members = p.Members.Select(m => View(_users[m])),
        invited = p.Invited.Select(m => View(_users[m]))
    };

    private object MessageView(Message m) => new { id = m.Id, from = m.From, to = m.To, text = m.Text, time = m.Time, read = m.Read };
}
