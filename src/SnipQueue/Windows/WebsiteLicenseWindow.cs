/*
 * Builds the licence window in code and keeps its text in step with WebsiteLicenseService. All
 * four action buttons go through RunAsync, which disables them, awaits the service call and then
 * calls RefreshText. RefreshText sets the title, heading, message and button visibility from the
 * service's properties. It is internal, so it can also run outside RunAsync.
 */
using System.Windows;
using System.Windows.Controls;
using SnipQueue.Services;
using SnipQueue.Utilities;

namespace SnipQueue.Windows;

internal sealed class WebsiteLicenseWindow:Window
{
    private readonly WebsiteLicenseService license;
    private readonly TextBlock heading,message;
    private readonly TextBox key;
    private readonly Button activate,trial,retry,deactivate;

    internal WebsiteLicenseWindow(WebsiteLicenseService license)
    {
        this.license=license;
        heading=new TextBlock{FontSize=23,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
        message=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,16)};
        key=new TextBox{Margin=new Thickness(0,4,0,8),Padding=new Thickness(4)};
        activate=new Button{Content="Activate",Margin=new Thickness(0,0,8,0)};
        trial=new Button{Content="Start 7-day trial",Margin=new Thickness(0,0,8,0)};
        retry=new Button{Content="Try again",Margin=new Thickness(0,0,8,0)};
        deactivate=new Button{Content="Deactivate this device",Margin=new Thickness(0,0,8,0)};
        Width=430;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        UiTheme.Apply(this);UiTheme.StyleNativeFrame(this);Background=UiTheme.Brush("SurfaceBrush");
        StackPanel p=new(){Margin=new Thickness(24)};p.Children.Add(heading);p.Children.Add(message);
        p.Children.Add(new TextBlock{Text="Licence key",Foreground=UiTheme.Brush("MutedBrush")});p.Children.Add(key);
        StackPanel actions=new(){Orientation=Orientation.Horizontal,Margin=new Thickness(0,0,0,12)};
        activate.SetResourceReference(StyleProperty,"PrimaryButton");
        // Passes the key text exactly as typed.
        activate.Click+=async(_,_)=>await RunAsync(()=>license.ActivateAsync(key.Text));
        trial.Click+=async(_,_)=>await RunAsync(license.StartTrialAsync);
        retry.Click+=async(_,_)=>await RunAsync(license.RefreshAsync);
        deactivate.Click+=async(_,_)=>await RunAsync(license.DeactivateAsync);
        Button close=new(){Content="Close"};close.Click+=(_,_)=>Close();
        actions.Children.Add(activate);actions.Children.Add(trial);actions.Children.Add(retry);
        StackPanel device=new(){Orientation=Orientation.Horizontal};device.Children.Add(deactivate);device.Children.Add(close);
        p.Children.Add(actions);p.Children.Add(device);Content=p;
        RefreshText();
    }

    internal void RefreshText()
    {
        // Title and heading share the same text. A paid licence is checked first, then any allowed
        // use, then neither.
        Title=heading.Text=license.PaidAllowed?"SnipQueue is activated":license.Allowed?"SnipQueue trial":"Activate SnipQueue";
        // A service Error takes precedence over every status message. For example, with Error
        // null, not allowed and HasCredentials true, the Try again message is shown.
        message.Text=license.Error??(license.PaidAllowed?"Your licence is active on this device."
            :license.Allowed?$"{license.TrialCounter}. Activate a licence key to keep using SnipQueue after the trial."
            :license.HasCredentials?"Use Try again to validate your saved licence, or deactivate this device to use another key."
            :license.CanStartTrial?"Start a 7-day trial, or enter your licence key to activate SnipQueue."
            :"Enter your licence key to activate SnipQueue.");
        // The trial button is shown only when a trial can start and the app is not already
        // allowed.
        trial.Visibility=license.CanStartTrial&&!license.Allowed?Visibility.Visible:Visibility.Collapsed;
        deactivate.Visibility=license.HasCredentials?Visibility.Visible:Visibility.Collapsed;
    }

    private async Task RunAsync(Func<Task> action)
    {
        // All four actions are disabled so that two service calls can't overlap.
        activate.IsEnabled=trial.IsEnabled=retry.IsEnabled=deactivate.IsEnabled=false;
        // The text is redrawn only after success. On an exception the heading stays as it was, and
        // only the message changes to a generic notice without the exception's details.
        try{await action();RefreshText();}
        catch(Exception)
        {
            message.Text="The licence server is unavailable. Please try again.";
        }
        finally{activate.IsEnabled=trial.IsEnabled=retry.IsEnabled=deactivate.IsEnabled=true;}
    }
}
