/*
 * Runs the built program in its copy mode as a separate dotnet process, with HOME, XDG_DATA_HOME
 * and TMPDIR redirected into a temp home. The update file is named wp plus the pid and sits in the
 * updater folder under the data home. One test checks that this file is copied into the working
 * directory as SyleLio with the expected mode and then started. The other checks that, without it,
 * the program prints the error and exits with 1.
 */
using System.Diagnostics;
using Xunit;

namespace SyleLio.Tests;

/// <summary>
/// Runs the built program as <c>SyleLio copy &lt;pid&gt;</c>, in a temp home and working directory.
/// </summary>
public class UpdateModeTests
{
    private readonly string home = Directory.CreateTempSubdirectory().FullName;
    private readonly string work = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Gives a pid whose process has already exited and been waited on.
    /// </summary>
    private static int ExitedPid()
    {
        using var exited = Process.Start("true");
        exited.WaitForExit();
        return exited.Id;
    }

    private (int ExitCode, string Output) Copy(int pid)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = work,
            RedirectStandardOutput = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "SyleLio.dll"));
        start.ArgumentList.Add("copy");
        start.ArgumentList.Add(pid.ToString());
        start.Environment["HOME"] = home;
        start.Environment["XDG_DATA_HOME"] = Path.Combine(home, "data");
        start.Environment["TMPDIR"] = Path.Combine(home, "tmp");
        using var process = Process.Start(start)!;
        // Reading all output before WaitForExit avoids a deadlock when the redirected pipe fills.
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    [Fact]
    public async Task Copies_the_update_into_the_working_directory_and_starts_it()
    {
        var pid = ExitedPid();
        var updater = Directory.CreateDirectory(Path.Combine(home, "data", "melmetoupdater")).FullName;
        var update = Path.Combine(updater, $"wp{pid}");
        File.WriteAllText(update, $"#!/bin/sh\necho updated > '{work}/mark'\n");
        File.SetUnixFileMode(update, UnixFileMode.UserRead | UnixFileMode.UserExecute);

        var (exitCode, output) = Copy(pid);

        // The output is the assertion message, so a failing exit shows what the program printed.
        Assert.True(exitCode == 0, output);
        Assert.Equal(File.ReadAllText(update), File.ReadAllText(Path.Combine(work, "SyleLio")));
        // The copy ends up readable, writable and executable by owner and group, which is more
        // than the update file's own owner read and execute.
        Assert.Equal((UnixFileMode)0b111_111_000, File.GetUnixFileMode(Path.Combine(work, "SyleLio")));
        var mark = Path.Combine(work, "mark");
        // The started update runs on its own, so the test polls for its mark file for up to ten
        // seconds.
        for (var waited = 0; !File.Exists(mark) && waited < 10_000; waited += 50)
            await Task.Delay(50);
        Assert.Equal("updated\n", File.ReadAllText(mark));
    }

    [Fact]
    public void Without_the_update_it_prints_the_error_and_exits_with_1()
    {
        var pid = ExitedPid();

        var (exitCode, output) = Copy(pid);

        Assert.Equal(1, exitCode);
        Assert.Contains($"wp{pid}", output);
        Assert.False(File.Exists(Path.Combine(work, "SyleLio")));
    }
}
