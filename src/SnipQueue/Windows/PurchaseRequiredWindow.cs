/*
 * Shows a fixed-width, centred window asking the user to buy the app, with Buy, Try again and Exit
 * buttons. Buy and Try again both go through RunAsync, which locks those two buttons, runs a
 * license action, and redraws the text from the license's Error and Trial state. The exit callback
 * runs from the Exit button and also whenever the window closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SnipQueue.Services;
using SnipQueue.Utilities;

namespace SnipQueue.Windows;

internal sealed class PurchaseRequiredWindow:Window
{
    private readonly StoreLicenseService license;
    private readonly TextBlock heading,message;
    private readonly Button buy,retry;

    internal PurchaseRequiredWindow(StoreLicenseService license,Action exit)
    {
        this.license=license;
        heading=new TextBlock{FontSize=23,FontWeight=FontWeights.SemiBold,TextWrapping=TextWrapping.Wrap};
        message=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,16)};
        buy=new Button{Content="Buy SnipQueue",Margin=new Thickness(0,0,8,0)};
        retry=new Button{Content="Try again",Margin=new Thickness(0,0,8,0)};
        Width=390;SizeToContent=SizeToContent.Height;ResizeMode=ResizeMode.NoResize;WindowStartupLocation=WindowStartupLocation.CenterScreen;
        UiTheme.Apply(this);UiTheme.StyleNativeFrame(this);Background=UiTheme.Brush("SurfaceBrush");
        StackPanel p=new(){Margin=new Thickness(24)};p.Children.Add(heading);p.Children.Add(message);
        StackPanel actions=new(){Orientation=Orientation.Horizontal};
        buy.SetResourceReference(StyleProperty,"PrimaryButton");
        buy.Click+=async(_,_)=>await RunAsync(license.BuyAsync);
        // Try again returns Error after refreshing, so a check that still fails shows its own text
        // instead of the default message.
        retry.Click+=async(_,_)=>await RunAsync(async()=>{await license.RefreshAsync();return license.Error;});
        Button exitButton=new(){Content="Exit"};exitButton.Click+=(_,_)=>exit();
        actions.Children.Add(buy);actions.Children.Add(retry);actions.Children.Add(exitButton);
        p.Children.Add(actions);Content=p;Closed+=(_,_)=>exit();
        RefreshText();
    }

    internal void RefreshText()
    {
        // Error is tested before Trial: with Error set and Trial true, the heading reads "Unable
        // to verify", not "trial has ended".
        Title=heading.Text=license.Error is not null?"Unable to verify SnipQueue license":license.Trial?"Your SnipQueue trial has ended":"Purchase SnipQueue to continue";
        message.Text=license.Error??"Purchase SnipQueue to continue using it.";
    }

    private async Task RunAsync(Func<Task<string?>> action)
    {
        // Both buttons stay off until the action ends, so a second store request can't start
        // meanwhile; Exit stays usable.
        buy.IsEnabled=retry.IsEnabled=false;
        // RefreshText runs first, so a non-null result replaces the message it has just written.
        try{string? result=await action();RefreshText();if(result is not null)message.Text=result;}
        catch(Exception)
        {
            message.Text="Microsoft Store is unavailable. Please try again.";
        }
        finally{buy.IsEnabled=retry.IsEnabled=true;}
    }
}
