// Stands in for the XAML compiler's output (App.g.i.cs) where that compiler can't run (Linux):
// src/Directory.Build.targets compiles this file instead of App.xaml off Windows.
namespace GoodRDP;

public partial class App
{
    void InitializeComponent() { }
}
