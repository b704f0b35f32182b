/*
 * Builds a fixed-size borderless splash screen centred on screen, with a glowing rounded border,
 * 24 randomly placed twinkling dots, a title block and a progress bar. RunAsync shows the window,
 * animates the bar from 0 to 100 over 1350 ms, and closes the window after 1450 ms, so the bar
 * finishes about 100 ms before closing. Being a WPF window, it must be created and run on the UI
 * thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
namespace SecurityForgeUltimate;
public sealed class SplashWindow : Window
{
    private readonly ProgressBar _bar=new(){Height=7,Minimum=0,Maximum=100,Margin=new Thickness(34,22,34,0)};
    public SplashWindow()
    {
        Width=720;Height=410;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;AllowsTransparency=true;Background=Brushes.Transparent;ShowInTaskbar=false;Topmost=true;
        var root=new Border{CornerRadius=new CornerRadius(22),BorderThickness=new Thickness(1),BorderBrush=new SolidColorBrush(Color.FromRgb(45,226,230)),
            Background=new LinearGradientBrush(Color.FromRgb(5,10,20),Color.FromRgb(16,29,50),45),Effect=new DropShadowEffect{Color=Color.FromRgb(45,226,230),BlurRadius=30,ShadowDepth=0,Opacity=.35}};
        var scene=new Grid();root.Child=scene;
        for(int i=0;i<24;i++)
        {
            // Random.Next excludes its upper bound, so margins fall between 20 and 689 across and
            // between 20 and 339 down, which keeps the dots inside the 720 by 410 window. Dot
            // sizes range from 2 to 6 and alpha from 55 to 189.
            var dot=new Ellipse{Width=Random.Shared.Next(2,7),Height=Random.Shared.Next(2,7),Fill=new SolidColorBrush(Color.FromArgb((byte)Random.Shared.Next(55,190),45,226,230)),
                HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Top,Margin=new Thickness(Random.Shared.Next(20,690),Random.Shared.Next(20,340),0,0)};
            scene.Children.Add(dot);
            // Each dot gets its own period of 600 to 1699 ms, so the dots twinkle out of step.
            dot.BeginAnimation(OpacityProperty,new DoubleAnimation(.15,1,TimeSpan.FromMilliseconds(Random.Shared.Next(600,1700))){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever});
        }
        var panel=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
        panel.Children.Add(new TextBlock{Text="◆",FontSize=86,Foreground=new SolidColorBrush(Color.FromRgb(45,226,230)),HorizontalAlignment=HorizontalAlignment.Center,Effect=new DropShadowEffect{Color=Color.FromRgb(45,226,230),BlurRadius=26,ShadowDepth=0}});
        panel.Children.Add(new TextBlock{Text="SECURITYFORGE",FontSize=48,FontWeight=FontWeights.Bold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center});
        panel.Children.Add(new TextBlock{Text="U  L  T  I  M  A  T  E",FontSize=15,Foreground=new SolidColorBrush(Color.FromRgb(45,226,230)),HorizontalAlignment=HorizontalAlignment.Center});
        panel.Children.Add(new TextBlock{Text="TAKING CONTROL OF WINDOWS STARTUP…",FontSize=12,Foreground=new SolidColorBrush(Color.FromRgb(142,156,178)),HorizontalAlignment=HorizontalAlignment.Center,Margin=new Thickness(0,25,0,0)});
        panel.Children.Add(_bar);scene.Children.Add(panel);Content=root;
    }
    public async Task RunAsync()
    {
        // The animation drives the bar's Value directly, so it follows a timer and not any real
        // loading progress.
        Show();_bar.BeginAnimation(System.Windows.Controls.Primitives.RangeBase.ValueProperty,new DoubleAnimation(0,100,TimeSpan.FromMilliseconds(1350)){EasingFunction=new QuadraticEase{EasingMode=EasingMode.EaseInOut}});
        await Task.Delay(1450);Close();
    }
}
