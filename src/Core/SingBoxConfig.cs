using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelraRel.Core;

/// <summary>
/// Конфиг sing-box (формат 1.12+) для профиля: TUN или локальный прокси, запись во временный файл.
/// </summary>
public static class SingBoxConfig
{
	public const int ProxyPort = 2080;
	/// <summary>Clash API, из которого SingBoxRunner читает трафик.</summary>
	public const string ClashApi = "127.0.0.1:9090";

	/// <summary>Пишет конфиг во временный файл — его берёт sing-box.exe run -c.</summary>
	public static string WriteTempConf(ServerProfile profile, TunnelMode mode)
	{
		var dir = Path.Combine(Path.GetTempPath(), "VelraRel");
		Directory.CreateDirectory(dir);
		// The file name is fixed, so each call overwrites the previous config.
		var path = Path.Combine(dir, "sing-box.json");
		File.WriteAllText(path, Build(profile, mode).ToJsonString(new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
		return path;
	}

	private static JsonObject Build(ServerProfile profile, TunnelMode mode)
	{
		var inbound = mode == TunnelMode.Tun
			? new JsonObject
			{
				["type"] = "tun",
				["tag"] = "tun-in",
				["interface_name"] = KillSwitch.TunInterface,
				["address"] = new JsonArray("172.19.0.1/30"),
				["auto_route"] = true,
				["strict_route"] = true,
			}
			: new JsonObject
			{
				["type"] = "mixed",
				["tag"] = "mixed-in",
				["listen"] = "127.0.0.1",
				["listen_port"] = ProxyPort,
			};

		var rules = new JsonArray { new JsonObject { ["action"] = "sniff" } };
		// В режиме TUN DNS-запросы системы уходят в DNS-модуль sing-box.
		if (mode == TunnelMode.Tun) rules.Add(new JsonObject { ["protocol"] = "dns", ["action"] = "hijack-dns" });
		rules.Add(new JsonObject { ["ip_is_private"] = true, ["outbound"] = "direct" });

		// Имя самого сервера резолвится локально, иначе до него не дойти через него же.
		var dnsRules = new JsonArray();
		if (profile.Host.Length > 0) dnsRules.Add(new JsonObject { ["domain"] = new JsonArray(profile.Host), ["server"] = "local" });

		var proxy = profile.Outbound.DeepClone().AsObject();
		proxy["tag"] = "proxy";

		return new JsonObject
		{
			["log"] = new JsonObject { ["level"] = "info", ["timestamp"] = true },
			["dns"] = new JsonObject
			{
				["servers"] = new JsonArray
				{
					new JsonObject { ["type"] = "https", ["tag"] = "remote", ["server"] = "1.1.1.1", ["detour"] = "proxy" },
					new JsonObject { ["type"] = "local", ["tag"] = "local" },
				},
				["rules"] = dnsRules,
				["final"] = "remote",
			},
			["inbounds"] = new JsonArray(inbound),
			["outbounds"] = new JsonArray(proxy, new JsonObject { ["type"] = "direct", ["tag"] = "direct" }),
			["route"] = new JsonObject
			{
				["rules"] = rules,
				["final"] = "proxy",
				["auto_detect_interface"] = true,
				["default_domain_resolver"] = "local",
			},
			["experimental"] = new JsonObject
			{
				["clash_api"] = new JsonObject { ["external_controller"] = ClashApi },
			},
		};
	}
}
