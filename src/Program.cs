/*
 * Starts the desktop app, or, when given "copy" and a process id, acts as a helper. The helper
 * waits for that process to end, copies the downloaded executable over the local one and starts
 * it. A normal start deletes the updater folder before the Avalonia lifetime begins.
 */
using Avalonia;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia.Controls.ApplicationLifetimes;

namespace SyleLio;

internal class Program
{
    public static DualFileEndpoint? DualFileEndpoint { get; private set; }

    [STAThread]
    public static void Main(string[] args)
    {
        // The using declaration disposes the endpoint when Main returns, both after a copy and
        // after the desktop lifetime ends.
        using var dualFileEndpoint = new DualFileEndpoint("MelmeToUnity", "SyleLio");

        if (!dualFileEndpoint.TryInitialize())
            return;

        // With args {"copy","4321"}, copyIndex is 0 and 1 < 2, so copy mode runs for pid 4321. A
        // trailing "copy" with no value falls through to normal startup. int.Parse throws on a
        // non-numeric value outside Copy's try.
        int copyIndex = Array.IndexOf(args, "copy");

        if (copyIndex != -1 && copyIndex + 1 < args.Length)
        {
            Copy(int.Parse(args[copyIndex + 1]));
            return;
        }

        // This is set only after the copy check, so in copy mode the static property stays null.
        DualFileEndpoint = dualFileEndpoint;

        CleanUpdater();

        BuildAvaloniaApp()
            .StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .WithInterFont()
            .LogToTrace();

    static void Copy(int pid)
    {
        try
        {
            try
            {
                using Process parentProcess = Process.GetProcessById(pid);
                // GetProcessById throws ArgumentException when no such process runs, which is
                // treated as already exited.
                parentProcess.WaitForExit();
            }
            catch (ArgumentException)
            {
                // Process has already exited :)
            }

            // For pid 4321 on Windows this copies wp4321.exe to SyleLio.exe. The target is
            // relative, so it lands in the current working directory.
            string from = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? $"wp{pid}.exe" : $"wp{pid}";
            string to = RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? "SyleLio.exe" : "SyleLio";
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            string installedPath = Path.Combine(localAppData, "melmetoupdater", from);

            // Falls back to the temp "melmeto" folder when the updater folder has no copy.
            if (!File.Exists(installedPath))
                installedPath = Path.Combine(Path.GetTempPath(), "melmeto", from);

            File.Copy(installedPath, to, true);

            // Make executable on Linux (rwxrwx---)
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
            {
                File.SetUnixFileMode(to, UnixFileMode.UserRead
                    | UnixFileMode.UserWrite
                    | UnixFileMode.UserExecute
                    | UnixFileMode.GroupRead
                    | UnixFileMode.GroupWrite
                    | UnixFileMode.GroupExecute);
            }

            // Any failure in these steps is printed and ends the helper with exit code 1.
            Process.Start(to);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
            Environment.Exit(1);
        }
    }

    /// <summary>
    /// The updater version gets cleaned up regularly, but leaving it with the desktop application has the same effect.
    /// </summary>
    static void CleanUpdater()
    {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string updaterDir = Path.Combine(localAppData, "melmetoupdater");

        if (!Directory.Exists(updaterDir))
            return;

        try
        {
            // The delete is recursive. A failure is only logged, so startup continues.
            Directory.Delete(updaterDir, true);
        }
        catch (Exception e)
        {
            Console.WriteLine(e);
        }
    }
}
