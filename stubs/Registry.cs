// Stand-in for the Windows registry (Microsoft.Win32.Registry), compiled only into non-Windows
// builds. A key is a folder under <LocalApplicationData>/registry/HKEY_CURRENT_USER or
// HKEY_LOCAL_MACHINE, one folder level per backslash of its path; a value is a file named after it
// ("(default)" for the default value) holding its text, so entries last between runs. This source
// type wins over the framework's one (warning CS0436).
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new(Hive("HKEY_CURRENT_USER"));
    public static readonly RegistryKey LocalMachine = new(Hive("HKEY_LOCAL_MACHINE"));

    private static string Hive(string name) => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "registry", name);
}

public sealed class RegistryKey : IDisposable
{
    private readonly string _dir;

    internal RegistryKey(string dir) => _dir = dir;

    private string Sub(string path) => Path.Combine([_dir, .. path.Split('\\', StringSplitOptions.RemoveEmptyEntries)]);

    private string ValueFile(string? name) => Path.Combine(_dir, string.IsNullOrEmpty(name) ? "(default)" : name);

    public RegistryKey? CreateSubKey(string subkey) => new(Directory.CreateDirectory(Sub(subkey)).FullName);

    public RegistryKey? OpenSubKey(string name) => Directory.Exists(Sub(name)) ? new(Sub(name)) : null;

    public string[] GetSubKeyNames() => Directory.GetDirectories(_dir).Select(Path.GetFileName).OfType<string>().ToArray();

    public object? GetValue(string? name) => File.Exists(ValueFile(name)) ? File.ReadAllText(ValueFile(name)) : null;

    public void SetValue(string? name, object value) => File.WriteAllText(ValueFile(name), value.ToString());

    public void Dispose() { }
}
