using System.Diagnostics;
using System.Net;
using System.IO;
using System.Net.Http;
using System.Text;

namespace VelraRel.Core;

/// <summary>
/// Kill Switch через Windows Firewall: исходящий трафик по умолчанию блокируется для всех профилей,
/// разрешены только туннель, ядро, приложение, loopback, локальная сеть и DHCP.
/// </summary>
public static class KillSwitch
{
	public const string TunInterface = "FenronorTun";
	private const string RuleTun = "VELRAREL · туннель";
	private const string RuleCore = "VELRAREL · ядро";
	private const string RuleApp = "VELRAREL · приложение";
	private const string RuleLoopback = "VELRAREL · loopback";
	private const string RuleLan = "VELRAREL · локальная сеть";
	private const string RuleDhcp = "VELRAREL · DHCP";

	private static string StateDir => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VelraRel");

	/// <summary>Запоминает исходное действие профиля до первого включения, чтобы восстановить его при снятии.</summary>
	private static string MarkerPath => Path.Combine(StateDir, "killswitch.state");

	/// <summary>true, пока на диске лежит маркер включённого блока.</summary>
	public static bool IsArmed => File.Exists(MarkerPath);

	/// <summary>
	/// Включает блок: пишет правила VELRAREL*, переключает все профили в Block.
	/// Возвращает false при ошибке, и тогда откатывает всё сделанное.
	/// </summary>
	public static bool Arm(string corePath, string appPath, string tunInterface, out string error)
	{
		error = "";
		// The prior action is saved only on the first arm. Re-arming while the marker exists keeps
		// the original value, rather than recording Block as it.
		if (!IsArmed)
		{
			var prior = QueryOutboundAction();
			try
			{
				Directory.CreateDirectory(StateDir);
				// The marker is written before the firewall is touched. If this fails, nothing has
				// been changed yet.
				File.WriteAllText(MarkerPath, prior);
			}
			catch (Exception ex)
			{
				error = "не удалось сохранить исходную политику: " + ex.Message;
				return false;
			}
		}

		var commands = new List<string>
		{
			"Get-NetFirewallRule -DisplayName 'VELRAREL*' -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue",
			EnsureRule(RuleTun, $"-InterfaceAlias '{Quote(tunInterface)}'"),
			EnsureRule(RuleCore, $"-Program '{Quote(corePath)}'")
		};
		if (!string.IsNullOrWhiteSpace(appPath))
		{
			commands.Add(EnsureRule(RuleApp, $"-Program '{Quote(appPath)}'"));
		}
		commands.Add(EnsureRule(RuleLoopback, "-RemoteAddress '127.0.0.0/8'"));
		commands.Add(EnsureRule(RuleLan, "-RemoteAddress 'LocalSubnet'"));
		// DHCP остаётся разрешённым, чтобы при блоке обновлялась аренда адреса.
		commands.Add(EnsureRule(RuleDhcp, "-Protocol UDP -LocalPort 68 -RemotePort 67"));
		// The default Block is set last, after every allow rule exists. An earlier failure aborts
		// the script before this line runs.
		commands.Add("Set-NetFirewallProfile -All -DefaultOutboundAction Block");

		if (RunPowerShell(string.Join("; ", commands), out var output))
		{
			return true;
		}
		error = output.Trim();
		// Disarm removes the rules, restores the saved action and, once that succeeds, deletes the
		// marker.
		Disarm(out _);
		return false;
	}

	/// <summary>Снимает брандмауэр, возвращает исходное действие из маркера (или Allow).</summary>
	public static bool Disarm(out string error)
	{
		error = "";
		// Allow is used whenever the marker is missing, unreadable, or holds anything other than
		// Block.
		var prior = "Allow";
		try
		{
			if (File.Exists(MarkerPath) && File.ReadAllText(MarkerPath).Trim().Equals("Block", StringComparison.OrdinalIgnoreCase))
			{
				prior = "Block";
			}
		}
		catch { /* маркер не читается — остаётся Allow */ }
		var ok = RunPowerShell(string.Join("; ", new[]
		{
			"Get-NetFirewallRule -DisplayName 'VELRAREL*' -ErrorAction SilentlyContinue | Remove-NetFirewallRule -ErrorAction SilentlyContinue",
			$"Set-NetFirewallProfile -All -DefaultOutboundAction {prior}"
		}), out var output);
		if (!ok)
		{
			error = output.Trim();
			// Маркер остаётся: IsArmed по-прежнему true, и CleanupStale повторит откат.
			return false;
		}
		try { File.Delete(MarkerPath); } catch { }
		return ok;
	}

