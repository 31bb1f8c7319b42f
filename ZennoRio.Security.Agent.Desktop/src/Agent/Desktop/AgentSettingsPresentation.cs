/*
 * Adds a slide-over settings drawer to an existing two-part window layout. Attach expects a Border
 * wrapping a DockPanel header as the root's first child and a ScrollViewer page as its second. It
 * inserts a gear button into the header and stacks a scrim-plus-drawer overlay over the page row.
 * Open and Close are local functions sharing that overlay, the page and both buttons. The gear
 * toggles between them, while the close button, a scrim click, Escape and the root becoming hidden
 * all close. Attach returns Open so the caller can show the drawer directly.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace ZennoRio.Security.Agent.Desktop;

internal static class AgentSettingsPresentation
{
    /// <summary>
    /// The casts assume the layout described above; any other structure throws at these lines. The
    /// settings panel is moved inside the drawer's own scroll viewer.
    /// </summary>
    public static Action Attach(Grid root, StackPanel settings)
    {
        // Titlebar gear + fixed design drawer placed above the full-height settings page.
        var header = (DockPanel)((Border)root.Children[0]).Child;
        var gear = new Button
        {
            Content = Gear(),
            Width = 40,
            Height = 40,
            MinWidth = 0,
            Padding = new Thickness(0),
            Margin = new Thickness(16, 0, 0, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Background = Brushes.White,
            Foreground = Paint("#006FFF"),
            BorderBrush = Paint("#DCE5F2"),
            BorderThickness = new Thickness(1),
            ToolTip = "Podešavanja"
        };
        AutomationProperties.SetName(gear, "Podešavanja");
        DockPanel.SetDock(gear, Dock.Right);
        // Inserting at index 0 makes the DockPanel dock the gear first, at the far right. It also
        // keeps the gear from becoming the last child, which would receive the fill.
        header.Children.Insert(0, gear);

        var page = (ScrollViewer)root.Children[1];
        var overlay = new Grid { Visibility = Visibility.Collapsed };
        // The overlay shares row 1 with the page and is added to root last. That makes it paint
        // over the page while the header row stays uncovered, so the gear remains clickable as a
        // toggle.
        Grid.SetRow(overlay, 1);
        // Subtle translucent page scrim, not the darker System WPF shade.
        overlay.Children.Add(new Border { Background = Paint("#330B2448") });

        var shell = new Grid();
        shell.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        shell.RowDefinitions.Add(new RowDefinition());
        var title = new DockPanel();
        var close = new Button
        {
            Content = "×",
            Width = 32,
            Height = 32,
            MinWidth = 0,
            FontSize = 21,
            Padding = new Thickness(0),
            Background = Brushes.White,
            BorderBrush = Paint("#DCE5F2"),
            Foreground = Paint("#172640")
        };
        AutomationProperties.SetName(close, "Zatvori podešavanja");
        DockPanel.SetDock(close, Dock.Right);
        // The close button is docked before the title so the title is the last child and takes the
        // remaining width.
        title.Children.Add(close);
        title.Children.Add(new TextBlock
        {
            Text = "Podešavanja",
            FontSize = 21,
            FontWeight = FontWeights.SemiBold,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Foreground = Paint("#172640")
        });
        shell.Children.Add(title);
        var scroll = new ScrollViewer
        {
            Content = settings,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Margin = new Thickness(0, 16, 0, 0)
        };
        Grid.SetRow(scroll, 1);
        shell.Children.Add(scroll);

        var drawer = new Border
        {
            Child = shell,
            Padding = new Thickness(22),
            Margin = new Thickness(16),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
            Width = 560,
            CornerRadius = new CornerRadius(12),
            Background = Brushes.White,
            BorderBrush = Paint("#DCE5F2"),
            BorderThickness = new Thickness(1),
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(11, 36, 72), BlurRadius = 24, ShadowDepth = 6, Opacity = .14
            }
        };

        var ownerGrid = root;
        // Width is the root width less the two 16-unit margins, clamped to 240–560. For example,
        // root width 500 gives 468, and 1000 gives 560. With a page height of 600, the drawer max
        // height is 568 and the scroll max height is 474. The scroll floor of 60 keeps the list
        // usable on very short pages.
        void PinHeight()
        {
            const double inset = 32;
            drawer.Width = Math.Min(560, Math.Max(240, ownerGrid.ActualWidth - inset));
            drawer.MaxHeight = Math.Max(120, page.ActualHeight - inset);
            scroll.MaxHeight = Math.Max(60, page.ActualHeight - 126);
        }

        void Close()
        {
            overlay.Visibility = Visibility.Collapsed;
            page.IsEnabled = true;
            gear.Focus();
        }

        void Open()
        {
            // Sizes are recomputed before showing, because SizeChanged may not have fired since
            // the last open. The page is disabled so it takes no clicks or keyboard focus behind
            // the scrim.
            PinHeight();
            overlay.Visibility = Visibility.Visible;
            page.IsEnabled = false;
            close.Focus();
        }

        gear.Click += (_, _) => (overlay.Visibility == Visibility.Visible ? (Action)Close : Open)();
        close.Click += (_, _) => Close();
        ((Border)overlay.Children[0]).MouseLeftButtonDown += (_, _) => Close();
        // PreviewKeyDown tunnels from root before any child sees the key, so Escape closes the
        // drawer even when a focused control would otherwise consume it.
        root.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape && overlay.Visibility == Visibility.Visible)
            {
                Close();
                e.Handled = true;
            }
        };
        ownerGrid.SizeChanged += (_, _) => PinHeight();
        // Closing when the root is hidden prevents the page from staying disabled the next time
        // the window is shown.
        root.IsVisibleChanged += (_, _) =>
        {
            if (!root.IsVisible && overlay.Visibility == Visibility.Visible)
            {
                Close();
            }
        };

        overlay.Children.Add(drawer);
        root.Children.Add(overlay);
        // Cycle keeps Tab navigation wrapping inside the drawer instead of leaving it while it is
        // open.
        KeyboardNavigation.SetTabNavigation(drawer, KeyboardNavigationMode.Cycle);
        return Open;
    }

    private static FrameworkElement Gear()
    {
        var canvas = new Canvas { Width = 24, Height = 24 };
        canvas.Children.Add(new Path
        {
            Data = Geometry.Parse("M10,2 L14,2 14.7,5 17,6.3 20,5.4 22,8.8 19.8,11 19.8,13 22,15.2 20,18.6 17,17.7 14.7,19 14,22 10,22 9.3,19 7,17.7 4,18.6 2,15.2 4.2,13 4.2,11 2,8.8 4,5.4 7,6.3 9.3,5 Z M15.5,12 A3.5,3.5 0 1 1 8.5,12 A3.5,3.5 0 1 1 15.5,12"),
            Stroke = Paint("#006FFF"),
            StrokeThickness = 1.7,
            StrokeLineJoin = PenLineJoin.Round
        });
        return new Viewbox { Width = 22, Height = 22, Child = canvas };
    }

    /// <summary>
    /// BrushConverter accepts hex colour strings, including #AARRGGBB forms such as the scrim
    /// colour. An unparsable string throws rather than returning a default.
    /// </summary>
    private static Brush Paint(string value) =>
        (Brush)new BrushConverter().ConvertFromString(value)!;
}
