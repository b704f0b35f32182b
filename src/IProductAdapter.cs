/*
 * What a product exposes to the main window: its names, its fixed tool catalogue, the posture scan
 * and the tool runner. ProductAdapter implements it.
 */
namespace SecurityForgeUltimate;

public interface IProductAdapter
{
    string Product { get; }
    string Brand { get; }
    string Tagline { get; }
    string InventoryTitle { get; }
    IReadOnlyList<ToolSpec> Tools { get; }
    Task<ScanSnapshot> ScanAsync(ForgeSettings s, CancellationToken ct = default);
    Task<ToolResult> RunAsync(string id, Finding? selected, ForgeSettings s, CancellationToken ct = default);
}
