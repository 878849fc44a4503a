using Xunit;

// Тесты меняют окружение процесса (папки настроек, PATH, состояние заглушек) — поэтому по очереди.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelraRel.Tests;

/// <summary>Указывает папки настроек и состояния на временную папку и ставит stubs/ первым в PATH.</summary>
public static class TestEnv
{
	public static readonly string Root = Path.Combine(Path.GetTempPath(), "velrarel-tests-" + Environment.ProcessId);
	public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));

	static TestEnv()
	{
		Directory.CreateDirectory(Root);
		Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, "config"));
		Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
		Environment.SetEnvironmentVariable("VELRAREL_STUB_STATE", Path.Combine(Root, "stubs"));
		Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
	}

	public static void Init() { }
}
