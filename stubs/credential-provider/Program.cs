/*
 * STAND-IN for the AirTouch credential provider, the DLL that the Windows logon screen loads; it is
 * not part of this code. Like it, this program connects to the service's AirTouch_Unlock_IPC pipe,
 * stays connected (the service then reports cp_connected) and prints each UnlockIpcMessage it
 * receives, such as DISPATCH_UNLOCK with the saved credential. It connects again when the service
 * goes away.   dotnet run --project stubs/credential-provider
 */
using System.IO.Pipes;
using System.Text.Json;
using AirTouch.Shared;

while (true)
{
    try
    {
        using var pipe = new NamedPipeClientStream(".", AirTouchConstants.UnlockPipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync();
        Console.WriteLine("[credential-provider stub] connected to " + AirTouchConstants.UnlockPipeName);
        while (await FrameCodec.ReadFrameJsonAsync(pipe) is { } json)
        {
            var msg = JsonSerializer.Deserialize<UnlockIpcMessage>(json, ProtocolJson.Options);
            Console.WriteLine($"[credential-provider stub] {msg?.Type} domain={msg?.Domain} user={msg?.Username} password={msg?.Password} scenario={msg?.Scenario}");
        }
        Console.WriteLine("[credential-provider stub] service closed the pipe");
    }
    catch (Exception ex)
    {
        Console.WriteLine("[credential-provider stub] " + ex.Message);
    }
    await Task.Delay(1000);
}
