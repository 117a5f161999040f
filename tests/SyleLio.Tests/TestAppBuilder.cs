using Avalonia;
using Avalonia.Headless;
using Xunit;

[assembly: AvaloniaTestApplication(typeof(SyleLio.Tests.TestAppBuilder))]
// The tests set process-wide environment variables (HOME, XDG_DATA_HOME, MELMETO_APP).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SyleLio.Tests;

public class TestAppBuilder
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
