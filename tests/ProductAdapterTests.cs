/*
 * Runs ProductAdapter end to end without Windows. Give sets what each named program or cmdlet
 * prints, Uac writes the UAC value through the in-memory Registry type, and Calls reads back the
 * command lines recorded in calls.log. The assertions check findings, tool results, files written
 * to the data folder, and the order of calls. Each test starts with an emptied folder for these
 * files. Registry values, however, stay in memory for the whole run, so a test that changes the
 * UAC value puts it back.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32;
using Xunit;

namespace SecurityForgeUltimate.Tests;

public class ProductAdapterTests : StandInTest
{
    private readonly ProductAdapter adapter=new();
    private readonly ForgeSettings settings=new();
    /// <summary>
    /// The key is opened writable because the in-memory Registry type throws on writes to a
    /// read-only key.
    /// </summary>
    private static void Uac(object value)=>Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",true)!.SetValue("EnableLUA",value);
    /// <summary>
    /// Only Path varies between calls. It is the file or folder that the selected-finding tools act
    /// on.
    /// </summary>
    private static Finding Found(string path)=>new("Process Evidence","sample","Review","PID 1","",path,"Review");
    /// <summary>
    /// Single makes the test fail when no finding, or more than one, has that category and item.
    /// </summary>
    private static (string Status,string Value,string Risk) One(ScanSnapshot snap,string category,string item)=>snap.Findings.Where(f=>f.Category==category&&f.Item==item).Select(f=>(f.Status,f.Value,f.Risk)).Single();

    [Fact]
    public async Task ScanTurnsWindowsEvidenceIntoFindings()
    {
        Give("Get-MpComputerStatus","{\"AntivirusEnabled\":true,\"RealTimeProtectionEnabled\":false,\"AntivirusSignatureLastUpdated\":\"2026-12-01T04:00:00\"}");
        Give("netsh.exe","\nDomain Profile Settings:\n----------------------------------------------------------------------\nState                                 ON\n\nPublic Profile Settings:\n----------------------------------------------------------------------\nState                                 OFF\nOk.\n");
        Uac(1);
        Give("net.exe","Alias name     Administrators\nComment        Administrators have complete and unrestricted access to the computer/domain\n\nMembers\n\n-------------------------------------------------------------------------------\nAdministrator\nalice\nThe command completed successfully.\n");
        Give("netstat.exe",$"\nActive Connections\n\n  Proto  Local Address          Foreign Address        State           PID\n  TCP    0.0.0.0:445            0.0.0.0:0              LISTENING       {Environment.ProcessId}\n  TCP    127.0.0.1:5000         0.0.0.0:0              LISTENING       {Environment.ProcessId}\n");
        Give("manage-bde.exe","Volume C: [Windows]\n    Size:                 237.84 GB\n    Protection Status:    Protection On\n");
        var snap=await adapter.ScanAsync(settings);
        Assert.Null(snap.Error);
        Assert.Equal(("OK","True","Normal"),One(snap,"Microsoft Defender","AntivirusEnabled"));
        Assert.Equal(("Critical","False","Critical"),One(snap,"Microsoft Defender","RealTimeProtectionEnabled"));
        // NISEnabled is absent from the Defender JSON. A missing property is expected as a
        // Critical finding with an empty value.
        Assert.Equal(("Critical","","Critical"),One(snap,"Microsoft Defender","NISEnabled"));
        Assert.Equal("2026-12-01T04:00:00",One(snap,"Microsoft Defender","Signature last updated").Value);
        // Findings follow the order of the profile headers. A State of OFF is Critical, and the
        // closing "Ok." line adds nothing.
        Assert.Equal(new[]{("Domain","ON","Normal"),("Public","OFF","Critical")},snap.Findings.Where(f=>f.Category=="Firewall").Select(f=>(f.Item,f.Value,f.Risk)));
        Assert.Equal(("OK","Enabled","Normal"),One(snap,"Accounts","User Account Control"));
        // The built-in Administrator is Info and any other member is Review. The header, comment
        // and completion lines yield no finding.
        Assert.Equal(new[]{("Administrator","Info"),("alice","Review")},snap.Findings.Where(f=>f.Category=="Administrators").Select(f=>(f.Item,f.Risk)));
        var own=Process.GetCurrentProcess().ProcessName;
        Assert.Equal(new[]{(own,"0.0.0.0:445","Review"),(own,"127.0.0.1:5000","Info")},snap.Findings.Where(f=>f.Category=="Listeners").Select(f=>(f.Item,f.Value,f.Risk)));
        Assert.Equal("Protection On",One(snap,"Disk Protection","C: BitLocker").Value);
    }

    [Fact]
    public async Task ScanGoesOnPastUnavailableDefenderButStopsAtAFailingCheck()
    {
        // This text is not JSON. Defender is reported as one Unavailable warning and the scan
        // still completes.
        Give("Get-MpComputerStatus","Get-MpComputerStatus : Access denied.");
        Give("netsh.exe","Private Profile Settings:\nState                                 ON\n");
        Uac(0);
        var snap=await adapter.ScanAsync(settings);
        Assert.Null(snap.Error);
        Assert.Equal(("Unavailable","","Warning"),One(snap,"Microsoft Defender","Status"));
        Assert.Equal("ON",One(snap,"Firewall","Private").Value);
        Assert.Equal(("Critical","Disabled","Critical"),One(snap,"Accounts","User Account Control"));
        // No output is given for manage-bde.exe in this test, and the BitLocker value is expected
        // as "Unavailable".
        Assert.Equal("Unavailable",One(snap,"Disk Protection","C: BitLocker").Value);
        // A UAC value that is not a number stops the scan. Error is set, and the firewall findings
        // gathered earlier are kept, while Accounts and Disk Protection, which come later, are
        // absent.
        Uac("yes");
        var stopped=await adapter.ScanAsync(settings);
        // Restored before the assertions, so a failing assertion cannot leave the bad value for
        // later tests.
        Uac(1);
        Assert.NotNull(stopped.Error);
        Assert.Equal("ON",One(stopped,"Firewall","Private").Value);
        Assert.DoesNotContain(stopped.Findings,f=>f.Category is "Accounts" or "Disk Protection");
    }

    [Fact]
    public async Task ReportsAreWrittenAsEvidence_AndBlankOutputWritesNothing()
    {
        Give("Get-MpComputerStatus","AMServiceEnabled : True\nAntivirusEnabled : True");
        var report=await adapter.RunAsync("defender-status",null,settings);
        var evidence=Path.Combine(SettingsStore.DataDirectory,"Evidence");
        Assert.True(report.Success);
        // Output is the path of the evidence file, not the report text, and the file holds the
        // printed text unchanged.
        Assert.StartsWith(Path.Combine(evidence,"defender-status-"),report.Output);
        Assert.Equal("AMServiceEnabled : True\nAntivirusEnabled : True",File.ReadAllText(report.Output));
        // No output is given for the threat-history report, so it fails and no file with its
        // prefix is written.
        var blank=await adapter.RunAsync("threat-history",null,settings);
        Assert.Equal((false,"Windows returned no evidence for this report."),(blank.Success,blank.Message));
        Assert.Empty(Directory.GetFiles(evidence,"defender-threat-history-*"));
    }

    [Fact]
    public async Task CommandToolsGiveTheProgramsResult()
    {
        Give("sfc.exe","Windows Resource Protection did not find any integrity violations.");
        var verified=await adapter.RunAsync("sfc-verify",null,settings);
        Assert.Equal((true,"Windows Resource Protection did not find any integrity violations."),(verified.Success,verified.Output));
        Assert.False((await adapter.RunAsync("dism-check",null,settings)).Success);
        // calls.log holds one line per call, with the program and its arguments, in call order.
        Assert.Contains("sfc.exe /verifyonly\ndism.exe /Online /Cleanup-Image /CheckHealth\n",Calls());
        // A program that cannot start gives a failed result and does not throw.
        Assert.False((await Command.Run("no-such-program.exe","",default)).Success);
    }

    [Fact]
    public async Task CustomScansStartOnlyForAnExistingPath()
    {
        // Without a finding, with a path that does not exist, or with an empty Root, each scan
        // fails before MpCmdRun.exe is called.
        Assert.False((await adapter.RunAsync("scan-selected",null,settings)).Success);
        Assert.False((await adapter.RunAsync("scan-selected",Found(Path.Combine(Stubs,"missing.exe")),settings)).Success);
        Assert.False((await adapter.RunAsync("scan-folder",null,settings)).Success);
        Assert.DoesNotContain("MpCmdRun",Calls());
        Give("MpCmdRun.exe","Scan starting...\nScan finished.");
        var file=Path.Combine(Stubs,"sample.exe");File.WriteAllText(file,"sample");
        // scan-folder scans settings.Root, so it needs an existing folder.
        settings.Root=Directory.CreateTempSubdirectory("securityforge-root").FullName;
        Assert.True((await adapter.RunAsync("scan-selected",Found(file),settings)).Success);
        Assert.True((await adapter.RunAsync("scan-folder",null,settings)).Success);
        // Both scans use ScanType 3 with -File, once for the selected file and once for the root
        // folder.
        Assert.Contains($"MpCmdRun.exe -Scan -ScanType 3 -File {file}\nMpCmdRun.exe -Scan -ScanType 3 -File {settings.Root}\n",Calls());
    }

    [Fact]
    public async Task HashSelectedGivesTheFilesSha256()
    {
        var file=Path.Combine(Stubs,"abc.txt");File.WriteAllText(file,"abc");
        var hashed=await adapter.RunAsync("hash-selected",Found(file),settings);
        Assert.True(hashed.Success);
        // The hash is uppercase hex of the three bytes written above. A plain text file counts as
        // unsigned.
        Assert.StartsWith("SHA-256: BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD\nSignature: Unsigned or unverifiable",hashed.Output);
        using var key=RSA.Create();
        // Self-signed and valid from yesterday to tomorrow. Written as the file's content, it is
        // still reported as unverifiable, and the output ends with an empty Publisher line.
        using var untrusted=new CertificateRequest("CN=Sample Publisher",key,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.Now.AddDays(-1),DateTimeOffset.Now.AddDays(1));
        File.WriteAllBytes(file,untrusted.Export(X509ContentType.Cert));
        hashed=await adapter.RunAsync("hash-selected",Found(file),settings);
        Assert.EndsWith("\nSignature: Unsigned or unverifiable\nPublisher: ",hashed.Output);
    }

    [Fact]
    public async Task ExportFirewallWritesIntoTheDataFolder()
    {
        Give("netsh.exe","Ok.");
        var exported=await adapter.RunAsync("export-firewall",null,settings);
        var file=Path.Combine(SettingsStore.DataDirectory,"firewall-policy.wfw");
        Assert.Equal((true,"Firewall policy exported to "+file),(exported.Success,exported.Message));
        Assert.Contains("netsh.exe advfirewall export "+file,Calls());
    }

    [Fact]
    public async Task OpenSecurityHandsWindowsSecurityToTheShell()
    {
        Assert.True((await adapter.RunAsync("open-security",null,settings)).Success);
        // The shell call may be logged after RunAsync returns, so the test polls up to 100 times
        // at 50 ms, about five seconds.
        for(int i=0;i<100&&!Calls().Contains("xdg-open windowsdefender:");i++) await Task.Delay(50);
        Assert.Contains("xdg-open windowsdefender:",Calls());
    }

    [Fact]
    public async Task EveryCatalogueToolReachesItsOwnCase()
    {
        // An id that is not in the catalogue gives exactly this result.
        Assert.Equal(new ToolResult(false,"Unknown tool.",""),await adapter.RunAsync("format-disk",null,settings));
        // Each catalogue tool, run with no selection and default settings, must give some other
        // message.
        foreach(var tool in adapter.Tools) Assert.NotEqual("Unknown tool.",(await adapter.RunAsync(tool.Id,null,settings)).Message);
    }
}
