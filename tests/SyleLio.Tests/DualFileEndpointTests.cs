/*
 * Checks that a second DualFileEndpoint with the same two names fails to initialize and instead
 * delivers "Show" to the first one, which already holds the channel.
 */
using System.Text;
using Avalonia.Headless.XUnit;
using Xunit;
using static SyleLio.Tests.TestSupport;

namespace SyleLio.Tests;

public class DualFileEndpointTests
{
    [AvaloniaFact]
    public async Task A_second_start_asks_the_holder_to_show_itself()
    {
        // An empty temp XDG_DATA_HOME is set first, so the holder starts with nothing left from
        // earlier runs.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);
        using var holder = new DualFileEndpoint("MelmeToUnity", "SyleLio");
        var received = new List<string>();
        holder.MessageReceived += message => received.Add(Encoding.UTF8.GetString(message));
        Assert.True(holder.TryInitialize());

        using var second = new DualFileEndpoint("MelmeToUnity", "SyleLio");

        Assert.False(second.TryInitialize());
        // Delivery is asynchronous, so the test polls until the handler has run.
        await Until(() => received.Count > 0);
        Assert.Equal(["Show"], received);
    }
}
