/*
 * Brings an AmneziaWG tunnel up and down by installing or uninstalling a Windows tunnel service
 * through amneziawg.exe, with sc.exe used to query and start that service. Whether the tunnel is
 * up is never taken from the tools' output; it is judged only by whether a network adapter named
 * AdapterName exists and is Up. Start calls Stop first, then installs and polls the adapter, and
 * falls back to an explicit service start. Stop, CleanupStale and Dispose all end in the same
 * uninstall path, and each of them returns at once when neither the adapter nor the service is
 * present.
 */
using System.Diagnostics;
using System.IO;
using System.Net.NetworkInformation;
using System.Text;

namespace VelraRel.Core;

/// <summary>
/// Запуск и остановка AmneziaWG на Windows: конфиг ставится как служба туннеля.
/// </summary>
public sealed class AmneziaRunner : ITunnelRunner
{
	/// <summary>
	/// Defaults to amneziawg.exe in the application's base directory; Start refuses to run when
	/// this file is missing.
	/// </summary>
	public string CorePath { get; set; } = Path.Combine(AppContext.BaseDirectory, "amneziawg.exe");

	/// <summary>
	/// Adapter() matches interfaces against this name case-insensitively, and Stop passes it to
	/// /uninstalltunnelservice.
	/// </summary>
	public const string AdapterName = "FenronorAWG";
	/// <summary>
	/// The service name is "AmneziaWGTunnel$" plus the adapter name, and sc.exe looks the service
	/// up by it. AmneziaConfig names the config file after AdapterName.
	/// </summary>
	private const string ServiceName = "AmneziaWGTunnel$" + AdapterName;

	public event Action<string>? LogLine;

	public string InterfaceName => AdapterName;
	public bool HasLocalProxy => false;

	public bool IsRunning
	{
		get
		{
			var adapter = Adapter();
			// An adapter that exists but is not Up counts as not running.
			return adapter is { OperationalStatus: OperationalStatus.Up };
		}
	}

	/// <summary>
	/// Expects a config file already on disk, such as the one AmneziaConfig.WriteTempConf produces.
	/// Returns true only once the adapter reports Up, either within 4 s of installing or within 12
	/// s after an explicit sc start.
	/// </summary>
	public bool Start(string confPath)
	{
		if (!File.Exists(CorePath))
		{
			LogLine?.Invoke($"не найден amneziawg.exe по пути {CorePath}");
			return false;
		}
		if (!File.Exists(confPath))
		{
			LogLine?.Invoke($"не найден конфиг AmneziaWG {confPath}");
			return false;
		}

		// Removes any service from an earlier Start before installing the new one.
		Stop();

		LogLine?.Invoke($"ставится служба AmneziaWG: {confPath}");
		if (!Run("/installtunnelservice", $"\"{confPath}\"", out var output))
		{
			LogLine?.Invoke($"amneziawg: установка службы не удалась — {output.Trim()}");
			return false;
		}

		if (!WaitAdapter(TimeSpan.FromSeconds(4)))
		{
			LogLine?.Invoke("туннель не поднялся после установки — запускаю службу");
			// The sc result is ignored; success is decided only by the adapter check that follows.
			RunSc("start");

			if (WaitAdapter(TimeSpan.FromSeconds(12)))
			{
				LogLine?.Invoke("служба AmneziaWG запущена");
				return true;
			}

			// The text shown is the install step's output, or a placeholder when that output was
			// empty.
			LogLine?.Invoke($"amneziawg: адаптер AmneziaWG не поднялся — {(output.Trim().Length > 0 ? output.Trim() : "нет ответа службы")}");
			// Uninstalls the service that was installed but never brought the adapter up.
			Stop();
			return false;
		}

		LogLine?.Invoke("туннель AmneziaWG поднят");
		return true;
	}

