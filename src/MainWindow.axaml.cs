/*
 * Drives a two-step window: sign in through the browser against the portal, then start an external
 * app and hand it the signed-in user. SignIn_Click stores the user in a field that Launch_Click
 * later serializes. Both handlers set view model flags that switch the panels and enable the
 * buttons.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SyleLio.Data;

namespace SyleLio;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared by every window and every sign-in.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    /// <summary>
    /// The portal's address, from the setting MELMETO_PORTAL.
    /// </summary>
    private static readonly string PortalUri =
        Environment.GetEnvironmentVariable("MELMETO_PORTAL") ?? "http://localhost:5080";

    private User? user;

    public MainWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Assumes DataContext is a MainWindowViewModel before any click; otherwise the cast throws.
    /// </summary>
    private MainWindowViewModel ViewModel => (MainWindowViewModel)DataContext!;

    private async void SignIn_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel.IsLoggingIn = true;
        ViewModel.LoginProgress = "Waiting for browser sign-in…";

        try
        {
            user = await new BrowserLogin(HttpClient, PortalUri)
                .SignInAsync(uri => Launcher.LaunchUriAsync(uri), CancellationToken.None);
        }
        catch (BrowserLoginException ex)
        {
            // A failed sign-in returns before the panels are switched, so the window stays in the
            // login state with the message shown, and the finally block still clears IsLoggingIn.
            ViewModel.LoginProgress = ex.Message;
            return;
        }
        finally
        {
            ViewModel.IsLoggingIn = false;
        }

        ViewModel.LicenseInformation = $"Signed in as {user.Name} <{user.Email}>\nOrganization: {user.OrganizationId}";
        ViewModel.AllowLaunch = true;
        ViewModel.MainWindowStateLogin = false;
        ViewModel.MainWindowStateLaunch = true;
    }

    private async void Launch_Click(object? sender, RoutedEventArgs e)
    {
        ViewModel.AllowLaunch = false;
        ViewModel.LaunchProgress = "Launching app";

        try
        {
            // The app's path comes from the setting MELMETO_APP.
            using var app = Process.Start(Environment.GetEnvironmentVariable("MELMETO_APP") ?? string.Empty)!;
            // The user goes out as JSON built from the source-generated metadata for User; when
            // the program holds no endpoint, nothing is sent.
            Program.DualFileEndpoint?.Send(JsonSerializer.Serialize(user!, AppJsonSerializerContext.Default.User));
            // Awaiting the exit keeps the Launch button disabled for as long as the started app
            // runs.
            await app.WaitForExitAsync();
        }
        catch (Exception ex)
        {
            ViewModel.LaunchProgress = ex.Message;
        }

        ViewModel.AllowLaunch = true;
    }
}