	/// <summary>
	/// Убирает брандмауэр, оставшийся от прошлого запуска, который завершился не чисто
	/// — иначе интернет пропадает целиком.
	/// </summary>
	public static void CleanupStale(string? corePath = null)
	{
		if (!IsArmed)
		{
			return;
		}
		// Откат восстанавливает исходное действие из маркера.
		Disarm(out _);
	}

	/// <summary>
	/// Живой ли туннель: через локальный HTTP-прокси удаётся получить внешний IP.
	/// </summary>
	public static bool TunnelAlive(bool viaProxy = true)
	{
		try
		{
			using var handler = new HttpClientHandler { UseProxy = viaProxy };
			if (viaProxy)
			{
				handler.Proxy = new WebProxy($"http://127.0.0.1:{SingBoxConfig.ProxyPort}");
			}
			using var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(6) };
			// Any non-empty body counts as alive. A timeout after 6 s or any exception gives
			// false. The call blocks the calling thread.
			return !string.IsNullOrWhiteSpace(http.GetStringAsync("https://api.ipify.org").GetAwaiter().GetResult());
		}
		catch
		{
			return false;
		}
	}

	/// <summary>Текущее исходящее действие (по любому профилю, считаем Block, если хоть один Block).</summary>
	public static string QueryOutboundAction()
	{
		RunPowerShell("(Get-NetFirewallProfile | Select-Object -ExpandProperty DefaultOutboundAction -Unique) -join ','", out var output);
		// One blocking profile makes the result Block. For example, "Allow,Block" gives "Block".
		return output.Trim().Contains("Block", StringComparison.OrdinalIgnoreCase) ? "Block" : "Allow";
	}

	/// <summary>
	/// The rule is created only when no rule with that display name exists. It allows outbound
	/// traffic on all profiles.
	/// </summary>
	private static string EnsureRule(string name, string parameters) =>
		$"if (-not (Get-NetFirewallRule -DisplayName '{name}' -ErrorAction SilentlyContinue)) " +
		$"{{ New-NetFirewallRule -DisplayName '{name}' -Direction Outbound -Action Allow -Profile Any " +
		$"-Enabled True {parameters} -ErrorAction Stop | Out-Null }}";

	private static string Quote(string path) => path.Replace("'", "''");

	private static bool RunPowerShell(string script, out string output)
	{
		output = "";
		try
		{
			// Скрипт передаётся в base64 через -EncodedCommand, без экранирования кавычек.
			var wrapped = "$ProgressPreference='SilentlyContinue';"
				+ "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8;"
				+ "$ErrorActionPreference='Stop';"
				+ "try { " + script + "; 'FENRONOR-OK' } catch { 'FENRONOR-ERR: ' + $_.Exception.Message; exit 1 }";
			// -EncodedCommand expects base64 of UTF-16LE text, which is what Encoding.Unicode
			// produces.
			var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(wrapped));
			var info = new ProcessStartInfo("powershell.exe",
				"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			};
			using var process = Process.Start(info);
			if (process == null)
			{
				return false;
			}
			// Потоки читаются в фоне, чтобы зависший процесс не обходил таймаут.
			var stdout = process.StandardOutput.ReadToEndAsync();
			var stderr = process.StandardError.ReadToEndAsync();
			if (!process.WaitForExit(30000))
			{
				try { process.Kill(true); } catch { }
				output += "\nтаймаут настройки брандмауэра";
				return false;
			}
			output = stdout.Result + stderr.Result;
			// Success needs both the OK marker in the output and exit code 0.
			var success = output.Contains("FENRONOR-OK");
			// The markers are stripped, so output carries only the command's own text or the error
			// message.
			output = output.Replace("FENRONOR-OK", "").Replace("FENRONOR-ERR:", "");
			return process.ExitCode == 0 && success;
		}
		catch (Exception ex)
		{
			output = ex.Message;
			return false;
		}
	}
}
