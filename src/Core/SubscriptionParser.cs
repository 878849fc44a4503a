/*
 * Turns a single share link or a whole subscription body into ServerProfile objects. Parse trims
 * the input, decodes it as base64 when it contains no "://", splits it into lines and hands each
 * line to ParseOne, which picks a per-protocol parser by scheme. Most parsers build a sing-box
 * style outbound JsonObject, using Split for host, port, query and name, and Tls and Transport for
 * the shared blocks. The AmneziaWG parser keeps the decoded config text instead. LastSkipped is
 * static and replaced on every Parse call, so it holds only the schemes from the most recent call.
 */
using System.Text.Json.Nodes;
using System.Web;

namespace VelraRel.Core;

/// <summary>
/// Импорт серверов из ссылок и подписок:
///
///   vless://UUID@HOST:PORT?security=none|tls|reality&flow=&fp=&sni=&pbk=&sid=
///                         &type=tcp|ws|grpc|httpupgrade&host=&path=&serviceName=
///   vmess://BASE64(json: add/port/id/aid/scy/net/host/path/tls/sni/alpn/fp)
///   hysteria2://PASSWORD@HOST:PORT?insecure=&obfs=&obfs-password=&sni=   (также hy2://)
///   trojan://PASSWORD@HOST:PORT?security=tls&type=&host=&path=&sni=
///   ss://BASE64(method:password)@HOST:PORT  — или BASE64 целиком
///   amneziawg://BASE64(конфиг)   (также awg://)
/// </summary>
public static class SubscriptionParser
{
    /// <summary>Схемы ссылок, которые не разобрались; сами ссылки никуда не выводятся.</summary>
    public static List<string> LastSkipped { get; private set; } = new();

    /// <summary>Сервер — тело одной ссылки, подписка — тело на несколько строках, возможно в base64.</summary>
    public static List<ServerProfile> Parse(string payload)
    {
        var profiles = new List<ServerProfile>();
        var skipped = new List<string>();
        // A fresh list is published before parsing starts, so schemes from an earlier call never
        // linger, and the same list is filled in as lines fail.
        LastSkipped = skipped;
        var text = payload.Trim();

        // Подписка целиком в base64 — так её отдают часто.
        if (!text.Contains("://")) text = TryBase64(text) ?? text;

        // Splitting on both '\n' and '\r' turns every CRLF into an extra empty entry, which the
        // length check below discards.
        foreach (var raw in text.Split('\n', '\r'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            try
            {
                // ParseOne returns null for an unknown scheme and for vmess or AmneziaWG bodies
                // that do not decode to the expected content; those land in skipped, while
                // exceptions go to the catch and are not recorded.
                var parsed = ParseOne(line);
                if (parsed != null) profiles.Add(parsed);
                else
                {
                    // A line without "://" never reaches here because ParseOne throws on it. "?"
                    // is recorded only for a line that begins with "://", and each lower-cased
                    // scheme is recorded once.
                    var scheme = line.IndexOf("://", StringComparison.Ordinal);
                    var s = scheme > 0 ? line[..scheme].ToLowerInvariant() : "?";
                    if (!skipped.Contains(s)) skipped.Add(s);
                }
            }
            catch { /* битая строка — остальные всё равно нужны */ }
        }
        return profiles;
    }

    /// <summary>
    /// Returns the decoded UTF-8 text, or null when the normalized string is not valid base64.
    /// </summary>
    private static string? TryBase64(string s)
    {
        try
        {
            // Drops whitespace (a body wrapped over lines) and maps the URL-safe alphabet onto the
            // standard one so both encodings decode.
            var t = string.Concat(s.Split()).Replace('-', '+').Replace('_', '/');
            // Pads to a multiple of four: length 10 gets (4 - 2) % 4 = 2 '=' and length 12 gets
            // none; a remainder of 1 gets three '=', which still fails and yields null.
            t = t.PadRight(t.Length + (4 - t.Length % 4) % 4, '=');
            return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(t));
        }
        catch { return null; }
    }

    private static ServerProfile? ParseOne(string uri)
    {
        var scheme = uri[..uri.IndexOf("://", StringComparison.Ordinal)].ToLowerInvariant();
        return scheme switch
        {
            "vless" => ParseVless(uri),
            "vmess" => ParseVmess(uri),
            "hysteria2" or "hy2" => ParseHysteria2(uri),
            "trojan" => ParseTrojan(uri),
            "ss" => ParseShadowsocks(uri),
            "amneziawg" or "awg" => ParseAmneziawg(uri),
            _ => null,
        };
    }

