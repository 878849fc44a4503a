using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json.Nodes;

namespace VelraRel.Core;

/// <summary>
/// Запуск и остановка ядра sing-box: TUN на всю систему или локальный прокси.
/// </summary>
public sealed class SingBoxRunner : ITunnelRunner
{
	private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(2) };

	private readonly TunnelMode _mode;
	private Process? _process;

	public SingBoxRunner(TunnelMode mode) => _mode = mode;

	public string CorePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "sing-box.exe");

	public event Action<string>? LogLine;

	public string InterfaceName => KillSwitch.TunInterface;
	public bool HasLocalProxy => _mode == TunnelMode.Proxy;

	public bool IsRunning => _process is { HasExited: false };

	public bool Start(string configPath)
	{
		if (!File.Exists(CorePath))
		{
			LogLine?.Invoke($"не найден sing-box.exe по пути {CorePath}");
			return false;
		}
		if (!File.Exists(configPath))
		{
			LogLine?.Invoke($"не найден конфиг sing-box {configPath}");
			return false;
		}

		Stop();

		LogLine?.Invoke($"запускается sing-box ({(HasLocalProxy ? "прокси" : "TUN")}): {configPath}");
		var process = new Process
		{
			StartInfo = new ProcessStartInfo(CorePath, $"run -c \"{configPath}\"")
			{
				UseShellExecute = false,
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				StandardOutputEncoding = Encoding.UTF8,
				StandardErrorEncoding = Encoding.UTF8
			}
		};
		// Every line the core prints, stdout or stderr, goes to the log.
		process.OutputDataReceived += (_, e) => { if (e.Data != null) LogLine?.Invoke(e.Data); };
		process.ErrorDataReceived += (_, e) => { if (e.Data != null) LogLine?.Invoke(e.Data); };
		try
		{
			process.Start();
			process.BeginOutputReadLine();
			process.BeginErrorReadLine();
		}
		catch (Exception ex)
		{
			process.Dispose();
			LogLine?.Invoke($"sing-box: запуск не удался — {ex.Message}");
			return false;
		}

		// A core that exits within its first 2 s has rejected the config or the port. The second
		// WaitForExit lets the last output lines reach the log first.
		if (process.WaitForExit(2000))
		{
			process.WaitForExit();
			LogLine?.Invoke($"sing-box: ядро завершилось с кодом {process.ExitCode}");
			process.Dispose();
			return false;
		}

		_process = process;
		LogLine?.Invoke("sing-box запущен");
		return true;
	}

	public void Stop()
	{
		var process = _process;
		_process = null;
		if (process == null)
		{
			return;
		}
		try
		{
			if (!process.HasExited)
			{
				process.Kill(true);
				process.WaitForExit(5000);
			}
			LogLine?.Invoke("sing-box остановлен");
		}
		catch (Exception ex)
		{
			LogLine?.Invoke($"sing-box: остановка — {ex.Message}");
		}
		process.Dispose();
	}

	/// <summary>
	/// Totals and open connections come from the Clash API. Null when it does not answer.
	/// </summary>
	public async Task<TrafficSnapshot?> GetTrafficAsync()
	{
		try
		{
			var json = JsonNode.Parse(await Http.GetStringAsync($"http://{SingBoxConfig.ClashApi}/connections"));
			return new TrafficSnapshot(
				json?["downloadTotal"]?.GetValue<long>() ?? 0,
				json?["uploadTotal"]?.GetValue<long>() ?? 0,
				// With no open connections the list may come as null.
				(json?["connections"] as JsonArray)?.Count ?? 0);
		}
		catch
		{
			return null;
		}
	}

	public void Dispose() => Stop();
}
