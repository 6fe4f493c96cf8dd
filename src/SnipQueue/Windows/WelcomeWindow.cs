using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SnipQueue.Services;
using SnipQueue.Utilities;

namespace SnipQueue.Windows;

internal sealed class WelcomeWindow:Window
{
    internal WelcomeWindow(Action<ProcessStartInfo>? launch,Onboarding onboarding,string version)
    {
        // Width is fixed and height follows content, so the wrapped text below sets the window's
        // final height.
        Title="SnipQueue";Width=420;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        UiTheme.Apply(this);UiTheme.StyleNativeFrame(this);Background=UiTheme.Brush("SurfaceBrush");
        // Reads the saved shortcuts so the text shows the user's own keys. The tests show Load
        // falling back to defaults when the file is missing or invalid.
        StackPanel p=new(){Margin=new Thickness(24)};var shortcuts=new HotkeySettings().Load();
        // Only Onboarding.Updated shows the version. Every other value gets the first-run heading.
        p.Children.Add(new TextBlock{Text=onboarding==Onboarding.Updated?$"SnipQueue updated to {version}":"Welcome to SnipQueue",FontSize=23,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap});
        p.Children.Add(new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,12),Text=
            $"Press {shortcuts.Capture} and drag out a region of any screen. Each snip joins the queue on the toolbar.\n\n"+
            $"Press {shortcuts.Paste} to paste the whole queue into your app with one paste.\n\n"+
            "You can change both shortcuts in Settings. Press Esc to close the toolbar."});
        // launch may be null and is passed to HelpLink.Create unchanged.
        p.Children.Add(HelpLink.Create(launch));
        Button close=new(){Content="Get started",HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Margin=new Thickness(0,12,0,0)};
        // A resource reference is resolved from the resources UiTheme.Apply added to this window,
        // not looked up once at construction.
        close.SetResourceReference(StyleProperty,"PrimaryButton");
        close.Click+=(_,_)=>Close();
        p.Children.Add(close);Content=p;
    }
}
