/*
 * Checks LocalEngineLauncher.EnsureRunningAsync against an HttpListener that plays a COEIROINK
 * engine on port 50032 and records every requested path.
 */
using System.Net;
using TelephonyVoiceStudio.Speech;
using Xunit;

namespace TelephonyVoiceStudio.Tests;

public class LocalEngineLauncherTests
{
    [Fact]
    public async Task EnsureRunning_ReportsAnEngineThatAlreadyAnswersAndLeavesOtherEndpointsAlone()
    {
        // Stands in for a COEIROINK engine the user started on its own port.
        using var engine = new HttpListener();
        engine.Prefixes.Add("http://127.0.0.1:50032/");
        engine.Start();
        var paths = new List<string>();
        // Answers every request with 200 in the background while the listener runs. The paths list
        // is locked because the test thread reads it.
        _ = Task.Run(async () =>
        {
            while (engine.IsListening)
            {
                var context = await engine.GetContextAsync();
                lock (paths) paths.Add(context.Request.Url!.AbsolutePath);
                context.Response.StatusCode = 200;
                context.Response.Close();
            }
        });
        using var launcher = new LocalEngineLauncher();

        // An engine that already answers counts as running.
        Assert.True(await launcher.EnsureRunningAsync("coeiroink", "http://127.0.0.1:50032/", null, CancellationToken.None));
        // Nothing listens on this port, so false is expected.
        Assert.False(await launcher.EnsureRunningAsync("coeiroink", "http://127.0.0.1:50099", null, CancellationToken.None));
        Assert.False(await launcher.EnsureRunningAsync("voicevox", "http://127.0.0.1:50021", null, CancellationToken.None));
        // Exactly one request reached the listener: the COEIROINK check of /v1/speakers.
        lock (paths) Assert.Equal(["/v1/speakers"], paths);
    }
}