	public void Stop()
	{
		// Both checks fail when nothing is installed, so Stop can be called repeatedly.
		if (Adapter() == null && !ServiceExists())
		{
			return;
		}

		// The 8 s wait for the adapter to disappear only selects the log message; Stop returns
		// either way.
		if (Run("/uninstalltunnelservice", AdapterName, out var output))
		{
			if (WaitAdapterGone(TimeSpan.FromSeconds(8)))
			{
				LogLine?.Invoke("служба AmneziaWG удалена, адаптер снят");
			}
			else
			{
				LogLine?.Invoke("служба AmneziaWG удалена, но адаптер ещё виден системе");
			}
			return;
		}

		if (output.Trim().Length > 0)
		{
			LogLine?.Invoke($"amneziawg: удаление службы — {output.Trim()}");
		}
	}

	public void CleanupStale()
	{
		if (Adapter() == null && !ServiceExists())
		{
			return;
		}

		LogLine?.Invoke("снимаю службу AmneziaWG, оставшуюся от прошлого запуска");
		Stop();
	}

	public Task<TrafficSnapshot?> GetTrafficAsync()
	{
		var adapter = Adapter();
		if (adapter == null)
		{
			return Task.FromResult<TrafficSnapshot?>(null);
		}

		try
		{
			var stats = adapter.GetIPv4Statistics();
			// Reports the adapter's IPv4 byte counters with a fixed third value of 0; an exception
			// while reading them yields null, as a missing adapter does.
			return Task.FromResult<TrafficSnapshot?>(new TrafficSnapshot(stats.BytesReceived, stats.BytesSent, 0));
		}
		catch
		{
			return Task.FromResult<TrafficSnapshot?>(null);
		}
	}

	private static NetworkInterface? Adapter() =>
		NetworkInterface.GetAllNetworkInterfaces()
			.FirstOrDefault(n => n.Name.Equals(AdapterName, StringComparison.OrdinalIgnoreCase));

	/// <summary>
	/// Any sc failure, whether a missing service, a failed launch or an exception, reads as "no
	/// service".
	/// </summary>
	private static bool ServiceExists() => RunSc("query") != null;

	/// <summary>
	/// Polls every 300 ms and checks once more after the deadline, so the 4 s wait makes about 13
	/// checks. This blocks the calling thread.
	/// </summary>
	private bool WaitAdapter(TimeSpan timeout)
	{
		var deadline = DateTime.Now + timeout;
		while (DateTime.Now < deadline)
		{
			if (IsRunning)
			{
				return true;
			}
			Thread.Sleep(300);
		}
		return IsRunning;
	}

	private bool WaitAdapterGone(TimeSpan timeout)
	{
		var deadline = DateTime.Now + timeout;
		while (DateTime.Now < deadline)
		{
			if (Adapter() == null)
			{
				return true;
			}
			Thread.Sleep(300);
		}
		return Adapter() == null;
	}

	/// <summary>
	/// Output is stdout followed by stderr. The method returns false when the process cannot start,
	/// runs past 40 s (the whole process tree is then killed), exits non-zero, or throws; in the
	/// last case the exception message becomes the output.
	/// </summary>
	private bool Run(string verb, string argument, out string output)
	{
		output = "";
		try
		{
			var info = new ProcessStartInfo(CorePath, $"{verb} {argument}")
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
				output = "процесс не запустился";
				return false;
			}
			output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			if (!process.WaitForExit(40000))
			{
				try { process.Kill(true); } catch { }
				output += "\nтаймаут 40 с";
				return false;
			}
			if (process.ExitCode != 0)
			{
				output += $"\nкод выхода {process.ExitCode}";
			}
			return process.ExitCode == 0;
		}
		catch (Exception ex)
		{
			output = ex.Message;
			return false;
		}
	}

	private static string? RunSc(string verb)
	{
		try
		{
			var info = new ProcessStartInfo("sc.exe", $"{verb} \"{ServiceName}\"")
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
				return null;
			}
			var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
			// If the process is still running after 15 s, reading ExitCode throws, and the catch
			// turns that into null.
			process.WaitForExit(15000);
			return process.ExitCode == 0 ? output : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>
	/// Disposing uninstalls the tunnel service through Stop.
	/// </summary>
	public void Dispose() => Stop();
}
