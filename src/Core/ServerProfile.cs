/*
 * Represents one server entry, with the connection data (Outbound, or AwgConfig for AmneziaWG) and
 * the strings the UI shows. Flag, DisplayName, ChipName and Subtitle are recomputed from Name,
 * Protocol, Host and Port on every read. IsSelected and PingMs raise PropertyChanged only when
 * their value actually changes.
 */
using System.ComponentModel;
using System.Text;
using System.Text.Json.Nodes;

namespace VelraRel.Core;

public sealed class ServerProfile : INotifyPropertyChanged
{
	private bool _isSelected;
	private int? _pingMs;

	public string Name { get; init; } = "Сервер";
	public string Protocol { get; init; } = "";
	public string Host { get; init; } = "";
	public int Port { get; init; }
	public string Tag { get; init; } = "proxy";
	public JsonObject Outbound { get; init; } = new();
	/// <summary>Конфиг AmneziaWG. Непустой — профиль идёт через AmneziaWG.</summary>
	public string? AwgConfig { get; init; }
	public bool IsAmnezia => !string.IsNullOrEmpty(AwgConfig);

	public bool IsSelected
	{
		get => _isSelected;
		set
		{
			if (_isSelected == value) return;
			_isSelected = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
		}
	}

	/// <summary>Флаг страны для карточки: из региональных индикаторов имени. Если их нет — первые две буквы имени или "··".</summary>
	public string Flag
	{
		get
		{
			var sb = new StringBuilder();
			// Each regional indicator becomes a letter by offset from U+1F1E6, so U+1F1E9 U+1F1EA
			// gives "DE". A name such as "Berlin" with no indicators gives "BE", and a
			// one-character name gives "··".
			for (var i = 0; i + 1 < Name.Length; i++)
			{
				if (char.IsHighSurrogate(Name[i]) && char.IsLowSurrogate(Name[i + 1]))
				{
					var rune = char.ConvertToUtf32(Name[i], Name[i + 1]);
					if (rune >= 0x1F1E6 && rune <= 0x1F1FF)
					{
						sb.Append((char)('A' + (rune - 0x1F1E6)));
					}
					// Skips the low half of every surrogate pair, including pairs that are not
					// regional indicators.
					i++;
				}
			}
			if (sb.Length >= 2)
			{
				return sb.ToString()[..2];
			}
			var letters = DisplayName;
			return letters.Length >= 2 ? letters[..2].ToUpperInvariant() : "··";
		}
	}

	/// <summary>Имя без флагов из региональных индикаторов.</summary>
	public string DisplayName
	{
		get
		{
			var sb = new StringBuilder();
			for (var i = 0; i < Name.Length; i++)
			{
				if (char.IsHighSurrogate(Name[i]) && i + 1 < Name.Length && char.IsLowSurrogate(Name[i + 1]))
				{
					var rune = char.ConvertToUtf32(Name[i], Name[i + 1]);
					if (rune is >= 0x1F1E6 and <= 0x1F1FF)
					{
						i++;
						continue;
					}
				}
				sb.Append(Name[i]);
			}
			// A name made only of flags or whitespace shows as "Сервер".
			return sb.ToString().Trim() is { Length: > 0 } text ? text : "Сервер";
		}
	}

	/// <summary>Короткое имя для крошки под статус-баннером: префикс бренда и флаги сняты, длинные пометки сжаты.</summary>
	public string ChipName
	{
		get
		{
			var text = DisplayName;
			// Only the first matching prefix is removed, and the forms with " · " come before the
			// bare ones so the separator is removed too.
			foreach (var prefix in new[] { "VelraRel · ", "VELRAREL · ", "VelraRel ", "VELRAREL " })
			{
				if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
				{
					text = text[prefix.Length..].Trim();
					break;
				}
			}
			// "FENRONOR PRO MAX" → "PRO MAX", "порт-хопинг" → "порт-хоп".
			text = text
				.Replace("FENRONOR PRO MAX", "PRO MAX", StringComparison.OrdinalIgnoreCase)
				.Replace("порт-хопинг", "порт-хоп", StringComparison.OrdinalIgnoreCase)
				.Trim(' ', '·');
			// For the name "VelraRel ·", removing "VelraRel " leaves "·", the trim empties it, and
			// the full DisplayName is returned instead.
			return text.Length > 0 ? text : DisplayName;
		}
	}

	/// <summary>
	/// The port is left out when it is 0 or negative.
	/// </summary>
	public string Subtitle => Port > 0
		? $"{Protocol} · {Host}:{Port}"
		: $"{Protocol} · {Host}";

	public int? PingMs
	{
		get => _pingMs;
		set
		{
			if (_pingMs == value) return;
			_pingMs = value;
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingMs)));
			// Ping is derived from _pingMs, so its change is announced as well.
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Ping)));
		}
	}

	public string Ping => _pingMs is { } ms ? $"{ms} мс" : "—";

	public event PropertyChangedEventHandler? PropertyChanged;

	public override string ToString() => DisplayName;
}