    /// <summary>Общая часть ссылки: [userinfo@]host[:port][?params][#name].</summary>
    private static (string host, int port, Dictionary<string, string> q, string name) Split(string uri, string scheme)
    {
        var rest = uri[(scheme.Length + 3)..];
        var name = "Сервер";
        var hash = rest.IndexOf('#');
        // The fragment is cut off first, so a '?', '@' or ':' inside the name cannot disturb
        // parsing. A bare "#" gives an empty name, not "Сервер".
        if (hash >= 0) { name = HttpUtility.UrlDecode(rest[(hash + 1)..]).Trim(); rest = rest[..hash]; }

        var q = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var qi = rest.IndexOf('?');
        if (qi >= 0)
        {
            // Keys compare case-insensitively, and a repeated key keeps its last value. Pairs
            // without '=' or with an empty key are dropped, and UrlDecode also turns '+' into a
            // space.
            foreach (var kv in rest[(qi + 1)..].Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = kv.IndexOf('=');
                if (eq > 0) q[HttpUtility.UrlDecode(kv[..eq])] = HttpUtility.UrlDecode(kv[(eq + 1)..]);
            }
            rest = rest[..qi];
        }

        var slash = rest.IndexOf('/');   // путь после хоста (для hysteria2) отбрасываем из адреса
        if (slash >= 0) rest = rest[..slash];

        // LastIndexOf keeps an '@' inside the userinfo from ending up in the host; the callers
        // read the userinfo themselves.
        var at = rest.LastIndexOf('@');
        if (at >= 0) rest = rest[(at + 1)..];

        var host = rest;
        // Порт бывает и одиночным (443), и диапазоном (2400-2499, hysteria2): для диапазона
        // в port идёт нижняя граница, а весь диапазон — в __portrange (server_ports sing-box).
        var port = 443;
        // The last ':' is used so that a bracketed IPv6 address such as "[2001:db8::1]:8443"
        // yields host 2001:db8::1 and port 8443. Without any colon the port stays 443.
        var ci = rest.LastIndexOf(':');
        if (ci > 0)
        {
            host = rest[..ci].Trim('[', ']');
            var p = rest[(ci + 1)..];
            var dash = p.IndexOf('-');
            // "2400-2499" gives port 2400 and __portrange "2400:2499". A port that does not parse,
            // such as an empty one after "host:", sets port to 0 rather than 443.
            if (dash > 0 && int.TryParse(p[..dash], out var low)) port = low;
            else int.TryParse(p, out port);
            // The range is stored in the same dictionary as the query parameters under a reserved
            // key; only ParseHysteria2 reads it.
            if (dash > 0) q["__portrange"] = p.Replace('-', ':');
        }
        return (host, port, q, name);
    }

    /// <summary>
    /// Returns null when no TLS block should be emitted. Any security value other than "none" or
    /// empty enables TLS, and the value is compared case-sensitively, so only exact "reality" adds
    /// the reality block.
    /// </summary>
    private static JsonObject? Tls(Dictionary<string, string> q, string defaultSni, bool defaultOn = true)
    {
        // Without a security parameter vless gets no TLS (defaultOn: false), trojan and hysteria2
        // get TLS. An empty "security=" turns it off.
        var security = q.GetValueOrDefault("security", defaultOn ? "tls" : "none");
        if (security is "none" or "") return null;

        var tls = new JsonObject { ["enabled"] = true };
        // The order is sni, then peer, then the caller's default (the server host). An explicit
        // empty "sni=" is non-null, so it stops the fallback and no server_name is written.
        var sni = q.GetValueOrDefault("sni") ?? q.GetValueOrDefault("peer") ?? defaultSni;
        if (!string.IsNullOrWhiteSpace(sni)) tls["server_name"] = sni;
        // allowInsecure wins over insecure when both are present, and only the exact values "1" or
        // "true" switch verification off.
        var insecure = q.GetValueOrDefault("allowInsecure") ?? q.GetValueOrDefault("insecure");
        if (insecure is "1" or "true") tls["insecure"] = true;

        // uTLS-отпечаток выставляется, только если он задан в ссылке (fp).
        var fp = q.GetValueOrDefault("fp");
        if (!string.IsNullOrWhiteSpace(fp))
            tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fp };

