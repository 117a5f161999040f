/*
 * Loads the XAML markup, then on a desktop lifetime creates the main window with a fresh view
 * model. When the program holds a DualFileEndpoint, that window is shown and activated each time a
 * message arrives whose UTF-8 text is exactly "Show".
 */
using System.Text;
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;

namespace SyleLio;

public partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var mainWindow = new MainWindow { DataContext = new MainWindowViewModel() };
            desktop.MainWindow = mainWindow;

            // A later start asks this instance, the channel's holder, to show itself.
            if (Program.DualFileEndpoint is { } endpoint)
            {
                endpoint.MessageReceived += message =>
                {
                    // Any other text is ignored, because the comparison is exact and
                    // case-sensitive.
                    if (Encoding.UTF8.GetString(message) == "Show")
                    {
                        mainWindow.Show();
                        mainWindow.Activate();
                    }
                };
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
