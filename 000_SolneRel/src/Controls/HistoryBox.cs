/*
 * Search and replace boxes that offer their history: the drop-down opens when the box takes the
 * focus, so the earlier entries show before anything is typed.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

namespace SolneRel.Controls;

public static class HistoryBox
{
    /// <summary>
    /// Opens <paramref name="box"/>'s drop-down whenever it gets the focus and has items. Enter closes an open
    /// drop-down first, so the box's own Enter handling (the search) still runs.
    /// </summary>
    public static void ShowOnFocus(AutoCompleteBox box)
    {
        box.MinimumPrefixLength = 0;
        box.FilterMode = AutoCompleteFilterMode.Contains;
        box.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Enter && box.IsDropDownOpen) box.IsDropDownOpen = false;
        }, RoutingStrategies.Tunnel);
        box.GotFocus += (_, e) =>
        {
            // Only when the user moved the focus here (click or Tab), not when code focused the box.
            if (e.NavigationMethod is not (NavigationMethod.Pointer or NavigationMethod.Tab)) return;
            // Posted, so the box has finished taking the focus before its drop-down opens.
            Dispatcher.UIThread.Post(() =>
            {
                if (box.IsKeyboardFocusWithin && box.ItemsSource?.GetEnumerator().MoveNext() == true && string.IsNullOrEmpty(box.Text))
                    box.IsDropDownOpen = true;
            });
        };
    }
}
