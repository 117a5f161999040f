/*
 * Drives MainWindow on the headless Avalonia platform. Each test builds a view model, shows the
 * window and raises Click on named buttons. It then polls the view model with Until, because the
 * handlers are async void and finish after the click returns. Tests cover the starting panels, a
 * sign-in whose browser can't open, and launching an existing or a missing app named by
 * MELMETO_APP.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Xunit;

using static SyleLio.Tests.TestSupport;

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
        // Still true, because a failed sign-in returns before the panels are switched.
        Assert.True(viewModel.MainWindowStateLogin);
    }

    [AvaloniaFact]
    public async Task Launch_starts_the_app_and_allows_launch_again_when_it_exits()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var app = Path.Combine(folder, "app");
        // The script only writes a mark file, so the test can see that the process ran.
        File.WriteAllText(app, $"#!/bin/sh\necho started > '{folder}/mark'\n");
        // Gives the owner read, write and execute; without the execute bit, Process.Start could
        // not run the script.
        File.SetUnixFileMode(app, (UnixFileMode)0b111_000_000);
        Environment.SetEnvironmentVariable("MELMETO_APP", app);
        // Sign-in is skipped by starting the view model in the launch state with launching
        // allowed.
        var viewModel = new MainWindowViewModel { AllowLaunch = true, MainWindowStateLogin = false, MainWindowStateLaunch = true };
        var window = Open(viewModel);

        Click(window, "LaunchButton");

        await Until(() => viewModel.AllowLaunch);
        Assert.Equal("started\n", File.ReadAllText(Path.Combine(folder, "mark")));
        // The text set before the start stays, since only a caught failure overwrites
        // LaunchProgress.
        Assert.Equal("Launching app", viewModel.LaunchProgress);
    }

    [AvaloniaFact]
    public async Task Launch_of_a_missing_app_shows_the_error_and_allows_launch_again()
    {
        Environment.SetEnvironmentVariable("MELMETO_APP", "/nonexistent/melmeto");
        var viewModel = new MainWindowViewModel { AllowLaunch = true, MainWindowStateLogin = false, MainWindowStateLaunch = true };
        var window = Open(viewModel);

        Click(window, "LaunchButton");

        await Until(() => viewModel.AllowLaunch);
        // The start failure is caught, and its message, which names the path, replaces the
        // progress text.
        Assert.Contains("/nonexistent/melmeto", viewModel.LaunchProgress);
        Assert.True(window.FindControl<Button>("LaunchButton")!.IsEnabled);
    }
}
