/*
 * Manages the logon scheduled task by running PowerShell scripts through Run, where success means
 * powershell.exe exited with code 0. Enable registers the task to start the given executable with
 * --autoconnect --minimized; Disable and RemoveLegacyTask unregister tasks by name.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace VelraRel.Core;

/// <summary>
/// Автозапуск через задачу планировщика: запуск при входе пользователя с задержкой 20 с
/// и с наивысшими правами.
/// </summary>
public static class Autostart
{
	public const string TaskName = "VELRAREL";
	private const string LegacyTask = "VelraRelRestart";

	public static bool IsEnabled()
	{
		// The script maps "task exists" to exit code 0, which Run reports as true.
		return Run("if (Get-ScheduledTask -TaskName '" + TaskName + "' -ErrorAction SilentlyContinue) { exit 0 } else { exit 1 }", out _);
	}

	public static bool Enable(string exePath)
	{
		if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
		{
			return false;
		}
		// The steps are joined into a single command. The user is built as DOMAIN\name from the
		// environment, and -Force replaces an existing task of the same name, so calling Enable
		// again re-registers the task.
		var script = string.Join("; ", new[]
		{
			"$u = [string]$env:USERDOMAIN + '\\' + [string]$env:USERNAME",
			"$a = New-ScheduledTaskAction -Execute '" + Quote(exePath) + "' -Argument '--autoconnect --minimized'",
			"$t = New-ScheduledTaskTrigger -AtLogOn -User $u",
			"$t.Delay = 'PT20S'",
			"$s = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -StartWhenAvailable",
			"$p = New-ScheduledTaskPrincipal -UserId $u -LogonType Interactive -RunLevel Highest",
			"Register-ScheduledTask -TaskName '" + TaskName + "' -Action $a -Trigger $t -Settings $s -Principal $p -Force | Out-Null"
		});
		return Run(script, out _);
	}

	public static bool Disable()
	{
		// -ErrorAction Stop gives a non-zero exit code, and so false, when the task does not
		// exist.
		return Run("Unregister-ScheduledTask -TaskName '" + TaskName
			+ "' -Confirm:$false -ErrorAction Stop", out _);
	}

	public static void RemoveLegacyTask()
	{
		// The result is discarded, and a missing task is not an error.
		Run("Unregister-ScheduledTask -TaskName '" + LegacyTask + "' -Confirm:$false -ErrorAction SilentlyContinue", out _);
	}

	public static string Describe() => IsEnabled()
		? $"включён · задача «{TaskName}» с наивысшими правами"
		: "выключен";

	/// <summary>
	/// Doubles single quotes for PowerShell single-quoted strings, so C:\a'b\x.exe becomes
	/// C:\a''b\x.exe.
	/// </summary>
	private static string Quote(string path) => path.Replace("'", "''");

	private static bool Run(string script, out string output)
	{
		output = "";
		try
		{
			// Inner double quotes become \" so the whole script stays inside one -Command
			// argument.
			var info = new ProcessStartInfo("powershell.exe",
				"-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command \"" + script.Replace("\"", "\\\"") + "\"")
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
			// After 30 s the process tree is killed and the call reports false.
			if (!process.WaitForExit(30000))
			{
				try { process.Kill(true); } catch { }
				output += "\nтаймаут планировщика";
				return false;
			}
			output = stdout.Result + stderr.Result;
			return process.ExitCode == 0;
		}
		catch (Exception ex)
		{
			output = ex.Message;
			return false;
		}
	}
}
