/*
 * Builds a Windows security posture snapshot and runs the tools listed in its fixed catalogue.
 * ScanAsync runs its checks one after another, each adding Finding records to a single
 * ScanSnapshot. A failure outside the Defender parse stops the remaining checks and is stored in
 * Error rather than thrown. RunAsync maps each tool id to one ToolResult, either straight from
 * Command or through PsReport, Export, Hash or Open. Report files are written under
 * SettingsStore.DataDirectory.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SecurityForgeUltimate;

public sealed class ProductAdapter : IProductAdapter
{
    public string Product => "SecurityForge Ultimate";
    public string Brand => "SECURITYFORGE";
    public string Tagline => "Defensive Windows posture, listeners, accounts, persistence, signatures and Defender controls with evidence-first warnings";
    public string InventoryTitle => "SECURITY POSTURE & EVIDENCE";
    /// <summary>
    /// The property is expression-bodied, so each read builds a new array. Ids here must match the
    /// cases in RunAsync, or the tool gets the Unknown tool result. Nothing in this class reads the
    /// Destructive or AdministratorRequired flags.
    /// </summary>
    public IReadOnlyList<ToolSpec> Tools => new[]
    {
        new ToolSpec("defender-status","Export Defender status","Writes the complete local Defender status and preference evidence to a dated report."),
        new ToolSpec("threat-history","Export Defender threat history","Writes locally reported Defender threat detections and actions to JSON evidence."),
        new ToolSpec("defender-update","Update Defender signatures","Requests the official Microsoft Defender signature updater."),
        new ToolSpec("quick-scan","Run Defender quick scan","Starts a supported Microsoft Defender quick scan.",Destructive:true),
        new ToolSpec("full-scan","Run Defender full scan","Starts a supported full scan, which may take a long time.",Destructive:true),
        new ToolSpec("offline-scan","Schedule Defender Offline scan","Requests Microsoft Defender Offline scan. Windows may restart to perform the scan.",Destructive:true,AdministratorRequired:true),
        new ToolSpec("scan-selected","Scan selected executable","Requests a Defender custom scan for the selected finding path.",Destructive:true),
        new ToolSpec("scan-folder","Scan configured folder","Requests a Defender custom scan for the explicitly configured Root/scope folder.",Destructive:true),
        new ToolSpec("hash-selected","Hash selected file","Calculates SHA-256 and local Authenticode evidence without changing the file."),
        new ToolSpec("connections-report","Export connection ownership","Writes active TCP endpoints with owning process evidence to a dated report."),
        new ToolSpec("persistence-report","Export persistence report","Writes Run keys, scheduled tasks and auto-start services to a dated evidence file."),
        new ToolSpec("firewall-rules","Export firewall rules report","Writes all Windows Firewall rules and profiles as readable evidence."),
        new ToolSpec("firewall-on","Enable all Windows Firewall profiles","Enables Domain, Private and Public profiles through netsh. Requires Administrator rights.",Destructive:true,AdministratorRequired:true),
        new ToolSpec("export-firewall","Back up firewall policy","Exports restorable Windows Firewall policy to the SecurityForge data directory.",AdministratorRequired:true),
        new ToolSpec("sfc-verify","Verify protected system files","Runs SFC /VERIFYONLY without repairing files.",AdministratorRequired:true),
        new ToolSpec("dism-check","Check component-store health","Runs DISM CheckHealth without performing repair.",AdministratorRequired:true),
        new ToolSpec("open-uac","Open UAC settings","Opens the official User Account Control settings."),
        new ToolSpec("open-security","Open Windows Security","Opens the official Windows Security interface.")
    };
    /// <summary>
    /// The settings parameter is not read during the scan; every check reads live system state. The
    /// token ct is passed to each Command call.
    /// </summary>
    public async Task<ScanSnapshot> ScanAsync(ForgeSettings s, CancellationToken ct = default)
    {
        var snap = new ScanSnapshot();
        try
        {
            // Selecting only these properties and converting to compact JSON gives one object. Its
            // booleans print as True or False through JsonElement.ToString, which is the text the
            // status comparison below checks for.
            var defender = await Command.Ps("Get-MpComputerStatus|Select AntivirusEnabled,RealTimeProtectionEnabled,BehaviorMonitorEnabled,IoavProtectionEnabled,NISEnabled,AntivirusSignatureLastUpdated,QuickScanAge,FullScanAge|ConvertTo-Json -Compress", ct);
            // The parse has its own try, so empty or non-JSON output produces a single Unavailable
            // warning and the scan continues to the firewall check.
            try
            {
                using var doc = JsonDocument.Parse(defender);
                // Any value other than True counts as Critical, including a missing property,
                // which Get returns as empty text.
                foreach (var k in new[]{"AntivirusEnabled","RealTimeProtectionEnabled","BehaviorMonitorEnabled","IoavProtectionEnabled","NISEnabled"})
                { var v = Get(doc.RootElement,k); snap.Findings.Add(new Finding("Microsoft Defender",k, v=="True"?"OK":"Critical",v,"Locally reported Defender status.","Get-MpComputerStatus",v=="True"?"Normal":"Critical")); }
                snap.Findings.Add(new Finding("Microsoft Defender","Signature last updated","Info",Get(doc.RootElement,"AntivirusSignatureLastUpdated"),"Defender intelligence timestamp.","Get-MpComputerStatus","Info"));
            }
            catch { snap.Findings.Add(new Finding("Microsoft Defender","Status","Unavailable","","Defender cmdlets unavailable or access denied.","Get-MpComputerStatus","Warning")); }
            var firewall = await Command.Run("netsh.exe","advfirewall show allprofiles state",ct);
            // The lazy [\s\S]*? stops at the first State line after each profile heading, so each
            // profile is paired with its own ON or OFF. For example, Public Profile Settings
            // followed by State OFF gives a Critical finding with value OFF. A profile whose text
            // does not match adds no finding.
            foreach(Match m in Regex.Matches(firewall.Output,@"(Domain|Private|Public) Profile Settings:?[\s\S]*?State\s+(ON|OFF)",RegexOptions.IgnoreCase)) { var on=m.Groups[2].Value.Equals("ON",StringComparison.OrdinalIgnoreCase); snap.Findings.Add(new Finding("Firewall",m.Groups[1].Value,on?"OK":"Critical",m.Groups[2].Value,"Windows Firewall profile state.",m.Groups[1].Value,on?"Normal":"Critical")); }
            // A missing key or value falls back to 0, so only EnableLUA equal to 1 counts as
            // Enabled. A value of 0 is reported as Disabled and Critical.
            var uac=Convert.ToInt32(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System")?.GetValue("EnableLUA")??0); snap.Findings.Add(new Finding("Accounts","User Account Control",uac==1?"OK":"Critical",uac==1?"Enabled":"Disabled","EnableLUA policy evidence.","HKLM Policies\\System",uac==1?"Normal":"Critical"));
            var admins = await Command.Run("net.exe","localgroup Administrators",ct);
            // Blank lines, the Alias, Comment and Members headers, the dashed separator and the
            // completion message are dropped, and each remaining line is treated as a member name.
            // Names containing Administrator get Info severity and all others get Review.
            foreach(var line in admins.Output.Split('\n').Select(z=>z.Trim()).Where(z=>z!=""&&!z.StartsWith("Alias")&&!z.StartsWith("Comment")&&!z.StartsWith("Members")&&!z.StartsWith("-")&&!z.Contains("completed successfully"))) snap.Findings.Add(new Finding("Administrators",line,"Review","Member","Local Administrators group membership; review expected accounts without fear-based scoring.","Administrators",line.Contains("Administrator",StringComparison.OrdinalIgnoreCase)?"Info":"Review"));
            var tcp = await Command.Run("netstat.exe","-ano -p tcp",ct);
            foreach(var l in tcp.Output.Split('\n')) { var p=Regex.Split(l.Trim(),@"\s+"); if(p.Length>=5&&p[0]=="TCP"&&p[3]=="LISTENING"&&int.TryParse(p[4],out int pid)) { var name=""; try{using var owner=Process.GetProcessById(pid); name=owner.ProcessName;}catch{} bool exposed=p[1].StartsWith("0.0.0.0:")||p[1].StartsWith("[::]:"); snap.Findings.Add(new Finding("Listeners",name==""?"PID "+pid:name,exposed?"Review":"Info",p[1],"Listening TCP socket. All-interface binding deserves review but is not automatically malicious.",pid.ToString(),exposed?"Review":"Info")); } }
            // MainModule throws for processes this account cannot read. The catch for each process
            // skips those so the loop keeps going.
            foreach(var proc in Process.GetProcesses()) try { var path=proc.MainModule?.FileName ?? ""; if(path.Contains(@"\Temp\",StringComparison.OrdinalIgnoreCase)||path.Contains(@"\AppData\Roaming\",StringComparison.OrdinalIgnoreCase)) snap.Findings.Add(new Finding("Process Evidence",proc.ProcessName,"Review","PID "+proc.Id,"Executable runs from a user-writable path; inspect signature/hash before drawing conclusions.",path,"Review")); } catch { } finally { proc.Dispose(); }
            var disk=await Command.Run("manage-bde.exe","-status C:",ct);
            // If the output has no Protection Status line, the empty capture group is reported as
            // Unavailable. Only drive C: is checked.
            var protectionStatus=Regex.Match(disk.Output,@"Protection Status:\s+([^\r\n]+)",RegexOptions.IgnoreCase).Groups[1].Value.Trim();
            snap.Findings.Add(new Finding("Disk Protection","C: BitLocker","Info",protectionStatus==""?"Unavailable":protectionStatus,"Windows-reported volume protection status.","C:","Info"));
        }
        catch(Exception ex){snap.Error=ex.Message;}
        // The snapshot is returned even after an exception and holds the findings added before the
        // failure.
        return snap;
    }
    /// <summary>
    /// Results from Command.Run arms are returned unchanged, so their success and output come from
    /// Command. scan-selected and scan-folder check the path first and return a failure without
    /// starting anything when it does not exist. ScanType 3 with -File is the MpCmdRun custom scan
    /// of that path.
    /// </summary>
    public async Task<ToolResult> RunAsync(string id, Finding? selected, ForgeSettings s, CancellationToken ct = default) => id switch
    {
        "defender-status" => await PsReport("defender-status", "Get-MpComputerStatus;Get-MpPreference", ct),
        "threat-history" => await PsReport("defender-threat-history", "Get-MpThreatDetection|Select-Object *|ConvertTo-Json -Depth 5", ct),
        "defender-update" => await Command.Run("powershell.exe","-NoProfile -Command \"Update-MpSignature\"",ct),
        "quick-scan" => await Command.Run("powershell.exe","-NoProfile -Command \"Start-MpScan -ScanType QuickScan\"",ct),
        "full-scan" => await Command.Run("powershell.exe","-NoProfile -Command \"Start-MpScan -ScanType FullScan\"",ct),
        "offline-scan" => await Command.Run("powershell.exe","-NoProfile -Command \"Start-MpWDOScan\"",ct),
        "scan-selected" => selected is null || !File.Exists(selected.Path) ? new ToolResult(false,"Select a finding with an existing file path.","") : await Command.Run("MpCmdRun.exe","-Scan -ScanType 3 -File \"" + selected.Path + "\"",ct),
        "scan-folder" => string.IsNullOrWhiteSpace(s.Root) || !Directory.Exists(s.Root) ? new ToolResult(false,"Configure an existing folder in Root/scope first.","") : await Command.Run("MpCmdRun.exe","-Scan -ScanType 3 -File \"" + s.Root + "\"",ct),
        "hash-selected" => Hash(selected),
        "connections-report" => await PsReport("network-connections", "Get-NetTCPConnection|Select-Object LocalAddress,LocalPort,RemoteAddress,RemotePort,State,OwningProcess,@{n='Process';e={(Get-Process -Id $_.OwningProcess -ErrorAction SilentlyContinue).ProcessName}}|Sort-Object State,LocalPort|Format-Table -AutoSize", ct),
        "persistence-report" => await PsReport("persistence", "$run=@(Get-ItemProperty 'HKCU:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run','HKLM:\\Software\\Microsoft\\Windows\\CurrentVersion\\Run' -ErrorAction SilentlyContinue);$tasks=Get-ScheduledTask|Where-Object State -ne Disabled|Select TaskPath,TaskName,State;$services=Get-CimInstance Win32_Service|Where StartMode -eq Auto|Select Name,State,StartName,PathName;[pscustomobject]@{Run=$run;Tasks=$tasks;AutoServices=$services}|ConvertTo-Json -Depth 6", ct),
        "firewall-rules" => await PsReport("firewall-rules", "Get-NetFirewallProfile;Get-NetFirewallRule|Select DisplayName,Enabled,Direction,Action,Profile,PolicyStoreSourceType|Format-Table -AutoSize", ct),
        "firewall-on" => await Command.Run("netsh.exe","advfirewall set allprofiles state on",ct),
        "export-firewall" => await Export(ct),
        "sfc-verify" => await Command.Run("sfc.exe","/verifyonly",ct),
        "dism-check" => await Command.Run("dism.exe","/Online /Cleanup-Image /CheckHealth",ct),
        "open-uac" => Open("UserAccountControlSettings.exe","User Account Control settings opened."),
        "open-security" => Open("windowsdefender:","Windows Security opened."),
        _ => new ToolResult(false,"Unknown tool.","")
    };
    /// <summary>
    /// The whole file is hashed as a stream, then a separate step tries to read an Authenticode
    /// signer certificate. If that inner step fails, the text stays Unsigned or unverifiable, the
    /// publisher stays empty, and the result still reports success. The outer catch turns read
    /// errors into a failed result. Signed and the publisher are set only when Windows verifies the
    /// signature, its chain and revocation through Trusted.
    /// </summary>
    private static ToolResult Hash(Finding? selected)
    {
        if (selected is null || !File.Exists(selected.Path)) return new ToolResult(false,"Select a finding with an existing file path.","");
        try { using var sha=SHA256.Create(); using var fs=File.OpenRead(selected.Path); var hash=Convert.ToHexString(sha.ComputeHash(fs)); var sigState="Unsigned or unverifiable"; var publisher=""; try { var cert=new X509Certificate2(X509Certificate.CreateFromSignedFile(selected.Path)); if(Trusted(selected.Path)) { sigState="Signed"; publisher=cert.GetNameInfo(X509NameType.SimpleName,false); } } catch { } return new ToolResult(true,"File evidence calculated.",$"SHA-256: {hash}\nSignature: {sigState}\nPublisher: {publisher}"); } catch(Exception ex){return new ToolResult(false,ex.Message,"");}
    }
    /// <summary>
    /// The folder is created before netsh writes into it. The file name is fixed, so every export
    /// targets the same path, and a failed command result is passed back unchanged.
    /// </summary>
    private static async Task<ToolResult> Export(CancellationToken ct)
    {
        Directory.CreateDirectory(SettingsStore.DataDirectory);
        var file = Path.Combine(SettingsStore.DataDirectory, "firewall-policy.wfw");
        var result = await Command.Run("netsh.exe", "advfirewall export \"" + file + "\"", ct);
        return result.Success ? new ToolResult(true, "Firewall policy exported to " + file, result.Output) : result;
    }
    /// <summary>
    /// Blank output counts as failure and no file is written. Otherwise the output goes to an
    /// Evidence subfolder, named by the report name plus the local time to the second. The result
    /// carries the file path, not the report text.
    /// </summary>
    private static async Task<ToolResult> PsReport(string name, string script, CancellationToken ct)
    {
        var output = await Command.Ps(script, ct);
        if (string.IsNullOrWhiteSpace(output)) return new ToolResult(false, "Windows returned no evidence for this report.", "");
        var folder = Path.Combine(SettingsStore.DataDirectory, "Evidence");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, $"{name}-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
        File.WriteAllText(path, output);
        return new ToolResult(true, name + " report exported.", path);
    }
    private static ToolResult Open(string target,string msg)
    {
        // UseShellExecute lets the shell resolve both program names and protocol targets such as
        // windowsdefender:. Failures become a false result instead of an exception.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); return new ToolResult(true,msg,""); } catch(Exception ex){return new ToolResult(false,ex.Message,"");}
    }
    /// <summary>
    /// WinVerifyTrust with the generic Authenticode policy, no UI and revocation checks over the
    /// chain; 0 means the file's signature is intact and its signer trusted.
    /// </summary>
    private static bool Trusted(string path)
    {
        var file=new TrustFile{Size=Marshal.SizeOf<TrustFile>(),Path=path}; var ptr=Marshal.AllocHGlobal(file.Size);
        try { Marshal.StructureToPtr(file,ptr,false); var action=new Guid("00AAC56B-CD44-11d0-8CC2-00C04FD430EE"); var data=new TrustData{Size=Marshal.SizeOf<TrustData>(),Ui=2,Revocation=1,Choice=1,File=ptr,ProviderFlags=0x80}; return WinVerifyTrust(IntPtr.Zero,ref action,ref data)==0; }
        finally { Marshal.DestroyStructure<TrustFile>(ptr); Marshal.FreeHGlobal(ptr); }
    }
    [DllImport("wintrust.dll")] private static extern int WinVerifyTrust(IntPtr window,ref Guid action,ref TrustData data);
    [StructLayout(LayoutKind.Sequential,CharSet=CharSet.Unicode)] private struct TrustFile { public int Size; public string Path; public IntPtr Handle,Subject; }
    [StructLayout(LayoutKind.Sequential)] private struct TrustData { public int Size; public IntPtr Policy,Sip; public int Ui,Revocation,Choice; public IntPtr File; public int State; public IntPtr StateData,Url; public int ProviderFlags,Context; public IntPtr Settings; }
    /// <summary>
    /// A missing property gives empty text rather than an exception.
    /// </summary>
    private static string Get(JsonElement e,string n)=> e.TryGetProperty(n,out var v)?v.ToString():"";
}
