/*
 * Holds user preferences and persists them as indented JSON in settings.json under the roaming
 * AppData VelraRel folder. Load falls back to defaults when the file is missing or unreadable, and
 * Save drops write errors.
 */
using System.IO;
using System.Text.Json;

namespace VelraRel.Core;

public sealed class AppSettings
{
	public string SubscriptionUrl { get; set; } = "";
	public string LastServer { get; set; } = "";
	public string Mode { get; set; } = "tun";
	public bool KillSwitch { get; set; }
	public string Theme { get; set; } = "dark";

	/// <summary>
	/// The folder is created on every access, so both Load and Save work on first run.
	/// </summary>
	private static string FilePath
	{
		get
		{
			var dir = Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
				"VelraRel");
			Directory.CreateDirectory(dir);
			return Path.Combine(dir, "settings.json");
		}
	}

	public static AppSettings Load()
	{
		try
		{
			if (File.Exists(FilePath))
			{
				// A file holding JSON null also produces defaults.
				return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new AppSettings();
			}
		}
		catch
		{
			// Битые настройки сбрасываются, приложение запускается с умолчаниями.
		}
		return new AppSettings();
	}

	public void Save()
	{
		try
		{
			File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
		}
		catch
		{
			// Настройки необязательны; если запись не удалась — приложение работает дальше без них.
		}
	}
}
