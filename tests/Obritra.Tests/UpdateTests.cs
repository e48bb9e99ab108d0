/*
 * Tests the client for the external update helper. A fake runner returns a canned exit code and
 * output for each verb, so check and download reports can be parsed and failures mapped to
 * statuses with messages. The real process runner is checked for argument validation, and the PE
 * reader is tested on copies of this assembly whose machine field is rewritten.
 */
using System.Reflection.PortableExecutable;
using Obritra.Windows.Core;

namespace Obritra.Tests;

public sealed class UpdateTests
{
    /// <summary>
    /// Records each path and verb, honors cancellation before producing output, and returns
    /// whatever the supplied function gives for the verb.
    /// </summary>
    private sealed class Runner(Func<string, UpdateHelperOutput> run) : IUpdateHelperRunner
    {
        public List<(string Path, string Verb)> Calls { get; } = [];

        public Task<UpdateHelperOutput> RunAsync(string helperPath, string verb, CancellationToken cancellationToken)
        {
            Calls.Add((helperPath, verb));
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(run(verb));
        }
    }

    [Fact]
    public async Task HelperReportsAreRead()
    {
        // The check verb gets an "available" report and any other verb gets a "downloaded" one.
        var runner = new Runner(verb => new UpdateHelperOutput(0, verb == "check"
            ? "{\"status\":\"available\",\"current\":\"0.4.0\",\"available\":\"0.5.0\"}"
            : "{\"status\":\"downloaded\",\"installer\":\"/tmp/setup.exe\"}"));
        var client = new UpdateHelperClient("/opt/obritra/rdev.exe", runner);
        var check = await client.CheckAsync(CancellationToken.None);
        Assert.Equal((UpdateStatus.Available, "0.4.0", "0.5.0"), (check.Status, check.Current, check.Available));
        var download = await client.DownloadAsync(CancellationToken.None);
        Assert.Equal((UpdateStatus.Downloaded, "/tmp/setup.exe"), (download.Status, download.Installer));
        // Both calls are recorded in order, each with the helper path given to the client.
        Assert.Equal([("/opt/obritra/rdev.exe", "check"), ("/opt/obritra/rdev.exe", "download")], runner.Calls);
    }

    /// <summary>
    /// A non-zero exit code fails even when the output is a valid report; unparsable text, an
    /// unknown status and a JSON null fail the same way, and each result must carry a message.
    /// </summary>
    [Theory]
    [InlineData(1, "{\"status\":\"current\"}", UpdateStatus.Error)]
    [InlineData(0, "not json", UpdateStatus.Error)]
    [InlineData(0, "{\"status\":\"someday\"}", UpdateStatus.Error)]
    [InlineData(0, "null", UpdateStatus.Error)]
    public async Task FailedHelpersGiveAResultWithAMessage(int exitCode, string output, UpdateStatus expected)
    {
        var result = await new UpdateHelperClient("/x", new Runner(_ => new UpdateHelperOutput(exitCode, output))).CheckAsync(CancellationToken.None);
        Assert.Equal(expected, result.Status);
        Assert.False(string.IsNullOrEmpty(result.Message));
    }

    [Fact]
    public async Task MissingHelperIsUnavailableAndCancellationIsThrown()
    {
        // A missing helper yields Unavailable with the exception's message and another exception
        // yields Error, while cancellation is expected to propagate as an exception rather than
        // come back as a result.
        var missing = await new UpdateHelperClient("/x", new Runner(_ => throw new FileNotFoundException("gone"))).CheckAsync(CancellationToken.None);
        Assert.Equal((UpdateStatus.Unavailable, "gone"), (missing.Status, missing.Message));
        var broken = await new UpdateHelperClient("/x", new Runner(_ => throw new InvalidDataException("bad"))).CheckAsync(CancellationToken.None);
        Assert.Equal(UpdateStatus.Error, broken.Status);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new UpdateHelperClient("/x", new Runner(_ => new UpdateHelperOutput(0, "{}"))).CheckAsync(new CancellationToken(true)));
    }

    [Fact]
    public async Task ProcessRunnerChecksItsArgumentsFirst()
    {
        var runner = new UpdateHelperProcessRunner();
        // An unknown verb is rejected before the path is looked at; a relative path and an
        // absolute path to no file both give FileNotFoundException.
        await Assert.ThrowsAsync<ArgumentOutOfRangeException>(() => runner.RunAsync("/nowhere/rdev.exe", "install", CancellationToken.None));
        await Assert.ThrowsAsync<FileNotFoundException>(() => runner.RunAsync("rdev.exe", "check", CancellationToken.None));
        await Assert.ThrowsAsync<FileNotFoundException>(() => runner.RunAsync("/nowhere/rdev.exe", "check", CancellationToken.None));
        // Starting an installer that does not exist, or passing no path at all, reports Failed
        // instead of throwing.
        Assert.Equal(InstallerLaunchResult.Failed, new UpdateHelperClient("/x", runner).StartInstaller("/nowhere/setup.exe"));
        Assert.Equal(InstallerLaunchResult.Failed, new UpdateHelperClient("/x", runner).StartInstaller(null));
    }

    [Theory]
    [InlineData(Machine.Amd64, "x64")]
    [InlineData(Machine.Arm64, "arm64")]
    [InlineData(Machine.I386, "x86")]
    public void PEReaderNamesTheMachine(Machine machine, string expected)
    {
        var image = ImageFor(machine);
        Assert.Equal(expected, ArchitectureIdentity.ReadNativePE(image));
        File.Delete(image);
    }

    [Fact]
    public void PEReaderRefusesOtherMachinesAndNonImages()
    {
        var image = ImageFor(Machine.ArmThumb2);
        var error = Assert.Throws<InvalidDataException>(() => ArchitectureIdentity.ReadNativePE(image));
        // An unsupported machine value gives a message starting with INSTALLATION_INVALID, and a
        // text file that merely begins with MZ is refused too.
        Assert.StartsWith("INSTALLATION_INVALID", error.Message);
        File.Delete(image);
        var text = Path.GetTempFileName();
        File.WriteAllText(text, "MZ but not really an image");
        Assert.Throws<InvalidDataException>(() => ArchitectureIdentity.ReadNativePE(text));
        File.Delete(text);
    }

    /// <summary>A copy of this test assembly with its COFF machine field set.</summary>
    private static string ImageFor(Machine machine)
    {
        var bytes = File.ReadAllBytes(typeof(UpdateTests).Assembly.Location);
        // Offset 0x3C of a PE file holds the position of the PE signature; adding 4 skips the four
        // signature bytes and lands on the two-byte Machine field of the COFF header.
        var header = BitConverter.ToInt32(bytes, 0x3C) + 4;
        BitConverter.GetBytes((ushort)machine).CopyTo(bytes, header);
        // A unique temporary name keeps theory cases from overwriting each other; each caller
        // deletes the file when done.
        var path = Path.Combine(Path.GetTempPath(), $"obritra-pe-{Guid.NewGuid():N}.dll");
        File.WriteAllBytes(path, bytes);
        return path;
    }
}
