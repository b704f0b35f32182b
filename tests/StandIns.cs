using System.Runtime.CompilerServices;
using Xunit;

// The tests share one data folder, one stand-ins' folder and PATH, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SecurityForgeUltimate.Tests;

/// <summary>
/// Points SettingsStore and the stand-ins in stubs/bin at temporary folders before any test runs,
/// and empties the stand-ins' folder before each test.
/// </summary>
public abstract class StandInTest
{
    protected static readonly string Stubs=Path.Combine(Path.GetTempPath(),"securityforge-stubs-"+Guid.NewGuid().ToString("N"));
    [ModuleInitializer]
    internal static void Setup()
    {
        Environment.SetEnvironmentVariable("SECURITYFORGE_DATA",Path.Combine(Path.GetTempPath(),"securityforge-data-"+Guid.NewGuid().ToString("N")));
        Environment.SetEnvironmentVariable("SECURITYFORGE_STUBS",Stubs);
        Environment.SetEnvironmentVariable("PATH",Path.GetFullPath(Path.Combine(Path.GetDirectoryName(Here())!,"..","stubs","bin"))+Path.PathSeparator+Environment.GetEnvironmentVariable("PATH"));
    }
    private static string Here([CallerFilePath] string path="")=>path;
    protected StandInTest()
    {
        if(Directory.Exists(Stubs)) Directory.Delete(Stubs,true);
        Directory.CreateDirectory(Stubs);
    }
    /// <summary>What the stand-in program or cmdlet of that name prints.</summary>
    protected static void Give(string name,string output)=>File.WriteAllText(Path.Combine(Stubs,name+".txt"),output);
    protected static string Calls()=>File.Exists(Path.Combine(Stubs,"calls.log"))?File.ReadAllText(Path.Combine(Stubs,"calls.log")):"";
}
