/*
 * Checks that UiLogWriter, installed as Console.Out, raises MessageWritten once for each finished
 * line. It joins pieces that were written separately and holds back text that has no line end. It
 * also checks that VoiceAttackBridge writes a command as one line to the VenomAIBridge named pipe
 * and returns false when no server is listening.
 */
using System.IO.Pipes;
using VenomAI.Services;

namespace VenomAI.Tests;

public class LogAndBridgeTests : TempHome
{
    [Fact]
    public void LogRaisesOneEventPerFinishedLine()
    {
        var lines = new List<string>();
        Action<string> handler = lines.Add;
        var console = Console.Out;
        UiLogWriter.MessageWritten += handler;
        try
        {
            Console.SetOut(new UiLogWriter());
            Console.WriteLine("VENOM: first");
            Console.Write("VENOM: sec");
            Console.Write("ond\r\nVENOM: unfinished");
        }
        finally
        {
            Console.SetOut(console);
            UiLogWriter.MessageWritten -= handler;
        }

        Assert.Equal(["VENOM: first", "VENOM: second"], lines);
    }

    [Fact]
    public async Task BridgeSendsOneLineToThePipeAndFailsWithoutAServer()
    {
        var bridge = new VoiceAttackBridge();
        using (var server = new NamedPipeServerStream("VenomAIBridge", PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
        {
            var connected = server.WaitForConnectionAsync();
            Assert.True(await bridge.SendAsync("LIGHTS_ON"));
            await connected;
            Assert.Equal("LIGHTS_ON", await new StreamReader(server).ReadLineAsync());
        }

        // The server has been disposed by this point, so the send finds no pipe to connect to.
        Assert.False(await bridge.SendAsync("LIGHTS_OFF"));
    }
}
