using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using SnipQueue.Utilities;
using Forms = System.Windows.Forms;
using SnipQueue.Services;

namespace SnipQueue.Windows;

internal sealed class CaptureToolbar:Window
{
    private readonly Button trialCounter;
    private readonly TextBlock count;
    private readonly Button clear;
    private readonly Button review;
    private readonly Button settings;
    private readonly Button emptyTrial;
    private readonly Grid emptyHeader;
    private readonly StackPanel row;
    private readonly Border frame;
    private Rectangle? anchorMonitor;

    internal event Action ClearRequested;
    internal event Action ReviewRequested;
    internal event Action SettingsRequested;
    internal event Action ManageLicenseRequested;

    internal void UpdateTrial(string? text)
    {
        // Both trial buttons share one text. Null hides both.
        trialCounter.Content=emptyTrial.Content=text;
        trialCounter.Visibility=emptyTrial.Visibility=text is null?Visibility.Collapsed:Visibility.Visible;
    }

    internal CaptureToolbar()
    {
        // The fixed width with ellipsis keeps large counts from pushing the buttons past the
        // 450-wide window.
        trialCounter=new Button{Name="TrialCounter",FontSize=11,Padding=new Thickness(2,0,2,0),Margin=new Thickness(10,0,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Visibility=Visibility.Collapsed,ToolTip="Manage trial or activate a paid licence"};count=new TextBlock{Width=145,TextTrimming=TextTrimming.CharacterEllipsis,Foreground=UiTheme.Brush("TextBrush"),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(12,0,16,0)};
        emptyTrial=new Button{Name="TrialCounter",FontSize=11,Padding=new Thickness(2,0,2,0),Margin=new Thickness(0),Foreground=UiTheme.Brush("MutedBrush"),Visibility=Visibility.Collapsed,VerticalAlignment=VerticalAlignment.Center,ToolTip="Manage trial or activate a paid licence"};emptyHeader=new Grid{Margin=new Thickness(10)};Title="SnipQueue";Width=450;Height=64;WindowStyle=WindowStyle.None;ResizeMode=ResizeMode.NoResize;Topmost=true;ShowInTaskbar=false;UiTheme.Apply(this);AllowsTransparency=true;Background=System.Windows.Media.Brushes.Transparent;
        row=new StackPanel{Orientation=Orientation.Horizontal,Margin=new Thickness(10)};
        StackPanel counter=new StackPanel{VerticalAlignment=VerticalAlignment.Center};counter.Children.Add(count);counter.Children.Add(trialCounter);row.Children.Add(counter);
        trialCounter.Click+=(_,_)=>ManageLicenseRequested?.Invoke();
        row.Children.Add(new TextBlock{Text="Esc to close",Foreground=UiTheme.Brush("MutedBrush"),VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(16,0,12,0)});
        review=MakeButton("Review snips",()=>ReviewRequested?.Invoke());review.Name="ReviewButton";row.Children.Add(review);clear=MakeButton("Clear all",()=>ClearRequested?.Invoke());clear.Name="ClearButton";row.Children.Add(clear);
        // The content is an icon glyph, so the automation name gives screen readers a label.
        settings=MakeButton("\uE713",()=>SettingsRequested?.Invoke());settings.FontFamily=new System.Windows.Media.FontFamily("Segoe Fluent Icons");settings.ToolTip="Settings";AutomationProperties.SetName(settings,"Settings");row.Children.Add(settings);
        emptyHeader.Children.Add(new TextBlock{Text="SnipQueue · 0 snips",Foreground=count.Foreground,Margin=new Thickness(12,0,0,0),HorizontalAlignment=System.Windows.HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center});
        emptyHeader.Children.Add(new TextBlock{Text="Esc to close",Foreground=UiTheme.Brush("MutedBrush"),HorizontalAlignment=System.Windows.HorizontalAlignment.Center,VerticalAlignment=VerticalAlignment.Center});
        StackPanel emptyButtons=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,VerticalAlignment=VerticalAlignment.Center};emptyTrial.Click+=(_,_)=>ManageLicenseRequested?.Invoke();emptyButtons.Children.Add(emptyTrial);Button emptySettings=MakeButton("\uE713",()=>SettingsRequested?.Invoke());emptySettings.FontFamily=settings.FontFamily;emptySettings.ToolTip="Settings";AutomationProperties.SetName(emptySettings,"Settings");emptyButtons.Children.Add(emptySettings);emptyHeader.Children.Add(emptyButtons);
        frame=new Border{Child=row,Background=UiTheme.Brush("SurfaceBrush"),BorderBrush=UiTheme.Brush("BorderBrush"),BorderThickness=new Thickness(1),CornerRadius=UiTheme.Radius("ToolbarRadius")};Content=frame;
        // This starts in the empty state. The window isn't visible yet, so no repositioning
        // happens.
        UpdateCount(0);
    }

    private static Button MakeButton(string title,Action action)
    {
        Button result=new Button{Content=title,Padding=new Thickness(10,5,10,5),Margin=new Thickness(3),VerticalAlignment=VerticalAlignment.Center};
        if(title is "Cancel")result.ToolTip="Cancel snipping (Esc)";
        result.Click+=(_,_)=>action();
        return result;
    }

    internal void UpdateCount(int value)
    {
        // At zero snips the frame shows emptyHeader instead of row, so the Review and Clear
        // buttons drop out of the layout.
        frame.Child=value==0?emptyHeader:row;
        count.Text=$"SnipQueue · {value} {(value==1?"snip":"snips")}";
        review.Visibility=clear.Visibility=value>0?Visibility.Visible:Visibility.Collapsed;
        clear.IsEnabled=value>0;
        settings.Visibility=value>0?Visibility.Collapsed:Visibility.Visible;
        settings.Margin=new Thickness(value==0?123:3,3,3,3);
        // Re-centre only while shown, and only after ShowAt has recorded a monitor.
        if(IsVisible&&anchorMonitor is Rectangle m)PositionAt(m);
    }

    internal void ShowAt(System.Drawing.Rectangle monitor)
    {
        anchorMonitor=monitor;
        var handle=new WindowInteropHelper(this).EnsureHandle();
        // Passing -1 as the insert-after handle (HWND_TOPMOST) moves the window onto the target
        // monitor before it is shown, without resizing or activating it, so the DPI read in
        // PositionAt is that monitor's.
        NativeMethods.SetWindowPos(handle,new IntPtr(-1),monitor.Left,monitor.Top,0,0,NativeMethods.SwpNoSize|NativeMethods.SwpNoActivate);
        Show();
        // Positioning runs after Show, once the window is on the target monitor and its DPI is
        // final.
        PositionAt(monitor);
        Activate();
    }

    private void PositionAt(System.Drawing.Rectangle monitor)
    {
        var handle=new WindowInteropHelper(this).Handle;
        // Sizes here are in physical pixels. At 144 DPI the scale is 1.5, giving a width of 675
        // and a height of 96. On a 1920-wide monitor at left 0, the toolbar sits at x = (1920 -
        // 675) / 2 = 622 and 27 pixels below the monitor's top.
        double scale=NativeMethods.GetDpiForWindow(handle)/96.0;
        int width=(int)(450*scale);
        DpiHelper.Position(this,new System.Drawing.Rectangle(monitor.Left+(monitor.Width-width)/2,monitor.Top+(int)(18*scale),width,(int)(Height*scale)));
    }
}
