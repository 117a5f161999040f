using Avalonia.Controls;

namespace SyleLio;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
    }
}
