/*
 * Keys are (subkey, name) tuples. DWORD and string writes share one dictionary, so only the stored
 * object's type tells them apart. Setting FailReads makes every Read throw, and a missing value
 * reads as null.
 */
namespace AlwaysAwake.App.Tests.Support;

/// <summary>Double of the per-user registry behind the stores' delegate seams.</summary>
public sealed class InMemoryRegistry
{
    public Dictionary<(string Subkey, string Name), object> Values { get; } = [];
    public bool FailReads { get; set; }

    public object? Read(string subkey, string name) =>
        FailReads ? throw new UnauthorizedAccessException() : Values.GetValueOrDefault((subkey, name));

    public void WriteDword(string subkey, string name, int value) => Values[(subkey, name)] = value;

    public void WriteString(string subkey, string name, string value) => Values[(subkey, name)] = value;

    public void Delete(string subkey, string name) => Values.Remove((subkey, name));
}
