/*
 * Opens a fixed-size test window at a fixed position, with a heading, an instruction line and
 * three buttons. The buttons move the window 150 right and 60 down, minimize it, or close it, so
 * its position and state change on demand as a real top-level window.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopSeasons;

// A real top-level window used to validate attachment when its surface moves,
// minimizes/restores, and closes. The main overlay remains desktop-only.
public sealed class SurfaceFixture : Window
{
    public SurfaceFixture()
    {
        Title = "Desktop Seasons Surface Test";
        Width = 660;
        Height = 320;
        Left = 170;
        Top = 200;
        Background = Art.Color(0xF1E8D1);
        var root = new StackPanel { Margin = new Thickness(28) };
        Content = root;
        root.Children.Add(new TextBlock { Text = "Window surface verification", FontSize = 25 });
        root.Children.Add(new TextBlock { Text = "Move, minimize, restore and close this window to check attached weather.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 16) });
        var move = new Button { Content = "Move window", Height = 38 };
        // Nothing keeps the window on screen, so each click pushes it further toward the lower
        // right.
        move.Click += (_, _) =>
        {
            Left += 150;
            Top += 60;
        };
        root.Children.Add(move);
        var minimize = new Button { Content = "Minimize window", Height = 38, Margin = new Thickness(0, 8, 0, 0) };
        minimize.Click += (_, _) => WindowState = WindowState.Minimized;
        root.Children.Add(minimize);
        var close = new Button { Content = "Close test window", Height = 38, Margin = new Thickness(0, 8, 0, 0) };
        close.Click += (_, _) => Close();
        root.Children.Add(close);
    }
}
