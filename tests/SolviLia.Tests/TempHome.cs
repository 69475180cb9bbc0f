namespace SolviLia.Tests;

/// <summary>
/// Points HOME and the XDG folders at a fresh temp folder, so the per-user files the program
/// writes (trial copies, licence, session) never touch the user's own.
/// </summary>
public sealed class TempHome : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("solvilia-tests-").FullName;

    public TempHome()
    {
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        // GetFolderPath gives "" for a folder that does not exist yet.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
    }

    public void Dispose()
    {
        try { Directory.Delete(Root, true); } catch { }
    }
}
