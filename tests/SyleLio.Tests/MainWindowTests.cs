using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Xunit;

namespace SyleLio.Tests;

public class MainWindowTests
{
    private static MainWindow Open(MainWindowViewModel viewModel)
    {
        var window = new MainWindow { DataContext = viewModel };
        window.Show();
        return window;
    }

    private static void Click(MainWindow window, string button) =>
        window.FindControl<Button>(button)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Runs the UI thread's jobs until the condition holds, for ten seconds at most.
    /// </summary>
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition() && waited < 10_000; waited += 20)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Assert.True(condition());
    }

    [AvaloniaFact]
    public void Opens_in_the_sign_in_state()
    {
        var window = Open(new MainWindowViewModel());

        Assert.True(window.FindControl<StackPanel>("LoginPanel")!.IsVisible);
        Assert.False(window.FindControl<StackPanel>("LaunchPanel")!.IsVisible);
        Assert.Equal("Sign in", window.FindControl<Button>("SignInButton")!.Content);
    }

    [AvaloniaFact]
    public async Task Sign_in_without_a_browser_shows_why_and_can_be_clicked_again()
    {
        // The headless platform has no launcher, so the browser can't be opened.
        var viewModel = new MainWindowViewModel();
        var window = Open(viewModel);

        Click(window, "SignInButton");

        await Until(() => !viewModel.IsLoggingIn);
        Assert.Equal("Could not open the browser. Please try again.", viewModel.LoginProgress);
        Assert.True(window.FindControl<Button>("SignInButton")!.IsEnabled);
        Assert.True(viewModel.MainWindowStateLogin);
    }
}
