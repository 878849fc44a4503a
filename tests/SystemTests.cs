/*
 * Tests KillSwitch, Autostart and AmneziaRunner against the redirected environment from TestEnv.
 * KillSwitch adds firewall rules and switches the outbound action to Block. It keeps the action in
 * effect before arming in a marker file, which Disarm and CleanupStale use to restore it. Firewall
 * state is read back from firewall.json in the folder named by VELRAREL_STUB_STATE.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using VelraRel.Core;
using Xunit;

namespace VelraRel.Tests;

public class KillSwitchTests
{
	/// <summary>
	/// LocalApplicationData maps to XDG_DATA_HOME, so the marker lives under TestEnv.Root/data.
	/// </summary>
	private static readonly string Marker = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelraRel", "killswitch.state");

	public KillSwitchTests() => TestEnv.Init();

	private static JsonArray Rules() =>
		JsonNode.Parse(File.ReadAllText(Path.Combine(TestEnv.Root, "stubs", "firewall.json")))!["rules"]!.AsArray();

	[Fact]
	public void ArmBlocksAndDisarmRestores()
	{
		// The error text doubles as the assertion message when arming fails.
		Assert.True(KillSwitch.Arm("/opt/sing-box.exe", "/opt/VelraRel.exe", KillSwitch.TunInterface, out var error), error);
		Assert.Equal("Allow", File.ReadAllText(Marker));
		Assert.Equal("Block", KillSwitch.QueryOutboundAction());
		// Six rules with both paths set; rearming with an empty app path leaves five, so rules are
		// replaced rather than added, and the app path adds one rule.
		Assert.Equal(6, Rules().Count);
		Assert.All(Rules(), r => Assert.StartsWith("VELRAREL · ", (string?)r));

		// Повторное включение не записывает Block как исходное действие.
		Assert.True(KillSwitch.Arm("/opt/sing-box.exe", "", KillSwitch.TunInterface, out _));
		Assert.Equal("Allow", File.ReadAllText(Marker));
		Assert.Equal(5, Rules().Count);

		// Disarm restores the recorded Allow action, clears the marker and removes every rule.
		Assert.True(KillSwitch.Disarm(out error), error);
		Assert.False(KillSwitch.IsArmed);
		Assert.Equal("Allow", KillSwitch.QueryOutboundAction());
		Assert.Empty(Rules());
	}

	[Fact]
	public void CleanupStaleDisarmsLeftMarker()
	{
		// Clears anything an earlier test left armed, so this test starts disarmed.
		KillSwitch.CleanupStale();
		Assert.True(KillSwitch.Arm("/opt/sing-box.exe", "", "FenronorAWG", out _));
		// Маркер прошлого запуска: до него исходящие уже блокировались.
		File.WriteAllText(Marker, "Block");

		// PowerShell не запустился: откат не удался, маркер остаётся для повтора.
		var path = Environment.GetEnvironmentVariable("PATH");
		// The finally block restores PATH so later tests still find their executables.
		Environment.SetEnvironmentVariable("PATH", TestEnv.Root);
		try { Assert.False(KillSwitch.Disarm(out _)); }
		finally { Environment.SetEnvironmentVariable("PATH", path); }
		// The failed Disarm keeps the marker, so the switch still reports armed.
		Assert.True(KillSwitch.IsArmed);

		KillSwitch.CleanupStale();
		Assert.False(KillSwitch.IsArmed);
		// CleanupStale restores the action from the marker, Block here rather than Allow, and
		// drops the rules.
		Assert.Equal("Block", KillSwitch.QueryOutboundAction());
		Assert.Empty(Rules());
		KillSwitch.Disarm(out _);
	}
}

public class AutostartTests
{
	public AutostartTests() => TestEnv.Init();

	[Fact]
	public void EnableDescribeDisable()
	{
		// The test assembly's own location serves as an existing executable path.
		Assert.True(Autostart.Enable(typeof(AutostartTests).Assembly.Location));
		Assert.True(Autostart.IsEnabled());
		Assert.StartsWith("включён", Autostart.Describe());

		// Removing the legacy task must leave the current registration in place.
		Autostart.RemoveLegacyTask();
		Assert.True(Autostart.IsEnabled());

		Assert.True(Autostart.Disable());
		// Disable returns false when nothing is left to remove.
		Assert.False(Autostart.Disable());
		Assert.False(Autostart.IsEnabled());
		Assert.Equal("выключен", Autostart.Describe());
	}

	[Fact]
	public void EnableWithMissingPathFails()
	{
		Assert.False(Autostart.Enable(Path.Combine(TestEnv.Root, "нет.exe")));
		Assert.False(Autostart.IsEnabled());
	}
}

public class AmneziaRunnerTests
{
	public AmneziaRunnerTests() => TestEnv.Init();

	private static AmneziaRunner Runner(List<string> log)
	{
		var runner = new AmneziaRunner { CorePath = Path.Combine(TestEnv.Stubs, "amneziawg.exe") };
		runner.LogLine += log.Add;
		return runner;
	}

	/// <summary>
	/// The adapter is looked up by name among the system's network interfaces.
	/// </summary>
	private static bool AdapterExists() =>
		NetworkInterface.GetAllNetworkInterfaces().Any(n => n.Name == AmneziaRunner.AdapterName);

	/// <summary>
	/// Every call writes the config again and returns its path; the text has no MTU line.
	/// </summary>
	private static string Conf() => AmneziaConfig.WriteTempConf("[Interface]\nPrivateKey = k\n[Peer]\nEndpoint = awg.example:51820\n");

	[Fact]
	public async Task StartBringsAdapterUpAndStopRemovesIt()
	{
		var log = new List<string>();
		using var runner = Runner(log);

		Assert.True(runner.Start(Conf()), string.Join("\n", log));
		Assert.True(runner.IsRunning);
		// WriteTempConf adds MTU = 1280, which the input text lacks.
		Assert.Contains("MTU = 1280", File.ReadAllText(Conf()));
		Assert.NotNull(await runner.GetTrafficAsync());

		runner.Stop();
		Assert.False(runner.IsRunning);
		Assert.False(AdapterExists());
		Assert.Contains("служба AmneziaWG удалена, адаптер снят", log);
		Assert.Null(await runner.GetTrafficAsync());
	}

	[Fact]
	public void MissingCoreOrConfigFails()
	{
		var log = new List<string>();
		using var runner = Runner(log);
		// The core path is still valid here, so only the config check can fail; log[^1] is the
		// latest line.
		Assert.False(runner.Start(Path.Combine(TestEnv.Root, "нет.conf")));
		Assert.StartsWith("не найден конфиг AmneziaWG", log[^1]);

		runner.CorePath = Path.Combine(TestEnv.Root, "amneziawg.exe");
		Assert.False(runner.Start(Conf()));
		Assert.StartsWith("не найден amneziawg.exe", log[^1]);
	}

	[Fact]
	public void CleanupStaleRemovesLeftService()
	{
		var log = new List<string>();
		// This runner is started and dropped without Stop, leaving its service behind for a fresh
		// runner's CleanupStale to find.
		Assert.True(Runner(log).Start(Conf()));

		Runner(log).CleanupStale();
		Assert.False(AdapterExists());
		Assert.Contains("снимаю службу AmneziaWG, оставшуюся от прошлого запуска", log);
	}
}
