/*
 * Sends one line of text to a local named pipe as the client and reports the outcome as a bool.
 * Each call opens its own connection, writes UTF-8 without a byte-order mark, and disposes the
 * pipe when done.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;

namespace VenomAI;

public class VoiceAttackBridge
{
    public async Task<bool> SendAsync(string message)
    {
        try
        {
            // VoiceAttack's plugin is the Named Pipe *server*, so
            // this app must be the pipe client.
            using var pipe = new NamedPipeClientStream(
                ".", "VenomAIBridge",
                PipeDirection.Out, PipeOptions.Asynchronous);

            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(1));
            // If no server accepts within the one-second limit, cancellation throws, and the catch
            // below turns it into false.
            await pipe.ConnectAsync(timeout.Token);

            using var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true };
            await writer.WriteLineAsync(message);
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"VENOM: VoiceAttack bridge error: {ex.Message}");
            return false;
        }
    }
}
