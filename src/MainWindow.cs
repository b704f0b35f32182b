/*
 * The main window, built in code in the splash screen's dark palette. Inventory runs the posture
 * scan and lists its findings; Tools has a button for each catalogue entry, with confirmation for
 * destructive ones; Settings edits and saves ForgeSettings; History lists the recorded actions,
 * newest first. Every scan and tool run is added to the history. The pet window is created here,
 * shown with the main window and updated after each scan.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace SecurityForgeUltimate;

/// <summary>
/// Shows one posture scan at a time and runs catalogue tools against the finding selected in the
/// grid. Scans and tool runs go through adapter, and each outcome is written to the history store
/// and shown again at once. The same settings object is edited by the Settings tab and passed to
/// every scan and run.
/// </summary>
public sealed class MainWindow : Window
{
    private static readonly Brush Accent=new SolidColorBrush(Color.FromRgb(45,226,230)),Muted=new SolidColorBrush(Color.FromRgb(142,156,178)),Panel=new SolidColorBrush(Color.FromRgb(16,29,50));
    private static readonly string[] Characters={"Pixel Robot","Nova","Skye","Atlas","Teddy","Cyberfox","Sentinel Wolf"};
    private readonly IProductAdapter adapter;
    /// <summary>
    /// Loaded once when the window is built. Save changes this object in place, so later scans and
    /// tool runs get the new Root without a reload.
    /// </summary>
    private readonly ForgeSettings settings=SettingsStore.Load();
    private readonly ResourcePetWindow pet;
    /// <summary>
    /// One column is generated for each Finding property. Single selection makes SelectedItem the
    /// one Finding that Run hands to a tool.
    /// </summary>
    private readonly DataGrid findings=new(){IsReadOnly=true,AutoGenerateColumns=true,SelectionMode=DataGridSelectionMode.Single,Margin=new Thickness(0,8,0,0)};
    private readonly TextBlock error=new(){Foreground=new SolidColorBrush(Color.FromRgb(255,124,139)),TextWrapping=TextWrapping.Wrap};
    private readonly TextBox output=new(){IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new FontFamily("Consolas"),Background=Panel,Foreground=Brushes.White,Margin=new Thickness(0,8,0,0)};
    private readonly ListBox history=new(){Background=Panel,Foreground=Brushes.White};
    public MainWindow(IProductAdapter adapter)
    {
        this.adapter=adapter;pet=new();
        Title=adapter.Product;Width=1100;Height=720;WindowStartupLocation=WindowStartupLocation.CenterScreen;Background=new SolidColorBrush(Color.FromRgb(5,10,20));Foreground=Brushes.White;
        var showPet=Btn("Show pet");showPet.Click+=(_,_)=>pet.Show();
        var header=new DockPanel{Margin=new Thickness(0,0,0,12)};DockPanel.SetDock(showPet,Dock.Right);header.Children.Add(showPet);
        var names=new StackPanel();names.Children.Add(new TextBlock{Text=adapter.Brand,FontSize=30,FontWeight=FontWeights.Bold,Foreground=Accent});names.Children.Add(new TextBlock{Text=adapter.Tagline,Foreground=Muted,TextWrapping=TextWrapping.Wrap});header.Children.Add(names);
        // The button stays disabled while the scan runs, so a second click cannot start an
        // overlapping scan.
        var scan=Btn("Scan");scan.Click+=async(_,_)=>{scan.IsEnabled=false;await Scan();scan.IsEnabled=true;};
        var inventory=new DockPanel();var top=new StackPanel();top.Children.Add(new TextBlock{Text=adapter.InventoryTitle,FontSize=16,FontWeight=FontWeights.Bold,Foreground=Accent});top.Children.Add(scan);top.Children.Add(error);
        DockPanel.SetDock(top,Dock.Top);inventory.Children.Add(top);inventory.Children.Add(findings);
        // The description is both the tooltip and the text of the confirmation box that Run shows
        // for destructive tools.
        var buttons=new WrapPanel();foreach(var tool in adapter.Tools){var b=Btn(tool.AdministratorRequired?tool.Title+" (Administrator)":tool.Title);b.ToolTip=tool.Description;b.Click+=async(_,_)=>await Run(tool);buttons.Children.Add(b);}
        var tools=new DockPanel();DockPanel.SetDock(buttons,Dock.Top);tools.Children.Add(buttons);tools.Children.Add(output);
        // A saved character that is not in the list, such as an empty name, shows as the first
        // entry, "Pixel Robot".
        var root=new TextBox{Text=settings.Root,Background=Panel,Foreground=Brushes.White};var character=new ComboBox{ItemsSource=Characters,SelectedItem=Characters.Contains(settings.Character)?settings.Character:Characters[0]};
        var startup=new CheckBox{Content="Start with Windows",IsChecked=settings.StartWithWindows,Foreground=Brushes.White,Margin=new Thickness(0,10,0,0)};var save=Btn("Save");
        // Fields are copied into settings before saving, so the file, the startup entry and the
        // pet all get the same values.
        save.Click+=(_,_)=>{settings.Root=root.Text.Trim();settings.Character=(string)character.SelectedItem;settings.StartWithWindows=startup.IsChecked==true;SettingsStore.Save(settings);SettingsStore.SetStartup(settings.StartWithWindows,adapter.Product);pet.SetCharacter(settings.Character);};
        var form=new StackPanel{MaxWidth=520,HorizontalAlignment=HorizontalAlignment.Left};foreach(var e in new UIElement[]{Label("Root/scope"),root,Label("Character"),character,startup,save})form.Children.Add(e);
        var tabs=new TabControl{Background=Brushes.Transparent};
        foreach(var (name,content) in new (string,UIElement)[]{("Inventory",inventory),("Tools",tools),("Settings",form),("History",history)}) tabs.Items.Add(new TabItem{Header=new TextBlock{Text=name,Foreground=Brushes.Black,Padding=new Thickness(8,2,8,2)},Content=new Border{Padding=new Thickness(10),Child=content}});
        var layout=new DockPanel{Margin=new Thickness(18)};DockPanel.SetDock(header,Dock.Top);layout.Children.Add(header);layout.Children.Add(tabs);Content=layout;
        // History is read from disk here, so earlier sessions' actions show before any new scan or
        // run.
        RefreshHistory();pet.SetCharacter(settings.Character);
        // The pet opens when the main window first loads, and the Show pet button brings it back
        // after it is closed.
        Loaded+=(_,_)=>pet.Show();
    }
    private async Task Scan()
    {
        // No token is passed, so a scan cannot be cancelled from the window.
        var snap=await adapter.ScanAsync(settings);
        // The error line is cleared when the snapshot has no error, so an earlier failure does not
        // stay on screen.
        findings.ItemsSource=snap.Findings;error.Text=snap.Error??"";
        SettingsStore.Snapshot(snap);pet.Update(snap);
        // The scan counts as a success only when Error is null. With 12 findings and no error, the
        // message is "12 findings.".
        Record("scan",snap.Error is null,snap.Error??$"{snap.Findings.Count} findings.");
    }
    private async Task Run(ToolSpec tool)
    {
        // Any answer except Yes returns before anything runs, so a declined tool is not recorded.
        if(tool.Destructive&&MessageBox.Show(this,tool.Description,tool.Title,MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return;
        output.Text=tool.Title+"…";
        // When no row is selected, the "as" cast gives null, and tools that need a path get no
        // Finding.
        var result=await adapter.RunAsync(tool.Id,findings.SelectedItem as Finding,settings);
        output.Text=result.Message+Environment.NewLine+result.Output;
        Record(tool.Id,result.Success,result.Message);
    }
    private void Record(string action,bool success,string message)
    {
        // Adding and then refreshing shows the new entry at the top, because the stored history is
        // newest first.
        SettingsStore.Add(new ActionRecord(DateTime.Now,action,success,message));RefreshHistory();
    }
    /// <summary>
    /// Each line reads time, action, OK or FAILED, then the message. The time uses the short "g"
    /// format.
    /// </summary>
    private void RefreshHistory()=>history.ItemsSource=SettingsStore.LoadHistory().Select(a=>$"{a.Time:g}  {a.Action}  {(a.Success?"OK":"FAILED")}  {a.Message}").ToList();
    private static Button Btn(string text)=>new(){Content=text,Margin=new Thickness(0,6,8,6),Padding=new Thickness(12,6,12,6),HorizontalAlignment=HorizontalAlignment.Left,Background=Panel,Foreground=Brushes.White,BorderBrush=Accent};
    private static TextBlock Label(string text)=>new(){Text=text,Foreground=Muted,Margin=new Thickness(0,10,0,4)};
}
