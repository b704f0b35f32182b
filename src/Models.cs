/*
 * The records that the scan, the tools and SettingsStore pass around. ScanSnapshot, ForgeSettings
 * and the history of ActionRecord entries are stored as JSON by SettingsStore.
 */
namespace SecurityForgeUltimate;

public sealed record ToolSpec(string Id, string Title, string Description, bool Destructive = false, bool AdministratorRequired = false);
public sealed record ToolResult(bool Success, string Message, string Output);
public sealed record Finding(string Category, string Item, string Status, string Value, string Detail, string Path, string Risk);
public sealed record ActionRecord(DateTime Time, string Action, bool Success, string Message);
public sealed class ScanSnapshot
{
    public List<Finding> Findings { get; set; } = new();
    public string? Error { get; set; }
}
public sealed class ForgeSettings
{
    public string Root { get; set; } = "";
    public string Character { get; set; } = "Pixel Robot";
    public bool StartWithWindows { get; set; }
}
