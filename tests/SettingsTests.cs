/*
 * Checks that AppSettings values survive a Save then Load round trip, and that Load falls back to
 * defaults when the settings file holds invalid JSON. The constructor touches TestEnv so its
 * static setup redirects the settings folders first.
 */
using VelraRel.Core;
using Xunit;

namespace VelraRel.Tests;

public class SettingsTests
{
	public SettingsTests() => TestEnv.Init();

	[Fact]
	public void SaveThenLoadGivesValuesBack()
	{
		new AppSettings { SubscriptionUrl = "https://sub.example/a", LastServer = "DE", Mode = "proxy", KillSwitch = true, Theme = "light" }.Save();

		var s = AppSettings.Load();
		Assert.Equal(("https://sub.example/a", "DE", "proxy", true, "light"), (s.SubscriptionUrl, s.LastServer, s.Mode, s.KillSwitch, s.Theme));
	}

	[Fact]
	public void BrokenFileGivesDefaults()
	{
		// On Unix .NET takes ApplicationData from XDG_CONFIG_HOME, so this path sits under
		// TestEnv.Root/config.
		var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelraRel", "settings.json");
		Directory.CreateDirectory(Path.GetDirectoryName(file)!);
		File.WriteAllText(file, "{ broken");

		var s = AppSettings.Load();
		Assert.Equal(("tun", "dark", ""), (s.Mode, s.Theme, s.SubscriptionUrl));
	}
}