        if (security == "reality")
        {
            var reality = new JsonObject { ["enabled"] = true };
            // public_key and short_id are written only when non-empty.
            if (q.GetValueOrDefault("pbk") is { Length: >0 } pbk) reality["public_key"] = pbk;
            if (q.GetValueOrDefault("sid") is { Length: >0 } sid) reality["short_id"] = sid;
            tls["reality"] = reality;
        }
        return tls;
    }

    /// <summary>
    /// Returns null for plain TCP and for any unrecognised type, so no transport block is added.
    /// </summary>
    private static JsonObject? Transport(Dictionary<string, string> q)
    {
        var type = q.GetValueOrDefault("type", "tcp");
        switch (type)
        {
            case "ws":
            case "httpupgrade":
            {
                // "/" is used only when path is absent; an explicit "path=" keeps an empty path.
                var t = new JsonObject { ["type"] = type, ["path"] = q.GetValueOrDefault("path", "/") };
                if (!string.IsNullOrWhiteSpace(q.GetValueOrDefault("host")))
                    t["headers"] = new JsonObject { ["Host"] = q["host"] };
                return t;
            }
            case "grpc":
                return new JsonObject { ["type"] = "grpc", ["service_name"] = q.GetValueOrDefault("serviceName", "") };
        }
        return null;
    }

    private static ServerProfile ParseVless(string uri)
    {
        // vless://UUID@...
        var at = uri.IndexOf('@');
        var uuid = uri[8..at];
        var (host, port, q, name) = Split(uri, "vless");

        var outbound = new JsonObject
        {
            ["type"] = "vless",
            ["tag"] = "proxy",
            ["server"] = host,
            ["server_port"] = port,
            ["uuid"] = uuid,
        };
        if (!string.IsNullOrWhiteSpace(q.GetValueOrDefault("flow"))) outbound["flow"] = q["flow"];
        // VLESS passes defaultOn: false, so TLS appears only when the link names a security mode.
        if (Tls(q, host, defaultOn: false) is { } tls) outbound["tls"] = tls;
        if (Transport(q) is { } tr) outbound["transport"] = tr;

        return new ServerProfile { Name = name, Protocol = "VLESS", Host = host, Port = port, Outbound = outbound };
    }

    // vmess — целиком JSON, прочитанный из base64.
    private static ServerProfile? ParseVmess(string uri)
    {
        // Everything after "://" goes to TryBase64, including any "#name" suffix.
        var body = TryBase64(uri[(uri.IndexOf("://", StringComparison.Ordinal) + 3)..]);
        if (body == null || !body.TrimStart().StartsWith('{')) return null;
        // Malformed JSON throws and is dropped by Parse without being recorded; valid JSON that is
        // not an object returns null and is recorded as skipped.
        if (JsonNode.Parse(body) is not JsonObject j) return null;

        var host = Str(j, "add");
        var uuid = Str(j, "id");
        if (host.Length == 0 || uuid.Length == 0) return null;
        // Str reads both numeric and string ports; a missing, invalid or non-positive value gives
        // 443.
        var port = int.TryParse(Str(j, "port"), out var p) && p > 0 ? p : 443;

        var o = new JsonObject
        {
            ["type"] = "vmess",
            ["tag"] = "proxy",
            ["server"] = host,
            ["server_port"] = port,
            ["uuid"] = uuid,
        };
        if (int.TryParse(Str(j, "aid"), out var aid) && aid > 0) o["alter_id"] = aid;   // 0 — AEAD, по умолчанию
        var scy = Str(j, "scy");
        // "auto" and empty are left out, so the outbound keeps its default cipher.
        if (scy.Length > 0 && !scy.Equals("auto", StringComparison.OrdinalIgnoreCase)) o["security"] = scy;

        if (Str(j, "tls").Equals("tls", StringComparison.OrdinalIgnoreCase))
        {
            var tls = new JsonObject { ["enabled"] = true };
            // Without sni the host field serves as server name.
            var sni = Str(j, "sni"); if (sni.Length == 0) sni = Str(j, "host");
            if (sni.Length > 0) tls["server_name"] = sni;
            var fp = Str(j, "fp");
            if (fp.Length > 0) tls["utls"] = new JsonObject { ["enabled"] = true, ["fingerprint"] = fp };
            var alpn = Str(j, "alpn");
            if (alpn.Length > 0) tls["alpn"] = SplitList(alpn);
            o["tls"] = tls;
        }

        switch (Str(j, "net"))
        {
            case "ws":
            case "httpupgrade":
                var ws = new JsonObject { ["type"] = Str(j, "net"), ["path"] = Str(j, "path") is { Length: >0 } wp ? wp : "/" };
                if (Str(j, "host") is { Length: >0 } wh) ws["headers"] = new JsonObject { ["Host"] = wh };
                o["transport"] = ws;
                break;
            case "grpc":
                // For grpc, the vmess "path" field carries the service name.
                o["transport"] = new JsonObject { ["type"] = "grpc", ["service_name"] = Str(j, "path") };
                break;
            case "h2":
            case "http":
                // Both "h2" and "http" map to the "http" transport, with host split on commas into
                // a list.
                var h2 = new JsonObject { ["type"] = "http", ["path"] = Str(j, "path") is { Length: >0 } hp ? hp : "/" };
                if (Str(j, "host") is { Length: >0 } hh) h2["host"] = SplitList(hh);
                o["transport"] = h2;
                break;
            // прочие значения net транспорт не выставляют
        }

        var name = Str(j, "ps");
        // Without "ps" the name falls back to "host:port", for example "example.org:443".
        if (name.Length == 0) name = $"{host}:{port}";
        return new ServerProfile { Name = name, Protocol = "VMess", Host = host, Port = port, Outbound = o };
    }

    /// <summary>
    /// A missing key or a JSON null gives "", and numbers come back as their text, trimmed.
    /// </summary>
    private static string Str(JsonObject o, string key) => o[key]?.ToString()?.Trim() ?? "";

    /// <summary>
    /// Splits on commas and drops blanks, so "h2, http/1.1,," becomes ["h2","http/1.1"].
    /// </summary>
    private static JsonArray SplitList(string value)
    {
        var a = new JsonArray();
        foreach (var part in value.Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            var t = part.Trim();
            if (t.Length > 0) a.Add(t);
        }
        return a;
    }

    // hysteria2://PASSWORD@HOST:PORT?insecure=|obfs=|obfs-password=|sni=
    private static ServerProfile ParseHysteria2(string uri)
    {
        // Picks the prefix length actually used, so Split and the password slice below cut at the
        // right place.
        var scheme = uri.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase) ? "hy2" : "hysteria2";
        var at = uri.IndexOf('@');
        // The password is everything between the prefix and the first '@', percent-decoded.
        var password = Uri.UnescapeDataString(uri[(scheme.Length + 3)..at]);
        var (host, port, q, name) = Split(uri, scheme);

        var o = new JsonObject
        {
            ["type"] = "hysteria2",
            ["tag"] = "proxy",
            ["server"] = host,
            ["server_port"] = port,
            ["password"] = password,
        };
        // With defaultOn left true, TLS is on unless the link says security=none.
        if (Tls(q, host) is { } tls) o["tls"] = tls;
        if (q.GetValueOrDefault("obfs") is { Length: >0 } obfs)
            o["obfs"] = new JsonObject { ["type"] = obfs, ["password"] = q.GetValueOrDefault("obfs-password", "") };
        // Диапазон портов из ссылки уходит в отдельное поле server_ports.
        if (q.GetValueOrDefault("__portrange") is { Length: >0 } range)
            o["server_ports"] = new JsonArray(range);

        return new ServerProfile { Name = name, Protocol = "Hysteria2", Host = host, Port = port, Outbound = o };
    }

    private static ServerProfile ParseTrojan(string uri)
    {
        var at = uri.IndexOf('@');
        var password = Uri.UnescapeDataString(uri[9..at]);
        var (host, port, q, name) = Split(uri, "trojan");

        var outbound = new JsonObject
        {
            ["type"] = "trojan",
            ["tag"] = "proxy",
            ["server"] = host,
            ["server_port"] = port,
            ["password"] = password,
        };
        if (Tls(q, host) is { } tls) outbound["tls"] = tls;
        if (Transport(q) is { } tr) outbound["transport"] = tr;

        return new ServerProfile { Name = name, Protocol = "Trojan", Host = host, Port = port, Outbound = outbound };
    }

    // Всё между amneziawg:// и #имя — конфиг AmneziaWG в base64 ([Interface] … [Peer] …).
    // Хост и порт берутся из строки Endpoint, сам конфиг сохраняется как есть.
    private static ServerProfile? ParseAmneziawg(string uri)
    {
        var rest = uri[(uri.IndexOf("://", StringComparison.Ordinal) + 3)..];
        var name = "AmneziaWG";
        var hash = rest.IndexOf('#');
        if (hash >= 0)
        {
            var given = HttpUtility.UrlDecode(rest[(hash + 1)..]).Trim();
            // Unlike Split, an empty fragment keeps the default name.
            if (given.Length > 0) name = given;
            rest = rest[..hash];
        }

        var conf = TryBase64(rest);
        // Text that decodes but lacks an [Interface] section returns null, so the scheme is listed
        // as skipped.
        if (string.IsNullOrWhiteSpace(conf) || !conf.Contains("[Interface]", StringComparison.OrdinalIgnoreCase))
            return null;

        var (host, port) = AwgEndpoint(conf);
        // No Outbound is built; the decoded config is kept whole in AwgConfig.
        return new ServerProfile { Name = name, Protocol = "AmneziaWG", Host = host, Port = port, AwgConfig = conf };
    }

    /// <summary>
    /// Reads the first line starting with "Endpoint" that has '=' and a colon after it. "Endpoint =
    /// [2001:db8::1]:51820" gives (2001:db8::1, 51820), a bad port gives 0, and no match gives ("",
    /// 0).
    /// </summary>
    private static (string host, int port) AwgEndpoint(string conf)
    {
        foreach (var raw in conf.Split('\n'))
        {
            var l = raw.Trim();
            if (!l.StartsWith("Endpoint", StringComparison.OrdinalIgnoreCase)) continue;
            var eq = l.IndexOf('=');
            if (eq < 0) continue;
            var value = l[(eq + 1)..].Trim();
            var ci = value.LastIndexOf(':');
            if (ci <= 0) continue;
            var h = value[..ci].Trim('[', ']');
            return int.TryParse(value[(ci + 1)..], out var p) ? (h, p) : (h, 0);
        }
        return ("", 0);
    }

    private static ServerProfile? ParseShadowsocks(string uri)
    {
        // SIP002: ss://BASE64("method:password")@host:port#name
        // старый вариант: ss://BASE64("method:password@host:port")#name
        var rest = uri[5..];
        var hash = rest.IndexOf('#');
        var name = hash < 0 ? "Сервер" : HttpUtility.UrlDecode(rest[(hash + 1)..]).Trim();
        if (hash >= 0) rest = rest[..hash];

        string method, password, host;
        int port;

        if (rest.Contains('@'))
        {
            // userinfo бывает и в base64, и открытым текстом
            var at = rest.IndexOf('@');
            // Userinfo that does not decode is used as plain, percent-encoded text.
            var userPart = TryBase64(rest[..at]) ?? Uri.UnescapeDataString(rest[..at]);
            // Userinfo without ':' makes the slice below throw, and Parse drops the line.
            var ci = userPart.IndexOf(':');
            method = userPart[..ci];
            password = userPart[(ci + 1)..];
            rest = rest[(at + 1)..];
        }
        else
        {
            // In the legacy form the whole body is base64 of "method:password@host:port"; if it
            // does not decode, it is read as plain text.
            var decoded = TryBase64(rest) ?? rest;
            var at = decoded.IndexOf('@');
            var userPart = decoded[..at];
            var ci = userPart.IndexOf(':');
            method = userPart[..ci];
            password = userPart[(ci + 1)..];
            rest = decoded[(at + 1)..];
        }

        // После порта SIP002 допускает /?plugin=имя;опции.
        var qi = rest.IndexOfAny(['/', '?']);
        // ParseQueryString percent-decodes the value, so "/?plugin=obfs-local%3Bobfs%3Dhttp"
        // yields "obfs-local;obfs=http".
        var plugin = qi < 0 ? "" : HttpUtility.ParseQueryString(rest[(qi + 1)..].TrimStart('?'))["plugin"] ?? "";
        if (qi >= 0) rest = rest[..qi];

        var pi = rest.LastIndexOf(':');
        host = rest[..pi].Trim('[', ']');
        // A port that does not parse leaves port at 0.
        int.TryParse(rest[(pi + 1)..], out port);

        var outbound = new JsonObject
        {
            ["type"] = "shadowsocks",
            ["tag"] = "proxy",
            ["server"] = host,
            ["server_port"] = port,
            ["method"] = method,
            ["password"] = password,
        };
        if (plugin.Length > 0)
        {
            // The split is at the first ';': "obfs-local;obfs=http" gives plugin "obfs-local" and
            // plugin_opts "obfs=http".
            var semi = plugin.IndexOf(';');
            outbound["plugin"] = semi < 0 ? plugin : plugin[..semi];
            outbound["plugin_opts"] = semi < 0 ? "" : plugin[(semi + 1)..];
        }
        return new ServerProfile { Name = name, Protocol = "Shadowsocks", Host = host, Port = port, Outbound = outbound };
    }
}
