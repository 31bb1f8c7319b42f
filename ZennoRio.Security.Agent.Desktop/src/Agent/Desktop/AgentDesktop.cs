/*
 * Builds the agent's WPF desktop window and, in tray mode, a Windows Forms notification-area icon
 * that show endpoint status, network-monitoring options and device enrollment. The constructor
 * assembles everything up front. It draws the three status icons, parses a style dictionary, fills
 * a main stack, then moves the buttons, the checkbox and two disclaimer texts into a separate
 * settings panel before handing both to the shell and settings builders. The tray flag picks the
 * mode. Without it, the window carries onboarding, the network preference controls and
 * company-code recovery, and closing it exits the app. With it, a tray menu appears, setup is
 * relaunched elevated, and closing only hides the window. A 5-second timer and every Show call
 * both invoke Refresh, and Dispose releases the timer, tray icon and status icons.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZennoRio.SecurityCheck.Collectors.Inventory;
using System.IO;
using System.Windows.Forms;
using System.Windows.Markup;
using Application = System.Windows.Application;
using Panel = System.Windows.Controls.Panel;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using Color = System.Windows.Media.Color;
using Brushes = System.Windows.Media.Brushes;
using Icon = System.Drawing.Icon;

namespace ZennoRio.Security.Agent.Desktop;

/// <summary>Lokalni Security Agent prozor i tray ikonica.</summary>
internal sealed partial class AgentDesktop : IDisposable
{
    readonly Application app;
    /// <summary>
    /// Null in window mode because only the tray branch of the constructor creates it, so Dispose
    /// checks it before use.
    /// </summary>
    readonly NotifyIcon? icon;
    /// <summary>
    /// Three fixed status icons are drawn once in the constructor and disposed in Dispose; the tray
    /// icon starts with the green one.
    /// </summary>
    readonly Icon green;
    readonly Icon yellow;
    readonly Icon red;
    /// <summary>
    /// Created on the constructing thread, so its Tick runs on that window's dispatcher and the
    /// refresh handler can touch controls directly.
    /// </summary>
    readonly DispatcherTimer timer;
    readonly Window window;
    readonly TextBlock connection;
    readonly TextBlock status;
    readonly StackPanel protections;
    readonly StackPanel collectorStatuses;
    readonly List<EndpointMeters> meterHistory = [];
    /// <summary>
    /// Set at the end of the constructor to a delegate that ignores its page number and always
    /// opens the settings view.
    /// </summary>
    private Action<int>? navigate;
    private string? lastCockpitSnapshot;
    private readonly TextBlock endpointHeader;
    private readonly Border cockpit;
    private readonly StackPanel associationPanel;
    private readonly TextBox code;
    private readonly Button enroll;
    private bool polling;
    /// <summary>
    /// Set by the onboarding view's state callback; true while that view reports an enrollment in
    /// progress.
    /// </summary>
    private bool enrolling;
    /// <summary>
    /// Receives whatever message the onboarding view reports through its first callback.
    /// </summary>
    private string? enrollmentMessage;
    /// <summary>
    /// Stamped with the UTC time when enrollment switches on; it is not cleared when enrollment
    /// switches off.
    /// </summary>
    private DateTimeOffset? enrollmentStarted;
    /// <summary>
    /// Only assigned in window mode, so it stays null for the tray instance.
    /// </summary>
    private Func<Task>? recoverCompanyCode;
    private readonly TextBlock networkStatus;
    /// <summary>
    /// Needed because Bitmap.GetHicon returns an unmanaged icon handle that .NET does not free on
    /// its own.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
    /// <summary>
    /// Stvara ZennoRio znak preko zelene, žute ili crvene statusne tačke za Windows system tray.
    /// </summary>
    static Icon StatusIcon(System.Drawing.Color color)
    {
        // 32×32 matches the size at which the logo is loaded and drawn, so the logo fills the
        // whole canvas.
        using var bitmap = new System.Drawing.Bitmap(32, 32);
        using var g = System.Drawing.Graphics.FromImage(bitmap);
        // Clearing to transparent keeps the areas outside the logo see-through in the tray.
        g.Clear(System.Drawing.Color.Transparent);
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using var dot = new System.Drawing.SolidBrush(color);
        // Loaded from the application's base directory, so a missing .ico file makes the
        // constructor fail on its first StatusIcon call.
        using var logo = new Icon(Path.Combine(AppContext.BaseDirectory, "ZennoRio.ico"), 32, 32);
        g.DrawIcon(logo, new System.Drawing.Rectangle(0, 0, 32, 32));
        // A 12×12 disc at (20,20) and the 8×8 dot at (22,22) share the centre (26,26), so the
        // darker disc shows as a 2-pixel ring around the coloured dot in the bottom-right corner.
        using (var holeBrush = new System.Drawing.SolidBrush(System.Drawing.Color.FromArgb(7,17,43))) g.FillEllipse(holeBrush,20,20,12,12);
        // Discord-like presence: a saturated dot without a heavy contour.
        // It stays small on wide notifications and does not obscure the ZennoRio symbol.
        g.FillEllipse(dot,22,22,8,8);
        // GetHicon allocates a native handle. Icon.FromHandle does not take ownership of it, so
        // the icon is cloned into an independent copy and the handle is destroyed in finally even
        // if cloning throws.
        var h = bitmap.GetHicon();
        try { using var icon = System.Drawing.Icon.FromHandle(h); return (Icon)icon.Clone(); }
        finally { DestroyIcon(h); }
    }

    /// <summary>
    /// Kreira Agent prozor, periodični status timer i tray ikonicu.
    /// </summary>
    public AgentDesktop(Application app, bool tray,
        bool showWindow = true)
    {
        this.app = app;
        // Each call redraws the logo with a different dot colour; all three are kept for the tray
        // icon and released in Dispose.
        green = StatusIcon(System.Drawing.Color.LimeGreen);
        yellow = StatusIcon(System.Drawing.Color.Gold);
        red = StatusIcon(System.Drawing.Color.Crimson);
        // Tick fires every 5 seconds after Start. The handler returns at its first await, so the
        // interval does not wait for the previous refresh to finish.
        timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
        // Size is capped both by fixed maxima and by the work area minus 30. On a 1366-wide work
        // area the width becomes 1336, and on an 800-wide one Min gives 770 but MinWidth raises it
        // to 900.
        window = new Window
        {
            Title = "ZennoRio Agent",
            Icon = BitmapFrame.Create(new Uri(Path.Combine(AppContext.BaseDirectory,"ZennoRio.ico"))),
            Width = Math.Min(1440,SystemParameters.WorkArea.Width-30),
            Height = Math.Min(940,SystemParameters.WorkArea.Height-30),MinWidth=900,MinHeight=640,WindowStartupLocation=WindowStartupLocation.CenterScreen,Background=new SolidColorBrush(Color.FromRgb(246,249,252))
        };
        // Parses implicit styles at runtime for Button, TextBox, ComboBox and Expander, so every
        // such control in the window gets them. The InputBorder and InputFocus brushes must stay
        // above the ComboBox style because StaticResource cannot look ahead in the dictionary.
        // Malformed markup throws here and stops construction.
        window.Resources.MergedDictionaries.Add((ResourceDictionary)XamlReader.Parse("<ResourceDictionary xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml'>\n<Style TargetType='{x:Type Button}'><Setter Property='Background' Value='White'/><Setter Property='HorizontalAlignment' Value='Left'/><Setter Property='MinWidth' Value='180'/><Setter Property='FontSize' Value='12'/><Setter Property='Foreground' Value='#172640'/><Setter Property='FontWeight' Value='SemiBold'/><Setter Property='BorderBrush' Value='#DDE6EF'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='17,10'/><Setter Property='Cursor' Value='Hand'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type Button}'><Border x:Name='Shell' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='12' Padding='{TemplateBinding Padding}'><ContentPresenter HorizontalAlignment='{TemplateBinding HorizontalContentAlignment}' VerticalAlignment='Center'/></Border><ControlTemplate.Triggers><Trigger Property='IsMouseOver' Value='True'><Setter TargetName='Shell' Property='Opacity' Value='.84'/></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Shell' Property='Opacity' Value='.55'/></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\n<Style TargetType='{x:Type TextBox}'><Setter Property='Background' Value='White'/><Setter Property='Foreground' Value='#172640'/><Setter Property='BorderBrush' Value='#CBD8E4'/><Setter Property='BorderThickness' Value='1'/><Setter Property='Padding' Value='11,7'/><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='{x:Type TextBox}'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='12'><ScrollViewer x:Name='PART_ContentHost' Margin='{TemplateBinding Padding}'/></Border></ControlTemplate></Setter.Value></Setter></Style>\n<SolidColorBrush x:Key='InputBorder' Color='#DCE5EE'/><SolidColorBrush x:Key='InputFocus' Color='#799EBC'/><Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='ComboBox'>\n   <Setter Property='MinHeight' Value='36' /><Setter Property='Margin' Value='0,4,0,9' /><Setter Property='Background' Value='White' /><Setter Property='BorderBrush' Value='{StaticResource InputBorder}' /><Setter Property='BorderThickness' Value='1' /><Setter Property='MaxDropDownHeight' Value='280' />\n   <Setter Property='Template'><Setter.Value><ControlTemplate TargetType='ComboBox'><Grid><Border x:Name='Frame' Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='11'><Grid><ContentPresenter x:Name='ContentSite' Margin='13,0,42,0' VerticalAlignment='Center' Content='{TemplateBinding SelectionBoxItem}' ContentTemplate='{TemplateBinding SelectionBoxItemTemplate}' ContentStringFormat='{TemplateBinding SelectionBoxItemStringFormat}' IsHitTestVisible='False' /><TextBox x:Name='PART_EditableTextBox' Style='{x:Null}' Margin='12,0,42,0' Padding='0' BorderThickness='0' Background='Transparent' VerticalContentAlignment='Center' Visibility='Hidden' Text='{Binding Text,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay,UpdateSourceTrigger=PropertyChanged}' /><ToggleButton x:Name='DropDownToggle' Focusable='False' HorizontalAlignment='Stretch' Background='Transparent' BorderThickness='0' IsChecked='{Binding IsDropDownOpen,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}' ClickMode='Press'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border Background='Transparent'><Path Data='M 0 0 L 5 5 L 10 0' Stroke='#617086' StrokeThickness='1.6' HorizontalAlignment='Right' Margin='0,0,15,0' VerticalAlignment='Center' /></Border></ControlTemplate></ToggleButton.Template></ToggleButton></Grid></Border><Popup x:Name='Popup' Placement='Bottom' IsOpen='{TemplateBinding IsDropDownOpen}' AllowsTransparency='True' Focusable='False' PopupAnimation='Fade'><Grid MinWidth='{Binding ActualWidth,RelativeSource={RelativeSource TemplatedParent}}' MaxHeight='{TemplateBinding MaxDropDownHeight}'><Border Background='White' BorderBrush='{StaticResource InputBorder}' BorderThickness='1' CornerRadius='11' Padding='3' Margin='0,3,0,0'><ScrollViewer VerticalScrollBarVisibility='Auto'><StackPanel IsItemsHost='True' /></ScrollViewer></Border></Grid></Popup></Grid><ControlTemplate.Triggers><Trigger Property='IsEditable' Value='True'><Setter TargetName='ContentSite' Property='Visibility' Value='Hidden' /><Setter TargetName='PART_EditableTextBox' Property='Visibility' Value='Visible' /><Setter TargetName='DropDownToggle' Property='HorizontalAlignment' Value='Right' /><Setter TargetName='DropDownToggle' Property='Width' Value='42' /></Trigger><Trigger Property='IsKeyboardFocusWithin' Value='True'><Setter TargetName='Frame' Property='BorderBrush' Value='{StaticResource InputFocus}' /><Setter TargetName='Frame' Property='BorderThickness' Value='2' /></Trigger><Trigger Property='IsEnabled' Value='False'><Setter TargetName='Frame' Property='Background' Value='#EEF2F6' /><Setter Property='Opacity' Value='0.72' /></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter>\n  </Style>\n  <Style xmlns='http://schemas.microsoft.com/winfx/2006/xaml/presentation' xmlns:x='http://schemas.microsoft.com/winfx/2006/xaml' TargetType='Expander'><Setter Property='Margin' Value='0,0,0,13' /><Setter Property='Background' Value='White' /><Setter Property='BorderBrush' Value='#E0E8F0' /><Setter Property='BorderThickness' Value='1' /><Setter Property='Template'><Setter.Value><ControlTemplate TargetType='Expander'><Border Background='{TemplateBinding Background}' BorderBrush='{TemplateBinding BorderBrush}' BorderThickness='{TemplateBinding BorderThickness}' CornerRadius='12'><StackPanel><ToggleButton x:Name='HeaderToggle' Content='{TemplateBinding Header}' ContentTemplate='{TemplateBinding HeaderTemplate}' Foreground='{TemplateBinding Foreground}' FontWeight='SemiBold' IsChecked='{Binding IsExpanded,RelativeSource={RelativeSource TemplatedParent},Mode=TwoWay}' Background='Transparent' BorderThickness='0' Padding='18,15' HorizontalContentAlignment='Stretch'><ToggleButton.Template><ControlTemplate TargetType='ToggleButton'><Border x:Name='HeaderFrame' Background='{TemplateBinding Background}' CornerRadius='12' Padding='{TemplateBinding Padding}'><Grid><ContentPresenter Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}' VerticalAlignment='Center' /><TextBlock x:Name='Glyph' Text='+' HorizontalAlignment='Right' FontSize='22' FontWeight='SemiBold' Foreground='#617086' /></Grid></Border><ControlTemplate.Triggers><Trigger Property='IsChecked' Value='True'><Setter TargetName='Glyph' Property='Text' Value='−' /><Setter TargetName='HeaderFrame' Property='Background' Value='#F1F5FA' /></Trigger></ControlTemplate.Triggers></ControlTemplate></ToggleButton.Template></ToggleButton><ContentPresenter x:Name='Body' Content='{TemplateBinding Content}' ContentTemplate='{TemplateBinding ContentTemplate}' Visibility='Collapsed' Margin='20,4,20,20' /></StackPanel></Border><ControlTemplate.Triggers><Trigger Property='IsExpanded' Value='True'><Setter TargetName='Body' Property='Visibility' Value='Visible' /></Trigger></ControlTemplate.Triggers></ControlTemplate></Setter.Value></Setter></Style>\n \n</ResourceDictionary>"));
        // The font list falls back to the second family when the first is not installed; layout
        // rounding and Display text mode keep edges and small text pixel-aligned.
        window.FontFamily=new System.Windows.Media.FontFamily("Segoe UI Variable, Segoe UI");window.FontSize=13;window.UseLayoutRounding=true;
        window.Foreground=new SolidColorBrush(Color.FromRgb(23,38,64));TextOptions.SetTextFormattingMode(window,TextFormattingMode.Display);
        var stack = new StackPanel { Margin = new Thickness(12,0,12,0) ,};
        var header = new StackPanel {Margin=new Thickness(0,0,0,20),};
        // Hidden until something makes it visible; it is docked right in the header bar.
        connection = new TextBlock { FontSize = 12, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0,12,0,0),Visibility=Visibility.Collapsed };
        endpointHeader = new TextBlock{FontSize=17,Foreground=Brushes.Black,FontWeight=FontWeights.Bold,Margin=new Thickness(0),LineHeight=20};
        collectorStatuses = new StackPanel { Margin = new Thickness(0,12,0,12) };
        associationPanel = new StackPanel();
        // MaxLength limits typed input to eight characters.
        code = new TextBox { MaxLength = 8, FontSize = 21, Padding = new Thickness(9), Width = 240, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        enroll = new Button { Content = "POVEŽI UREĐAJ", Padding = new Thickness(12), Margin = new Thickness(0,12,0,0), Background = new SolidColorBrush(Color.FromRgb(174,239,69)) };
        var compactHeaderBar=new DockPanel();
        // The DockPanel fills the remaining space with its last child, so connection goes in first
        // on the right and endpointHeader, added last, takes the rest.
        DockPanel.SetDock(connection,Dock.Right);
        compactHeaderBar.Children.Add(connection);
        endpointHeader.Margin=new Thickness(0);
        endpointHeader.VerticalAlignment=VerticalAlignment.Center;
        compactHeaderBar.Children.Add(endpointHeader);
        stack.Children.Add(new Border { Child = compactHeaderBar,Padding=new Thickness(14,10,14,10),Background=Brushes.White,CornerRadius=new CornerRadius(8),BorderBrush=new SolidColorBrush(Color.FromRgb(220,229,242)),BorderThickness=new Thickness(1),Margin=new Thickness(0,0,0,18) });
        header.Children.Add(new TextBlock{Text="Vaš računar. Sve na jednom mestu.",FontSize=26,FontWeight=FontWeights.Bold,Foreground=new SolidColorBrush(Color.FromRgb(23,43,67)),Margin=new Thickness(0,10,0,8)});
        header.Children.Add(new TextBlock{Text="Uvid u stanje sistema, bezbednosti i mrežne aktivnosti – sve na jednom mestu.",FontSize=16,Foreground=new SolidColorBrush(Color.FromRgb(83,102,124))});
        stack.Children.Add(header);
        var companyCodeCaption = new TextBlock { FontSize = 17, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12), Visibility = Visibility.Collapsed };
        // The association panel and company-code caption only exist in window mode; the tray
        // instance never shows onboarding.
        if (!tray)
        {
            stack.Children.Add(associationPanel);
            stack.Children.Add(companyCodeCaption);
        }
        status = new TextBlock { Text = "Provera Agent servisa…", TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(17,36,60)), Margin = new Thickness(0,15,0,15) };
        protections = new StackPanel { Margin = new Thickness(0,12,0,12) };
        // The cockpit view is built from null inputs and the current UTC time and stays collapsed
        // until something makes it visible.
        cockpit=new Border{Visibility=Visibility.Collapsed,Child=AgentCockpitView.Create(null,DateTimeOffset.UtcNow,null,null,null)};
        stack.Children.Add(cockpit);
        // Insertion order sets the vertical layout. status, protections and networkStatus are
        // placed here, and two of them are moved to the settings panel further down.
        stack.Children.Add(status);
        stack.Children.Add(protections);
        networkStatus=new TextBlock{Text="NADZOR MREŽE · Čekamo podatke servisa",Foreground=new SolidColorBrush(Color.FromRgb(17,36,60)),TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,10,0,10)};
        stack.Children.Add(networkStatus);
        if(!tray)
        {
            var sources=new Button{Content="DODATNI IZVORI PODATAKA",Padding=new Thickness(12),Margin=new Thickness(0,6,0,12)};
            // Opens the integration dialog owned by this window, so it stays in front of it.
            sources.Click+=(_,_)=>ZennoRio.Security.LocalUI.LocalIntegrationDialog.Show(window,true);stack.Children.Add(sources);
            // The checkbox starts from the saved network-monitoring preference.
            var permission = new CheckBox{Content="Dozvoli nadzor mreže na ovom računaru",IsChecked=NetworkMonitoringPreference.Allowed(),Foreground=new SolidColorBrush(Color.FromRgb(17,36,60)),Margin=new Thickness(0,6,0,6)};stack.Children.Add(permission);
            var save=new Button{Content="SAČUVAJ OPCIJU MREŽE",Padding=new Thickness(12),Margin=new Thickness(0,6,0,12)};
            // Saves the checked state, treating an indeterminate null as false. Success replaces
            // the network status text, and any exception shows a message box instead of
            // propagating.
            save.Click+=(_,_)=>{try{NetworkMonitoringPreference.Save(permission.IsChecked.GetValueOrDefault());networkStatus.Text="Opcija je sačuvana. Servis preuzima promenu najkasnije za minut. Cloud odobrenje i mrežni opseg ostaju obavezni.";}catch{System.Windows.MessageBox.Show("Opcija nije sačuvana. Proverite administratorski pristup i instalaciju servisa.");}};stack.Children.Add(save);
        }
        else
        {
            // Tray user instance cannot escalate the service process. It delegates
            // network scope/preferences to the elevated setup process.
            var manage=new Button{Content="POVEZIVANJE I OPCIJE NADZORA",Padding=new Thickness(12),Margin=new Thickness(0,6,0,12)};
            // Relaunches this executable with --setup through the shell's runas verb, which
            // requests elevation and requires UseShellExecute. A declined elevation prompt or a
            // failed start lands in the catch and only shows a message.
            manage.Click += (_, _) => { try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Environment.ProcessPath!,"--setup"){UseShellExecute=true,Verb="runas"});}catch{System.Windows.MessageBox.Show("Administratorsko podešavanje nije otvoreno.");}};stack.Children.Add(manage);
        }
        // The start of this text is matched in the prefix check further down that moves items into
        // settings, so rewording it without updating that check keeps it on the main page.
        stack.Children.Add(new TextBlock{Text="Mreža se nadzire samo uz Cloud odobrenje i definisan poslovni opseg. Isključivanje ove opcije ne zaustavlja nadzor samog računara.",Foreground=new SolidColorBrush(Color.FromRgb(83,102,124)),TextWrapping=TextWrapping.Wrap});
        if (!tray)
        {
            // The onboarding view gets four callbacks: one stores its message, Refresh redraws the
            // window, one tracks the enrolling flag, and one shows the returned company code in
            // the caption.
            associationPanel.Children.Add(AgentOnboardingView.Create(message => enrollmentMessage = message, Refresh, state => {
                enrolling = state;
                if (state) { enrollmentStarted = DateTimeOffset.UtcNow; }
            }, value => { companyCodeCaption.Text = "Kod firme: " + value + " · za povezivanje sledećih računara"; companyCodeCaption.Visibility = Visibility.Visible; }));
            // Captured by the closure below, so these survive between calls and belong to that
            // single delegate.
            bool recovered = false;
            DateTimeOffset nextAttempt = DateTimeOffset.MinValue;
            recoverCompanyCode = async () =>
            {
                // nextAttempt starts at MinValue, so the first call proceeds. A call at t=0 sets
                // the next allowed attempt to t=30, and a call at t=10 returns at once.
                if (recovered || DateTimeOffset.UtcNow < nextAttempt) return;
                // The window is advanced before the await, so calls that overlap a pending request
                // are rejected as well.
                nextAttempt = DateTimeOffset.UtcNow.AddSeconds(30);
                try
                {
                    var result = await Program.Associate(new CompanyAssociationInput("", "", false, false, null, null, null, true));
                    // Only an ENROLLED result with a non-null code counts. Anything else leaves
                    // recovered false, and another try is allowed after 30 seconds.
                    if (result.Status == "ENROLLED" && result.CompanyCode is not null)
                    {
                        companyCodeCaption.Text = "Kod firme: " + result.CompanyCode + " · za povezivanje sledećih računara";
                        companyCodeCaption.Visibility = Visibility.Visible;
                        recovered = true;
                    }
                }
                catch { }
            };
        }
        else
        {
            // Visible from creation with the green icon; the same three icon objects are reused
            // rather than redrawn.
            icon = new NotifyIcon { Visible = true, Text = "ZennoRio · Provera", Icon = green };
            var m = new ContextMenuStrip();
            // Most menu entries open the window and leave the detail to the window's own content.
            m.Items.Add("ZennoRio Security Agent", null, (_, _) => Show());
            m.Items.Add("Status", null, (_, _) => Show());
            m.Items.Add("Posljednji kontakt", null, (_, _) => Show());
            m.Items.Add("Posljednja sigurnosna provera", null, (_, _) => Show());
            m.Items.Add("Verzija " + AgentVersion.Current, null, (_, _) => Show());
            m.Items.Add("O programu", null, (_, _) => Show());
            // Shows the support contact and the running version in a message box instead of
            // opening the window.
            m.Items.Add("Podrška: podrska@vendor.example", null, (_, _) => System.Windows.MessageBox.Show("ZennoRio podrška: podrska@vendor.example\nSetup/tray " + AgentVersion.Current + ". Nadzor smanjuje rizik, ali ne garantuje sprečavanje svih incidenata."));
            // Shuts down the whole WPF application, not just the tray icon.
            m.Items.Add("Izađi iz ikonice", null, (_, _) => app.Shutdown());
            icon.ContextMenuStrip = m;
            icon.DoubleClick += (_, _) => Show();
        }
        stack.Children.Add(new TextBlock{Text="Nadzor smanjuje rizik, ali ne garantuje sprečavanje svakog incidenta. Zatvaranje ovog prozora ne zaustavlja servis.",TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(83,102,124)),Margin=new Thickness(0,18,0,0)});
        // Status je uvek dostupan; dugi nadzornički ekran se otvara tek na jasan zahtev korisnika.
        stack.Children.Remove(protections);
        stack.Children.Remove(networkStatus);
        // The settings panel starts with network status, protections and collector rows, followed
        // by the moved items in their original order.
        var settingsDetails=new StackPanel();
        settingsDetails.Children.Add(networkStatus);
        settingsDetails.Children.Add(protections);settingsDetails.Children.Add(collectorStatuses);
        // ToArray takes a snapshot because removing children from a collection while enumerating
        // it would throw.
        foreach(var item in (stack.Children.Cast<UIElement>()).ToArray()){
            // Every CheckBox and Button leaves the main page, plus the two disclaimers matched by
            // their opening words. The header, cockpit and status text stay behind.
            if(item is CheckBox || item is Button || (item is TextBlock line && (line.Text.StartsWith("Mreža se nadzire") || line.Text.StartsWith("Nadzor smanjuje")))){stack.Children.Remove(item);settingsDetails.Children.Add(item);}
        }
        // The cast requires the shell builder to return a Grid and throws otherwise; the settings
        // view is then attached to that same root.
        var lightRoot=(Grid)AgentLightShell.Create(out var nav,stack);
        var openSettings=AgentSettingsPresentation.Attach(lightRoot,settingsDetails);
        // navigate discards its argument, so any page number passed to it opens the settings view.
        window.Content=lightRoot;navigate=_=>openSettings();

        // In tray mode closing is cancelled and the window only hides, so the process and timer
        // keep running and the tray can show it again. In window mode closing exits the
        // application.
        window.Closing += (_, e) => { if (tray) { e.Cancel = true; window.Hide(); } else app.Shutdown(); };
        // Each tick awaits Refresh, so the view updates on the 5-second cadence even while the
        // window is hidden.
        timer.Tick += async (_, _) => await Refresh();
        timer.Start();
        // With showWindow false the window stays hidden until a tray action or ActivateWindow
        // calls Show.
        if (showWindow) Show();
    }

    /// <summary>
    /// Gives other code a way to bring this instance's window forward, and it also triggers a
    /// refresh.
    /// </summary>
    internal void ActivateWindow() => Show();

    void Show()
    {
        window.Show();
        window.Activate();
        // Starts a refresh right away instead of waiting up to 5 seconds for the next tick; the
        // task is discarded, not awaited.
        _= Refresh();
    }

    /// <summary>
    /// Oslobađa status timer i tray resurse pre zatvaranja Agent aplikacije.
    /// </summary>
    public void Dispose()
    {
        // Stopping the timer first keeps a tick from running against resources that are being
        // disposed.
        timer.Stop();
        // Hiding before disposing removes the icon from the notification area at once. The
        // NotifyIcon goes before the Icon objects it may still display.
        if (icon is not null) { icon.Visible = false; icon.Dispose(); }
        green.Dispose(); yellow.Dispose(); red.Dispose();
    }

    /// <summary>
    /// Otvara stranicu podešavanja sa detaljima nadzora.
    /// </summary>
    private void ShowCollectorDetail()
    { navigate?.Invoke(3); }

    /// <summary>
    /// Ponovo osvežava prikaz statusa.
    /// </summary>
    private void ReloadCollectorDetail()
    { _ = Refresh(); }

    /// <summary>
    /// Dodaje jedan red u Collectors prozor sa bojom statusa i opcionalnim detaljem.
    /// </summary>
    void AddCollectorStatus(string name, string result, string? detail = null)
    {
        // Each call appends one row to the collector list and never clears it.
        var item = new StackPanel { Margin = new Thickness(0,0,0,10) };
        // Only the exact, case-sensitive results PASS, SUCCESS and ACCEPTED get the green text.
        // For example ("Disk","PASS") shows in green, while "pass" or "FAIL" shows in grey.
        item.Children.Add(new TextBlock { Text = name + " · " + AgentStatusLabels.Text(result), TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold, Foreground = result == "PASS" || result == "SUCCESS" || result == "ACCEPTED" ? new SolidColorBrush(Color.FromRgb(42,116,79)) : new SolidColorBrush(Color.FromRgb(83,102,124)) });
        // With no detail the row is a single line; otherwise a wrapped grey second line follows.
        if (detail is not null)
            item.Children.Add(new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap, Foreground = new SolidColorBrush(Color.FromRgb(83,102,124)) });
        collectorStatuses.Children.Add(item);
    }
}
