using System.Windows;

namespace ZennoRio.Security.Scanner;

/// <summary>
/// Attached visuals of the scanner's inputs: Glyph is the outline path drawn in a text box.
/// </summary>
internal static class ScannerVisual
{
    internal static readonly DependencyProperty GlyphProperty = DependencyProperty.RegisterAttached("Glyph", typeof(string), typeof(ScannerVisual));
}
