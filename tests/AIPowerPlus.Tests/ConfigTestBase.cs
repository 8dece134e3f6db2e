[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AIPowerPlus.Tests;

/// <summary>
/// Points LocalApplicationData at a fresh folder for each test, so the real settings are never touched.
/// </summary>
public abstract class ConfigTestBase : IDisposable {
    protected readonly string DataHome = Directory.CreateTempSubdirectory("aipowerplus-").FullName;
    protected readonly AppConfiguration Config = new(new AppLang());

    protected ConfigTestBase() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public void Dispose() {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Directory.Delete(DataHome, true);
    }
}
