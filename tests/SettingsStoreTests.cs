/*
 * Checks what SettingsStore keeps in its data folder and in the registry: settings saved and read
 * back, a malformed settings file, the newest-first history capped at a thousand entries, the
 * snapshot file, and the startup entry under the Run key. The tests read files and registry values
 * directly, so they check the stored form as well as the store's own readers.
 */
using System.Text.Json;
using Microsoft.Win32;
using Xunit;

namespace SecurityForgeUltimate.Tests;

public class SettingsStoreTests : StandInTest
{
    private static string Data(string file)=>Path.Combine(SettingsStore.DataDirectory,file);

    [Fact]
    public void SettingsAreSavedAndLoaded_AndAMalformedFileGivesDefaults()
    {
        SettingsStore.Save(new ForgeSettings{Root="/srv/scope",Character="Nova",StartWithWindows=true});
        var loaded=SettingsStore.Load();
        Assert.Equal(("/srv/scope","Nova",true),(loaded.Root,loaded.Character,loaded.StartWithWindows));
        // A settings file that is not valid JSON makes Load return defaults instead of throwing,
        // so Root comes back empty.
        File.WriteAllText(Data("settings.json"),"{ not json");
        Assert.Equal("",SettingsStore.Load().Root);
    }

    [Fact]
    public void HistoryKeepsTheNewestFirstAndAThousandAtMost()
    {
        Directory.CreateDirectory(SettingsStore.DataDirectory);
        // A full history of 1000 entries, old0 newest and old999 oldest. Adding one entry drops
        // old999, which leaves 1000 entries ending with old998.
        File.WriteAllText(Data("history.json"),JsonSerializer.Serialize(Enumerable.Range(0,1000).Select(i=>new ActionRecord(DateTime.Now.AddMinutes(-i),"old"+i,true,"")).ToList()));
        SettingsStore.Add(new ActionRecord(DateTime.Now,"scan",false,"failed"));
        var history=SettingsStore.LoadHistory();
        Assert.Equal(1000,history.Count);
        Assert.Equal(("scan",false,"failed"),(history[0].Action,history[0].Success,history[0].Message));
        Assert.Equal("old998",history[^1].Action);
    }

    [Fact]
    public void SnapshotFileHoldsTheFindings()
    {
        var finding=new Finding("Firewall","Public","Critical","OFF","Windows Firewall profile state.","Public","Critical");
        SettingsStore.Snapshot(new ScanSnapshot{Findings={finding},Error="stopped"});
        var saved=JsonSerializer.Deserialize<ScanSnapshot>(File.ReadAllText(Data("snapshot.json")))!;
        Assert.Equal(finding,Assert.Single(saved.Findings));
        Assert.Equal("stopped",saved.Error);
    }

    [Fact]
    public void StartupWritesTheQuotedProgramToTheRunKeyAndRemovesIt()
    {
        var run=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!;
        SettingsStore.SetStartup(true,"SecurityForge Ultimate");
        // The path is quoted so that a path with spaces stays one argument, and --startup makes
        // Program open minimized without the splash.
        Assert.Equal("\""+Environment.ProcessPath+"\" --startup",run.GetValue("SecurityForge Ultimate"));
        SettingsStore.SetStartup(false,"SecurityForge Ultimate");
        Assert.Null(run.GetValue("SecurityForge Ultimate"));
    }
}
