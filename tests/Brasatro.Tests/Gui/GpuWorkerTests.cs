/*
 * Checks how GpuWorkerClient starts a GPU worker process. With no worker found, InitializeAsync
 * reports Unavailable and rendering returns null. With a scripted worker, the reported version and
 * gpu flag decide between Ready, Unavailable and VersionMismatch.
 */
using Brasatro.Core.ColorTransform;
using Brasatro.Core.Licensing;
using Brasatro.Gui;
using Brasatro.Tests.Imaging;

namespace Brasatro.Tests.Gui;

public sealed class GpuWorkerTests
{
    [Fact]
    public async Task No_worker_next_to_the_app_is_unavailable()
    {
        // The parameterless constructor looks for a worker beside the app, and the test expects
        // none to be there.
        await using var client = new GpuWorkerClient();

        Assert.Equal(GpuWorkerStartup.Unavailable, await client.InitializeAsync());
        Assert.False(client.IsGpuAvailable);
        // Nothing is sent anywhere: the render falls to the CPU.
        var lut = PrintLut.For(new RenderParameters(default, 0.5, 1), 0, 1);
        Assert.Null(await client.GradeAndRenderAsync("frame.bin", default, lut, 4, 4));
    }

    /// <summary>Workers written here as shell scripts, answering the hand-shake as the case says.</summary>
    [Theory]
    [InlineData("0.0.1-other", "true", GpuWorkerStartup.VersionMismatch)]
    [InlineData(null, "false", GpuWorkerStartup.Unavailable)]
    [InlineData(null, "true", GpuWorkerStartup.Ready)]
    public async Task The_hand_shake_decides_the_start(string? version, string gpu, GpuWorkerStartup expected)
    {
        // The fake worker is a /bin/sh script that needs Unix file modes, so this case returns
        // early on Windows instead of failing.
        if (OperatingSystem.IsWindows()) return;
        using var scratch = new ScratchFolder();
        var worker = Path.Combine(scratch.Path, "worker.sh");
        // The script answers the first request line with its version and the second with the gpu
        // flag, then answers every further line with an error. A null version echoes
        // BuildInfo.Version, so only the first case mismatches.
        File.WriteAllText(worker, $$"""
            #!/bin/sh
            read line
            echo '{"version":"{{version ?? BuildInfo.Version}}"}'
            read line
            echo '{"gpu":{{gpu}},"save16":false}'
            while read line; do echo '{"error":"cannot render"}'; done
            """);
        // Without the execute bit the script could not be started as a process.
        File.SetUnixFileMode(worker, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        await using var client = new GpuWorkerClient(worker);

        Assert.Equal(expected, await client.InitializeAsync());
        // WorkerVersion holds whatever the hand-shake reported, whether it matched or not.
        Assert.Equal(version ?? BuildInfo.Version, client.WorkerVersion);
        Assert.Equal(expected == GpuWorkerStartup.Ready, client.IsGpuAvailable);
    }
}
