using System.IO;
using System.Text;

namespace VelraRel.Core;

/// <summary>
/// Подготовка конфига AmneziaWG: запись во временный файл с нижней границей MTU 1280.
/// </summary>
public static class AmneziaConfig
{
	public const int MinMtu = 1280;

	/// <summary>Пишет конфиг во временный файл — его берёт amneziawg.exe /installtunnelservice.</summary>
	public static string WriteTempConf(string conf)
	{
		var dir = Path.Combine(Path.GetTempPath(), "VelraRel");
		Directory.CreateDirectory(dir);
		// The file name is fixed, so each call overwrites the previous config. It is named after
		// AmneziaRunner.AdapterName.
		var path = Path.Combine(dir, AmneziaRunner.AdapterName + ".conf");
		// UTF8Encoding(false) writes the file without a byte-order mark.
		File.WriteAllText(path, NormalizeMtu(conf), new UTF8Encoding(false));
		return path;
	}

	/// <summary>Поднимает MTU до безопасного минимума там, где он ниже или не задан.</summary>
	public static string NormalizeMtu(string conf)
	{
		// CRLF is folded to LF, and every rewritten result uses LF line endings.
		var lines = conf.Replace("\r\n", "\n").Split('\n').ToList();
		var section = "";
		var sawMtu = false;

		for (var i = 0; i < lines.Count; i++)
		{
			var line = lines[i].Trim();
			if (line.StartsWith("["))
			{
				section = line;
				continue;
			}
			if (section.Equals("[Interface]", StringComparison.OrdinalIgnoreCase)
				&& line.StartsWith("MTU", StringComparison.OrdinalIgnoreCase))
			{
				var eq = line.IndexOf('=');
				if (eq < 0)
				{
					// A line starting with "MTU" but without "=" is skipped and not treated as an
					// MTU setting.
					continue;
				}
				sawMtu = true;
				// Only the first MTU line in [Interface] is checked. For example, "MTU = 1200" or
				// an unparsable value becomes "MTU = 1280", while "MTU = 1420" is left unchanged.
				if (int.TryParse(line[(eq + 1)..].Trim(), out var mtu) && mtu >= MinMtu)
				{
					return string.Join('\n', lines);
				}
				lines[i] = $"MTU = {MinMtu}";
				return string.Join('\n', lines);
			}
		}

		// The new line goes right after the last [Interface] header. With no such header, the
		// input is returned untouched, CRLF included.
		var iface = lines.FindLastIndex(l => l.Trim().StartsWith("[Interface]", StringComparison.OrdinalIgnoreCase));
		if (iface < 0)
		{
			return conf;
		}
		if (sawMtu)
		{
			return string.Join('\n', lines);
		}
		lines.Insert(iface + 1, $"MTU = {MinMtu}");
		return string.Join('\n', lines);
	}
}
