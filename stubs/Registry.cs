/*
 * Stand-in for Windows' registry (Microsoft.Win32.Registry and RegistryKey), with only the members
 * that SettingsStore and ProductAdapter call. It is compiled into the tests alone, where it takes
 * the place of the framework's type, which does not work on Linux. Values live in memory for the
 * life of the process, each under its key's path. Every key path opens, as if it existed, and holds
 * no value until SetValue writes one; as on Windows, only a key opened writable takes changes.
 */
namespace Microsoft.Win32;

public static class Registry
{
    public static readonly RegistryKey CurrentUser=new("HKEY_CURRENT_USER",false),LocalMachine=new("HKEY_LOCAL_MACHINE",false);
}
public sealed class RegistryKey(string path,bool writable) : IDisposable
{
    private static readonly Dictionary<string,object> Values=new(StringComparer.OrdinalIgnoreCase);
    public RegistryKey? OpenSubKey(string name,bool writable=false)=>new(path+"\\"+name,writable);
    public object? GetValue(string name)=>Values.GetValueOrDefault(path+"\\"+name);
    public void SetValue(string name,object value){Writable();Values[path+"\\"+name]=value;}
    public void DeleteValue(string name,bool throwOnMissingValue){Writable();if(!Values.Remove(path+"\\"+name)&&throwOnMissingValue)throw new ArgumentException("No value exists with that name.");}
    public void Dispose(){}
    private void Writable(){if(!writable)throw new UnauthorizedAccessException("Cannot write to the registry key.");}
}
