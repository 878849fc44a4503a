/*
 * Tests that SingBoxConfig.WriteTempConf turns a parsed profile into a JSON config whose inbound,
 * routing and DNS depend on TunnelMode. It also tests that SingBoxRunner starts a process from
 * such a file, reports its output through LogLine and stops it. GetTrafficAsync is tested against
 * the clash API address the config names.
 */
using System.Text;
using System.Text.Json.Nodes;
using VelraRel.Core;
using Xunit;

namespace VelraRel.Tests;

public class SingBoxTests
{
	/// <summary>
	/// Parsed once and shared by every test; the first profile from a single vless link tagged DE.
	/// </summary>
	private static readonly ServerProfile Profile = SubscriptionParser.Parse("vless://id-1@de.example:443?security=tls#DE")[0];

	/// <summary>
	/// The log list is locked on each add and on the read after Start, so lines raised from another
	/// thread cannot race the assertion.
	/// </summary>
	private static SingBoxRunner Runner(TunnelMode mode, List<string> log)
	{
		var runner = new SingBoxRunner(mode) { CorePath = Path.Combine(TestEnv.Stubs, "sing-box.exe") };
		runner.LogLine += line => { lock (log) log.Add(line); };
		return runner;
	}

	[Fact]
	public void ConfigFollowsProfileAndMode()
	{
		// In Tun mode the first inbound is the tun adapter with automatic and strict routing. The
		// first outbound must equal the profile's outbound node exactly, followed by a direct
		// outbound.
		var tun = JsonNode.Parse(File.ReadAllText(SingBoxConfig.WriteTempConf(Profile, TunnelMode.Tun)))!;
		var tunIn = tun["inbounds"]![0]!;
		Assert.Equal(("tun", "FenronorTun", true, true), ((string?)tunIn["type"], (string?)tunIn["interface_name"], (bool?)tunIn["auto_route"], (bool?)tunIn["strict_route"]));
		Assert.True(JsonNode.DeepEquals(Profile.Outbound, tun["outbounds"]![0]));
		Assert.Equal("direct", (string?)tun["outbounds"]![1]!["type"]);
		Assert.Equal(("proxy", true), ((string?)tun["route"]!["final"], (bool?)tun["route"]!["auto_detect_interface"]));
		// Only Tun mode hijacks DNS; the Proxy config below is checked to lack this rule.
		Assert.Contains(tun["route"]!["rules"]!.AsArray(), r => (string?)r!["action"] == "hijack-dns");
		Assert.Contains(tun["route"]!["rules"]!.AsArray(), r => (string?)r!["outbound"] == "direct" && (bool?)r["ip_is_private"] == true);
		// The profile's own host de.example is resolved by the local server, while the first DNS
		// server detours through proxy.
		Assert.Equal(("de.example", "local"), ((string?)tun["dns"]!["rules"]![0]!["domain"]![0], (string?)tun["dns"]!["rules"]![0]!["server"]));
		Assert.Equal("proxy", (string?)tun["dns"]!["servers"]![0]!["detour"]);
		Assert.Equal("127.0.0.1:9090", (string?)tun["experimental"]!["clash_api"]!["external_controller"]);

		var proxy = JsonNode.Parse(File.ReadAllText(SingBoxConfig.WriteTempConf(Profile, TunnelMode.Proxy)))!;
		var mixed = proxy["inbounds"]![0]!;
		Assert.Equal(("mixed", "127.0.0.1", 2080), ((string?)mixed["type"], (string?)mixed["listen"], (int?)mixed["listen_port"]));
		Assert.DoesNotContain(proxy["route"]!["rules"]!.AsArray(), r => (string?)r!["action"] == "hijack-dns");
	}

	[Fact]
	public void RunnerRunsLogsAndStops()
	{
		var log = new List<string>();
		using var runner = Runner(TunnelMode.Proxy, log);
		// True for Proxy mode even before Start is called.
		Assert.True(runner.HasLocalProxy);

		Assert.True(runner.Start(SingBoxConfig.WriteTempConf(Profile, TunnelMode.Proxy)));
		Assert.True(runner.IsRunning);
		// Checked right after Start returns, so Start must not report success before this line has
		// been logged.
		lock (log) Assert.Contains(log, l => l.Contains("inbound/mixed[mixed-in]: started at 127.0.0.1:2080"));

		runner.Stop();
		Assert.False(runner.IsRunning);
	}

	[Fact]
	public void ConfigWithoutProxyOutboundFails()
	{
		var path = Path.Combine(TestEnv.Root, "no-proxy.json");
		// The only outbound is direct, so nothing is tagged proxy and the core is expected to
		// reject the file.
		File.WriteAllText(path, """{"outbounds":[{"type":"direct","tag":"direct"}]}""");
		var log = new List<string>();
		using var runner = Runner(TunnelMode.Tun, log);

		Assert.False(runner.Start(path));
		Assert.False(runner.IsRunning);
		Assert.Contains(log, l => l.Contains("outbound not found: proxy"));
		// The same runner is reused after a failed start; a nonexistent path must also return
		// false.
		Assert.False(runner.Start(Path.Combine(TestEnv.Root, "missing.json")));
		Assert.Contains(log, l => l.StartsWith("не найден конфиг sing-box"));
	}

	[Fact]
	public async Task TrafficFromClashApi()
	{
		// Never started, so traffic is read from the API address whether or not a process is
		// running.
		var runner = new SingBoxRunner(TunnelMode.Tun);
		using (var listener = ImportTests.Listen(out _, 9090))
		{
			var serve = Task.Run(async () =>
			{
				var ctx = await listener.GetContextAsync();
				Assert.Equal("/connections", ctx.Request.Url!.AbsolutePath);
				// Two connections plus the totals give TrafficSnapshot(5000, 700, 2).
				ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes("""{"downloadTotal":5000,"uploadTotal":700,"connections":[{"id":"a"},{"id":"b"}]}"""));
				ctx.Response.Close();
			});
			Assert.Equal(new TrafficSnapshot(5000, 700, 2), await runner.GetTrafficAsync());
			await serve;
		}
		// Once the listener is disposed nothing answers on the port, and the result is null
		// instead of an exception.
		Assert.Null(await runner.GetTrafficAsync());
	}
}
