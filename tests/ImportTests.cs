using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using VelraRel.Core;
using Xunit;

namespace VelraRel.Tests;

public class ImportTests
{
	private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));

	private static JsonObject One(string link) => Assert.Single(SubscriptionParser.Parse(link)).Outbound;

	private static string? At(JsonObject o, string path) =>
		path.Split('.').Aggregate((JsonNode?)o, (n, k) => n?[k])?.ToString();

	[Fact]
	public void VlessRealityAndWs()
	{
		var r = SubscriptionParser.Parse("vless://id-1@re.example:443?security=reality&sni=sni.example&pbk=PUB&sid=ab&fp=chrome&flow=xtls-rprx-vision#%F0%9F%87%A9%F0%9F%87%AA%20DE")[0];
		Assert.Equal(("VLESS", "re.example", 443), (r.Protocol, r.Host, r.Port));
		Assert.Equal("🇩🇪 DE", r.Name);
		Assert.Equal(["vless", "proxy", "id-1", "xtls-rprx-vision", "sni.example", "chrome", "PUB", "ab"],
			new[] { "type", "tag", "uuid", "flow", "tls.server_name", "tls.utls.fingerprint", "tls.reality.public_key", "tls.reality.short_id" }.Select(p => At(r.Outbound, p)));

		// Без security у vless нет TLS.
		var ws = One("vless://id-2@ws.example:8080?type=ws&path=%2Fws&host=cdn.example#WS");
		Assert.Null(ws["tls"]);
		Assert.Equal(["ws", "/ws", "cdn.example", "8080"], new[] { "transport.type", "transport.path", "transport.headers.Host", "server_port" }.Select(p => At(ws, p)));
	}

	[Fact]
	public void Vmess()
	{
		var o = One("vmess://" + B64("""{"v":"2","ps":"VM","add":"vm.example","port":"8443","id":"id-3","aid":"2","scy":"auto","net":"grpc","path":"svc","tls":"tls","sni":"s.example","alpn":"h2,http/1.1"}"""));
		Assert.Equal(["vmess", "vm.example", "8443", "id-3", "2", null, "s.example", "grpc", "svc"],
			new[] { "type", "server", "server_port", "uuid", "alter_id", "security", "tls.server_name", "transport.type", "transport.service_name" }.Select(p => At(o, p)));
		Assert.Equal(2, o["tls"]!["alpn"]!.AsArray().Count);
	}

	[Fact]
	public void Hysteria2AndPortRange()
	{
		var o = One("hysteria2://pa%40ss@hy.example:443?obfs=salamander&obfs-password=x&insecure=1#HY");
		Assert.Equal(["hysteria2", "pa@ss", "443", "true", "hy.example", "salamander", "x"],
			new[] { "type", "password", "server_port", "tls.insecure", "tls.server_name", "obfs.type", "obfs.password" }.Select(p => At(o, p)));

		var range = SubscriptionParser.Parse("hy2://pw@hy.example:2400-2499?sni=a.example#R")[0];
		Assert.Equal(2400, range.Port);
		Assert.Equal("2400:2499", range.Outbound["server_ports"]![0]!.ToString());
	}

	[Fact]
	public void TrojanGetsTlsByDefault()
	{
		var o = One("trojan://pw@tr.example:443?type=grpc&serviceName=g#TR");
		Assert.Equal(["trojan", "pw", "true", "tr.example", "grpc", "g"],
			new[] { "type", "password", "tls.enabled", "tls.server_name", "transport.type", "transport.service_name" }.Select(p => At(o, p)));
	}

	[Fact]
	public void ShadowsocksBothForms()
	{
		var sip = One("ss://" + B64("aes-256-gcm:p:w") + "@ss.example:8388#SS");
		var legacy = One("ss://" + B64("chacha20-ietf-poly1305:pw@old.example:8389") + "#OLD");
		// Открытый userinfo в процентной кодировке и плагин в запросе после порта.
		var plain = One("ss://2022-blake3-aes-128-gcm:a%2Bb%3D@p.example:8390/?plugin=obfs-local%3Bobfs%3Dhttp#P");
		var fields = new[] { "type", "method", "password", "server", "server_port" };
		Assert.Equal(["shadowsocks", "aes-256-gcm", "p:w", "ss.example", "8388"], fields.Select(p => At(sip, p)));
		Assert.Equal(["shadowsocks", "chacha20-ietf-poly1305", "pw", "old.example", "8389"], fields.Select(p => At(legacy, p)));
		Assert.Equal(["shadowsocks", "2022-blake3-aes-128-gcm", "a+b=", "p.example", "8390", "obfs-local", "obfs=http"],
			fields.Append("plugin").Append("plugin_opts").Select(p => At(plain, p)));
	}

	[Fact]
	public void AmneziaWgKeepsConfig()
	{
		var conf = "[Interface]\nPrivateKey = k\n[Peer]\nEndpoint = awg.example:51820\n";
		var p = SubscriptionParser.Parse("awg://" + B64(conf) + "#AWG")[0];
		Assert.True(p.IsAmnezia);
		Assert.Equal(("AWG", "AmneziaWG", "awg.example", 51820, conf), (p.Name, p.Protocol, p.Host, p.Port, p.AwgConfig));
		Assert.Equal("AmneziaWG", SubscriptionParser.Parse("amneziawg://" + B64(conf))[0].Name);
	}

	[Fact]
	public void Base64SubscriptionSkipsUnknownAndDropsBroken()
	{
		var body = B64("trojan://pw@a.example:443#A\r\nsocks://x@b.example:1080\n# комментарий\nvless://без-собаки\nss://" + B64("aes-128-gcm:pw") + "@c.example:8388#C\nsocks://y@d.example:1");

		// Тело в base64 одной строкой и с переносами через 76 знаков, как у утилиты base64.
		foreach (var text in new[] { body, string.Join('\n', body.Chunk(76).Select(c => new string(c))) })
		{
			var list = SubscriptionParser.Parse(text);
			Assert.Equal(["A", "C"], list.Select(p => p.Name));
			Assert.Equal(["socks"], SubscriptionParser.LastSkipped);
		}
	}

	[Fact]
	public async Task DownloadFromSubscriptionServer()
	{
		using var listener = Listen(out var url);
		var serve = Task.Run(async () =>
		{
			var ok = await listener.GetContextAsync();
			ok.Response.Headers.Add("Subscription-Userinfo", "upload=1; download=2; total=10; expire=1900000000");
			var bytes = Encoding.UTF8.GetBytes(B64("trojan://pw@a.example:443#A"));
			ok.Response.OutputStream.Write(bytes);
			ok.Response.Close();
			var fail = await listener.GetContextAsync();
			fail.Response.StatusCode = 500;
			fail.Response.Close();
		});

		var payload = await SubscriptionClient.DownloadAsync(url);
		Assert.Equal("upload=1; download=2; total=10; expire=1900000000", payload.UserInfo);
		Assert.Equal("A", Assert.Single(SubscriptionParser.Parse(payload.Body)).Name);
		await Assert.ThrowsAsync<HttpRequestException>(() => SubscriptionClient.DownloadAsync(url));
		await serve;
	}

	internal static HttpListener Listen(out string url, int port = 0)
	{
		if (port == 0)
		{
			var probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
		}
		url = $"http://127.0.0.1:{port}/";
		var listener = new HttpListener();
		listener.Prefixes.Add(url);
		listener.Start();
		return listener;
	}

	[Fact]
	public void ServerCards()
	{
		var de = new ServerProfile { Name = "🇩🇪 VelraRel · FENRONOR PRO MAX", Protocol = "VLESS", Host = "de.example", Port = 443 };
		Assert.Equal(("DE", "VelraRel · FENRONOR PRO MAX", "PRO MAX", "VLESS · de.example:443"), (de.Flag, de.DisplayName, de.ChipName, de.Subtitle));

		var plain = new ServerProfile { Name = "🇳🇱", Protocol = "AmneziaWG", Host = "nl.example" };
		Assert.Equal(("NL", "Сервер", "AmneziaWG · nl.example"), (plain.Flag, plain.DisplayName, plain.Subtitle));
		Assert.Equal("ФИ", new ServerProfile { Name = "финляндия порт-хопинг" }.Flag);
		Assert.Equal("финляндия порт-хоп", new ServerProfile { Name = "финляндия порт-хопинг" }.ChipName);

		var changed = new List<string?>();
		de.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
		Assert.Equal("—", de.Ping);
		de.PingMs = 42;
		de.IsSelected = true;
		Assert.Equal("42 мс", de.Ping);
		Assert.Equal(["PingMs", "Ping", "IsSelected"], changed);
	}
}
