/*
 * Shows a small borderless, transparent, always-on-top window near the bottom-right corner that
 * moves up and down without stopping, with a character image and a status line. SetCharacter picks
 * the image and Update recolours the text from a snapshot. A right-click hides the window rather
 * than closing it, so it can be shown again.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace SecurityForgeUltimate;

public sealed class ResourcePetWindow : Window
{
    private readonly Image image=new(){Width=150,Height=170,Stretch=Stretch.Uniform};
    private readonly TextBlock status=new(){FontWeight=FontWeights.Bold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center};
    public ResourcePetWindow()
    {
        Width=220;Height=235;WindowStyle=WindowStyle.None;AllowsTransparency=true;Background=Brushes.Transparent;Topmost=true;ShowInTaskbar=false;ResizeMode=ResizeMode.NoResize;
        var panel=new StackPanel();panel.Children.Add(image);panel.Children.Add(status);Content=panel;
        // Width and Height must already be set here; the window sits 22 pixels in from the work
        // area's right and bottom edges.
        var area=SystemParameters.WorkArea;Left=area.Right-Width-22;Top=area.Bottom-Height-22;
        var transform=new TranslateTransform();panel.RenderTransform=transform;
        transform.BeginAnimation(TranslateTransform.YProperty,new DoubleAnimation(-7,8,TimeSpan.FromMilliseconds(1200)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever,EasingFunction=new SineEase()});
        MouseRightButtonUp+=(_,_)=>Hide();
    }
    public void SetCharacter(string name)
    {
        // Unknown names map to empty text and fall back to the idle robot GIF. A failed load keeps
        // the previous image.
        var asset=name switch{"Nova"=>"nova-poses.png","Skye"=>"skye-poses.png","Atlas"=>"atlas-poses.png","Teddy"=>"teddy-poses.png","Cyberfox"=>"cyberfox-poses.png","Sentinel Wolf"=>"sentinel-wolf.png",_=>""};
        var uri=asset==""?"pack://application:,,,/Assets/PixelRobot/robot-idle.gif":"pack://application:,,,/Assets/ResourcePets/"+asset;
        try{image.Source=new BitmapImage(new Uri(uri));}catch{}
    }
    public void Update(ScanSnapshot s)
    {
        // Critical findings take priority: 2 Critical and 5 Review findings show 2 CRITICAL in
        // red. Warning findings also count as needing review.
        int critical=s.Findings.Count(x=>x.Risk=="Critical"),need=s.Findings.Count(x=>x.Risk=="Review"||x.Risk=="Warning");
        status.Text=critical>0?$"{critical} CRITICAL":need>0?$"{need} NEED REVIEW":"ALL CLEAR";
        status.Foreground=new SolidColorBrush(critical>0?Color.FromRgb(255,124,139):need>0?Color.FromRgb(255,180,84):Color.FromRgb(102,242,181));
    }
}
