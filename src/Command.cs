/*
 * Starts the Windows programs that ProductAdapter calls, with no window and no shell, and collects
 * what they print. Neither method throws for a program that cannot start: Run gives a failed
 * ToolResult with the reason and Ps gives empty text.
 */
using System.Diagnostics;

namespace SecurityForgeUltimate;

public static class Command
{
    /// <summary>
    /// Success is exit code 0. Output is standard output followed by standard error.
    /// </summary>
    public static async Task<ToolResult> Run(string file, string arguments, CancellationToken ct)
    {
        try { var (code,output,error)=await Start(new ProcessStartInfo(file,arguments),ct); return new ToolResult(code==0,code==0?file+" completed.":$"{file} exited with code {code}.",output+error); }
        catch(Exception ex){return new ToolResult(false,ex.Message,"");}
    }
    /// <summary>
    /// Standard output alone, so a failing cmdlet gives blank text rather than its error message.
    /// </summary>
    public static async Task<string> Ps(string script, CancellationToken ct)
    {
        try { return (await Start(new ProcessStartInfo("powershell.exe",new[]{"-NoProfile","-NonInteractive","-Command",script}),ct)).Output; } catch { return ""; }
    }
    private static async Task<(int Code,string Output,string Error)> Start(ProcessStartInfo info, CancellationToken ct)
    {
        info.UseShellExecute=false;info.CreateNoWindow=true;info.RedirectStandardOutput=true;info.RedirectStandardError=true;
        using var p=Process.Start(info)!;
        // Both streams are read at once, so a program that fills one pipe cannot block on it.
        var output=p.StandardOutput.ReadToEndAsync(ct);var error=p.StandardError.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return (p.ExitCode,await output,await error);
    }
}
