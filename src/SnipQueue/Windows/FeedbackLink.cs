/*
 * Builds a left-aligned button that opens the feedback page with the system shell. Callers may
 * pass their own launcher to be used instead of Process.Start. If launching throws, the page
 * address appears in the button's tooltip.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace SnipQueue.Windows;

internal static class FeedbackLink
{
    internal const string Url="https://app-support.example/feedback";

    internal static Button Create(Action<ProcessStartInfo>? launch=null)
    {
        Button button=new()
        {
            Content="Send feedback",
            HorizontalAlignment=System.Windows.HorizontalAlignment.Left,
            Padding=new Thickness(0,6,0,6)
        };
        // A resource reference rather than a fixed style, so the button takes whatever QuietButton
        // resource is in scope.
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
                button.ToolTip=$"Could not open your browser. Visit {Url}";
            }
        };
        return button;
    }
}
