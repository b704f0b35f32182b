/*
 * Stand-in for Windows' registry (Microsoft.Win32.Registry and RegistryKey), with only the members
 * that SettingsStore and ProductAdapter call. It is compiled into the tests alone, where it takes
 * the place of the framework's type, which does not work on Linux. Values live in memory for the
 * life of the process. Every key path opens, as if it existed, and holds no value until SetValue
 * writes one; as on Windows, only a key opened writable takes changes.
 */
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser=new("HKEY_CURRENT_USER",false),LocalMachine=new("HKEY_LOCAL_MACHINE",false);
}
public sealed class RegistryKey(string path,bool writable) : IDisposable
{
    private static readonly Dictionary<string,Dictionary<string,object>> Keys=new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string,object> Values { get { if(!Keys.TryGetValue(path,out var v)) Keys[path]=v=new(StringComparer.OrdinalIgnoreCase); return v; } }
    public RegistryKey? OpenSubKey(string name,bool writable=false)=>new(path+"\\"+name,writable);
    public object? GetValue(string name)=>Values.GetValueOrDefault(name);
    public void SetValue(string name,object value){Writable();Values[name]=value;}
    public void DeleteValue(string name,bool throwOnMissingValue){Writable();if(!Values.Remove(name)&&throwOnMissingValue)throw new ArgumentException("No value exists with that name.");}
    public void Dispose(){}
    private void Writable(){if(!writable)throw new UnauthorizedAccessException("Cannot write to the registry key.");}
}
