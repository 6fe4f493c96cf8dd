/*
 * Builds a settings window in code, with shortcut editors, output file options, a
 * start-with-Windows checkbox, links and an exit button. Each output control saves right away
 * through SaveOutput. The options field holds the last saved values, and ShowOutput redraws the
 * prefix box and example from it. Startup state is loaded asynchronously once the window is
 * loaded. Exit is raised as ExitRequested, and licence management goes through the manageLicense
 * callback.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using SnipQueue.Services;
using SnipQueue.Utilities;

namespace SnipQueue.Windows;

internal sealed class SettingsWindow:Window
{
    /// <summary>
    /// The list order must match the Scale combo items, because SaveOutput maps the selected index
    /// straight back into this array.
    /// </summary>
    private static readonly int[] Scales=[50,75,100];
    private readonly StartupService startup;
    private readonly OutputSettings output;
    private readonly HotkeyService hotkeys;
    private readonly TextBlock shortcutMessage,example,outputMessage,startupMessage;
    private readonly ComboBox fileType,scale,format;
    private readonly TextBox prefix;
    private readonly CheckBox startWithWindows;
    /// <summary>
    /// Last successfully saved output options; SaveOutput replaces it only after a save succeeds.
    /// </summary>
    private OutputOptions options;

    internal event Action? ExitRequested;

    internal SettingsWindow(StartupService? startup,OutputSettings? output,HotkeyService hotkeys,Action<ProcessStartInfo>? launch,Action? manageLicense)
    {
        // Startup and output services fall back to new instances when null is passed; hotkeys has
        // no default.
        this.startup=startup??new StartupService();
        this.output=output??new OutputSettings();
        this.hotkeys=hotkeys;
        options=this.output.Load();
        Title="SnipQueue settings";Width=420;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        UiTheme.Apply(this);UiTheme.StyleNativeFrame(this);Background=UiTheme.Brush("SurfaceBrush");
        StackPanel p=new(){Margin=new Thickness(24)};

        p.Children.Add(Heading("Shortcuts"));
        // Starts out showing any error from the first shortcut registration. Later shortcut
        // changes overwrite it.
        shortcutMessage=Note(hotkeys.RegistrationError);
        AddShortcut(p,"Capture",true);
        AddShortcut(p,"Paste All",false);
        p.Children.Add(shortcutMessage);

        p.Children.Add(Heading("Output"));
        // Index 1 is JPEG, which matches the SelectedIndex==1 check in SaveOutput.
        fileType=AddChoice(p,"File type",["PNG","JPEG"],options.Jpeg?1:0);
        scale=AddChoice(p,"Scale",Scales.Select(s=>s+" %"),Array.IndexOf(Scales,options.Scale));
        // The combo index is cast to and from FilenameFormat, so the enum values must run from 0
        // without gaps.
        format=AddChoice(p,"File name",Enum.GetNames<FilenameFormat>(),(int)options.Filename);
        p.Children.Add(Label("Custom prefix"));
        prefix=new TextBox{Text=options.Prefix,Padding=new Thickness(4)};p.Children.Add(prefix);
        example=Note(null);outputMessage=Note(null);p.Children.Add(example);p.Children.Add(outputMessage);
        fileType.SelectionChanged+=(_,_)=>SaveOutput();scale.SelectionChanged+=(_,_)=>SaveOutput();format.SelectionChanged+=(_,_)=>SaveOutput();
        // Closing the window while the prefix box still has focus still saves the new prefix. The
        // comparison skips the save when nothing changed.
        prefix.LostFocus+=(_,_)=>SaveOutput();Closing+=(_,_)=>{if(prefix.Text!=options.Prefix)SaveOutput();};
        ShowOutput();

        p.Children.Add(Heading("Start with Windows"));
        // Stays disabled until ReadAsync reports whether the state can be changed.
        startWithWindows=new CheckBox{Content="Start SnipQueue when you sign in",IsEnabled=false,Foreground=UiTheme.Brush("TextBrush")};
        // The new IsChecked value is sent to SetEnabledAsync. The returned state then overwrites
        // the checkbox, so a refused change reverts.
        startWithWindows.Click+=async(_,_)=>await ShowStartupAsync(()=>this.startup.SetEnabledAsync(startWithWindows.IsChecked==true));
        startupMessage=Note(null);p.Children.Add(startWithWindows);p.Children.Add(startupMessage);
        Loaded+=async(_,_)=>await ShowStartupAsync(this.startup.ReadAsync);

        StackPanel links=new(){Margin=new Thickness(0,16,0,0)};
        // The licence button appears only when a callback is supplied.
        if(manageLicense is not null)
        {
            Button licence=new(){Content="Manage licence",HorizontalAlignment=System.Windows.HorizontalAlignment.Left};
            licence.SetResourceReference(StyleProperty,"QuietButton");licence.Click+=(_,_)=>manageLicense();links.Children.Add(licence);
        }
        links.Children.Add(HelpLink.Create(launch));links.Children.Add(FeedbackLink.Create(launch));
        Button exit=new(){Content="Exit SnipQueue",HorizontalAlignment=System.Windows.HorizontalAlignment.Left,Margin=new Thickness(0,12,0,0)};
        exit.Click+=(_,_)=>ExitRequested?.Invoke();
        p.Children.Add(links);p.Children.Add(exit);Content=p;
    }

    private void AddShortcut(StackPanel p,string name,bool capture)
    {
        p.Children.Add(Label(name));
        TextBox box=new(){Text=(capture?hotkeys.CaptureShortcut:hotkeys.PasteShortcut).ToString(),Padding=new Thickness(4),Margin=new Thickness(0,0,8,0)};
        Button change=new(){Content="Change",Padding=new Thickness(10,2,10,2)};
        change.Click+=(_,_)=>
        {
            // Text that can't be read is handed on as an empty shortcut, which ChangeShortcut answers with its rule.
            var problem=hotkeys.ChangeShortcut(capture,Shortcut.TryParse(box.Text,out var shortcut)?shortcut:new(0,0));
            shortcutMessage.Text=problem??name+" shortcut saved.";
            if(problem is null)box.Text=(capture?hotkeys.CaptureShortcut:hotkeys.PasteShortcut).ToString();
        };
        DockPanel row=new(){Margin=new Thickness(0,0,0,8)};DockPanel.SetDock(change,Dock.Right);
        row.Children.Add(change);row.Children.Add(box);p.Children.Add(row);
    }

    private void SaveOutput()
    {
        // Builds the options from the control indexes. The prefix is sanitized before it is saved,
        // and ShowOutput then shows the sanitized text.
        OutputOptions changed=new(fileType.SelectedIndex==1,Scales[scale.SelectedIndex],(FilenameFormat)format.SelectedIndex,OutputOptions.SanitizePrefix(prefix.Text));
        // If Save throws, options keeps the old values, so the prefix box and example fall back to
        // them while the error is shown.
        try{output.Save(changed);options=changed;outputMessage.Text="";}
        catch(Exception ex)
        {
            Trace.WriteLine(ex);
            outputMessage.Text="Could not save output settings: "+ex.Message;
        }
        ShowOutput();
    }

    private void ShowOutput()
    {
        prefix.Text=options.Prefix;
        // The prefix can be edited only when the Custom file name format is selected.
        prefix.IsEnabled=options.Filename==FilenameFormat.Custom;
        // Previews snip number 1 dated today, with the extension for the chosen type.
        example.Text="Example: "+options.BaseFilename(1,DateTime.Today)+(options.Jpeg?".jpg":".png");
    }

    /// <summary>
    /// The checkbox is disabled during the call and is enabled again only from the returned state,
    /// so it stays disabled after an exception.
    /// </summary>
    private async Task ShowStartupAsync(Func<Task<StartupState>> change)
    {
        startWithWindows.IsEnabled=false;
        try
        {
            var state=await change();
            startWithWindows.IsChecked=state.Enabled;
            startWithWindows.IsEnabled=state.CanChange;
            startupMessage.Text=state.Reason??"";
        }
        catch(Exception ex)
        {
            Trace.WriteLine(ex);
            startupMessage.Text="Start with Windows is unavailable: "+ex.Message;
        }
    }

    private static ComboBox AddChoice(StackPanel p,string name,IEnumerable<string> items,int selected)
    {
        p.Children.Add(Label(name));
        // Copies items into an array, so the combo index matches each item's position.
        ComboBox box=new(){ItemsSource=items.ToArray(),SelectedIndex=selected,Margin=new Thickness(0,0,0,8)};
        p.Children.Add(box);
        return box;
    }

    private static TextBlock Heading(string text)=>new(){Text=text,FontSize=17,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,12,0,8)};

    private static TextBlock Label(string text)=>new(){Text=text,Foreground=UiTheme.Brush("MutedBrush"),Margin=new Thickness(0,0,0,4)};

    private static TextBlock Note(string? text)=>new(){Text=text??"",TextWrapping=TextWrapping.Wrap,Foreground=UiTheme.Brush("MutedBrush")};
}
