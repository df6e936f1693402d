using System.Text.Json;
using WinRT.Interop;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.Graphics;
using Windows.UI;

namespace GoodRDP;

/// <summary>
/// A row entry that keeps its Dot and Count elements for later updates.
/// </summary>
public sealed class ListItem
{
    public string Id = "";
    public string Name = "";
    public bool IsGroup;
    public Ellipse Dot;
    public TextBlock Count;
}
