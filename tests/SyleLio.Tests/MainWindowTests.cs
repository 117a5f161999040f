using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Xunit;

namespace SyleLio.Tests;

public class MainWindowTests
{
    [AvaloniaFact]
    public void Opens_in_the_sign_in_state()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel() };
        window.Show();

        Assert.True(window.FindControl<StackPanel>("LoginPanel")!.IsVisible);
        Assert.False(window.FindControl<StackPanel>("LaunchPanel")!.IsVisible);
        Assert.Equal("Sign in", window.FindControl<Button>("SignInButton")!.Content);
    }
}
