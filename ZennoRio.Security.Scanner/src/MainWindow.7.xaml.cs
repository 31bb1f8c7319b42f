using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using ZennoRio.SecurityCheck.Collectors;

namespace ZennoRio.Security.Scanner;

public partial class MainWindow : Window
{
}
