/*
 * Keeps settings, action history and the last scan snapshot as indented JSON files in one folder.
 * The SECURITYFORGE_DATA environment variable can set that folder; otherwise it sits under local
 * application data. Loads never throw: a missing, unreadable or malformed file gives a fresh
 * default. Writes create the folder first and replace the whole file.
 */
using System.Text.Json;
using Microsoft.Win32;

namespace SecurityForgeUltimate;
public static class SettingsStore
{
    /// <summary>
    /// The path is resolved once, when the class is first used, so changing the variable later has
    /// no effect in a running process.
    /// </summary>
    private static readonly string Dir=Environment.GetEnvironmentVariable("SECURITYFORGE_DATA") ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"VALDETIX Software","SecurityForge Ultimate");
    private static readonly string SettingsFile=Path.Combine(Dir,"settings.json");
    private static readonly string HistoryFile=Path.Combine(Dir,"history.json");
    private static readonly string SnapshotFile=Path.Combine(Dir,"snapshot.json");
    public static string DataDirectory=>Dir;
    public static ForgeSettings Load()
    {
        try{return File.Exists(SettingsFile)?JsonSerializer.Deserialize<ForgeSettings>(File.ReadAllText(SettingsFile))??new():new();}catch{return new();}
    }
    public static void Save(ForgeSettings s)
    {
        Directory.CreateDirectory(Dir);File.WriteAllText(SettingsFile,JsonSerializer.Serialize(s,new JsonSerializerOptions{WriteIndented=true}));
    }
    public static List<ActionRecord> LoadHistory()
    {
        try{return File.Exists(HistoryFile)?JsonSerializer.Deserialize<List<ActionRecord>>(File.ReadAllText(HistoryFile))??new():new();}catch{return new();}
    }
    public static void Add(ActionRecord a)
    {
        // The newest record goes first and the list is cut to 1000, so the oldest records drop
        // off. The whole file is read and rewritten on every call.
        var list=LoadHistory();list.Insert(0,a);if(list.Count>1000)list=list.Take(1000).ToList();Directory.CreateDirectory(Dir);File.WriteAllText(HistoryFile,JsonSerializer.Serialize(list,new JsonSerializerOptions{WriteIndented=true}));
    }
    public static void Snapshot(ScanSnapshot s)
    {
        Directory.CreateDirectory(Dir);File.WriteAllText(SnapshotFile,JsonSerializer.Serialize(s,new JsonSerializerOptions{WriteIndented=true}));
    }
    public static void SetStartup(bool on,string name)
    {
        using var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run",true);
        // Turning startup on stores the quoted executable path plus --startup. Turning it off
        // deletes the value and does not fail if the value is missing. If the Run key cannot be
        // opened, both branches do nothing.
        if(on) key?.SetValue(name,"\""+Environment.ProcessPath+"\" --startup"); else key?.DeleteValue(name,false);
    }
}
