/*
 * Builds the agent's window content as a three-row grid with a header bar, a scrolling stack of
 * the given views and a footer. If the first view holds a Border wrapping a DockPanel, that
 * caption is moved out of the view into the header's right side beside an icon. The navigate
 * callback returned through the out parameter scrolls a view into sight by its index.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZennoRio.Security.UI;
namespace ZennoRio.Security.Agent.Desktop;
internal static class AgentLightShell
{
public static FrameworkElement Create(out Action<int> navigate,params StackPanel[] views)
{
 var root=new Grid{Background=new LinearGradientBrush(Color.FromRgb(244,248,253),Color.FromRgb(250,252,255),90)};
 // Header and footer rows size to their content, and the middle star row takes the remaining
 // height.
 root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
 root.RowDefinitions.Add(new RowDefinition());
 root.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
 var top=new DockPanel{LastChildFill=true};
 var brand=new StackPanel{Orientation=Orientation.Horizontal};
 var logoPath=Path.Combine(AppContext.BaseDirectory,"ZennoRio.png");
 brand.Children.Add(new Image{Source=new BitmapImage(new Uri(logoPath)),Width=38,Height=38,Margin=new Thickness(0,0,12,0)});
 var names=new StackPanel{VerticalAlignment=VerticalAlignment.Center};
 var title=CockpitElements.Text("ZennoRio Security Agent",25,true,"#172640");
 title.FontSize=12.5;
 names.Children.Add(title);
 brand.Children.Add(names);
 var ver=CockpitElements.Text("v"+typeof(AgentLightShell).Assembly.GetName().Version?.ToString(3),12,false,"#6B7D93");
 // With LastChildFill, brand is added last so it fills the space left of the right-docked label.
 ver.VerticalAlignment=VerticalAlignment.Center; ver.Visibility=Visibility.Collapsed; DockPanel.SetDock(ver,Dock.Right); top.Children.Add(ver);top.Children.Add(brand);
 var firstPage=views.FirstOrDefault();
 var caption=firstPage?.Children.OfType<Border>().FirstOrDefault(b=>b.Child is DockPanel);
 if(firstPage!=null&&caption!=null)
 {
  // A WPF element can have only one parent, so the caption must leave the view before joining the
  // header.
  firstPage.Children.Remove(caption);
  caption.Padding=new Thickness(0);
  caption.Margin=new Thickness(20,0,25,0);
  caption.BorderThickness=new Thickness(0);
  caption.Background=Brushes.Transparent;
  caption.VerticalAlignment=VerticalAlignment.Center;
  DockPanel.SetDock(caption,Dock.Right);
  var screen=new StackPanel{Orientation=Orientation.Horizontal,VerticalAlignment=VerticalAlignment.Center};
  screen.Children.Add(CockpitElements.Icon(8,24));
  screen.Children.Add(caption);
  DockPanel.SetDock(screen,Dock.Right);
  // Inserting before the last child keeps brand as the filling child, so screen docks right, just
  // left of the version label.
  top.Children.Insert(top.Children.Count-1,screen);
 }
 root.Children.Add(new Border{Child=top,Height=66,Background=new LinearGradientBrush(Color.FromRgb(251,253,255),Color.FromRgb(241,248,255),0),BorderBrush=CockpitElements.Paint("#DEE7F0"),BorderThickness=new Thickness(0,0,0,1),Padding=new Thickness(26,10,26,10)});
 var pages=new StackPanel{MaxWidth=1505,HorizontalAlignment=HorizontalAlignment.Stretch};
 foreach(var view in views)pages.Children.Add(view);
 // Disabling horizontal scrolling limits the pages to the viewport width, capped at 1505 by
 // MaxWidth.
 var scroll=new ScrollViewer{Content=pages,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled};
 Grid.SetRow(scroll,1);root.Children.Add(scroll);
 // Indices at or past views.Length are ignored.
 navigate=i=>{if(views.Length>i)views[i].BringIntoView();};
 var footer=new DockPanel();
 var footerText=CockpitElements.Text("Podrška: 000 000 0000  ·  support@helpdesk.example",12,false,"#000000");
 // The right-docked text is added first so the slogan fills the left.
 DockPanel.SetDock(footerText,Dock.Right); footer.Children.Add(footerText);footer.Children.Add(CockpitElements.Text("ZennoRio  ·  Sigurniji ljudi. Stabilniji biznis.",11,false,"#6B7D93"));
 var bottomBorder=new Border{Child=footer,Padding=new Thickness(24,10,24,10),Background=Brushes.White,BorderBrush=CockpitElements.Paint("#DEE7F0"),BorderThickness=new Thickness(0,1,0,0)};
 Grid.SetRow(bottomBorder,2);root.Children.Add(bottomBorder);
 return root;
}
}
