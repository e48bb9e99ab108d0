using System.Diagnostics;
using System.Threading;
namespace Obritra.Windows.Core;
/// <summary>Owns one hidden Desktop Host process.</summary>
public sealed class DesktopHostProcess:IAsyncDisposable{
    readonly Process process;
    readonly LocalControlClient client;
    readonly Task stderrDrain;
    int disposed;

    DesktopHostProcess(Process process,LocalControlClient client,Task stderrDrain){
        this.process=process;
        this.client=client;
        this.stderrDrain=stderrDrain;
    }

    public LocalControlClient Client=>client;

    public static async Task<DesktopHostProcess> StartAsync(string executablePath,CancellationToken cancellationToken){
        // A fully qualified path makes the started file the same one that was checked, not one
        // resolved from the working directory.
        if(string.IsNullOrWhiteSpace(executablePath)||!Path.IsPathFullyQualified(executablePath)||!File.Exists(executablePath))
            throw new FileNotFoundException("The Obritra runtime is unavailable.");
        ArchitectureIdentity.RequireCurrentNativePE(executablePath);
        var info=new ProcessStartInfo(executablePath){
            UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,
            WorkingDirectory=Path.GetDirectoryName(executablePath)!};
        // The child gets a copy of this process's environment, so the token variable is removed
        // before start.
        info.ArgumentList.Add("desktop-host");info.Environment.Remove("RDEV_CLIENT_DEV_TOKEN");
        var child=Process.Start(info)??throw new InvalidOperationException("The Obritra runtime could not start.");
        var protocol=new LocalControlClient(child.StandardOutput.BaseStream,child.StandardInput.BaseStream);
        // stderr is read for the child's whole life so it does not block on a full pipe; the start
        // token is not passed, since it may be cancelled after the start has succeeded.
        var drain=DrainStandardErrorAsync(child.StandardError,CancellationToken.None);
        var owner=new DesktopHostProcess(child,protocol,drain);
        try{
            // If the handshake fails, disposing the owner kills the child before the error is
            // rethrown.
            await protocol.StartAsync("obritra-desktop","0.4.0-dev",DesktopMethods.Capabilities,cancellationToken).ConfigureAwait(false);
            return owner;
        }catch{
            await owner.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    public async ValueTask DisposeAsync(){
        // Only the first call does any work.
        if(Interlocked.Exchange(ref disposed,1)!=0)return;
        await client.DisposeAsync().ConfigureAwait(false);
        if(!process.HasExited)
            process.Kill(false);
        await process.WaitForExitAsync().ConfigureAwait(false);
        // The drain ends when the child closes stderr; any drain error surfaces here.
        try{await stderrDrain.ConfigureAwait(false);}catch(OperationCanceledException){}
        process.Dispose();
    }

    static async Task DrainStandardErrorAsync(StreamReader reader,CancellationToken cancellationToken){var buffer=new char[1024];while(await reader.ReadAsync(buffer,cancellationToken).ConfigureAwait(false)!=0){}}
}
