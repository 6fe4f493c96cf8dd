/*
 * Builds a left-aligned button that opens the help page through the shell, or through a launcher
 * the caller supplies.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace SnipQueue.Windows;

internal static class HelpLink
{
    internal const string Url="https://app-support.example/help";

    internal static Button Create(Action<ProcessStartInfo>? launch=null)
    {
        Button button=new()
        {
            Content="Help & instructions",
            HorizontalAlignment=System.Windows.HorizontalAlignment.Left,
            Padding=new Thickness(0,6,0,6)
        };
        // QuietButton is looked up as a resource, so a later theme change restyles the button.
        button.SetResourceReference(FrameworkElement.StyleProperty,"QuietButton");
        button.Click+=(_,_)=>
        {
            try
            {
                ProcessStartInfo info=new(Url){UseShellExecute=true};
                if(launch is null)Process.Start(info);
                else launch(info);
            }
            catch(Exception)
            {
                // Every exception is caught, including ones from a custom launcher; the tooltip
                // with the address is the only sign of failure.
                button.ToolTip=$"Could not open your browser. Visit {Url}";
            }
        };
        return button;
    }
}
