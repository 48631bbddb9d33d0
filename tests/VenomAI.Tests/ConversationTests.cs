/*
 * Checks that a simple check-in question gets a fixed local reply that uses the commander's name.
 * A dummy key is set and the default HTTP proxy points at a closed loopback port, so no outbound
 * request could succeed. Both process-wide values are restored in finally.
 */
using System.Net;

namespace VenomAI.Tests;

public class ConversationTests : TempHome
{
    [Fact]
    public async Task CheckInIsAnsweredWithoutARequest()
    {
        var key = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
        var proxy = HttpClient.DefaultProxy;
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        // Were a request made, it would reach a closed loopback port, never the service.
        HttpClient.DefaultProxy = new WebProxy("http://127.0.0.1:9");
        try
        {
            var ai = new VenomAiService();

            Assert.Equal(
                "I'm fine, Jameson. Just software—no feelings, fully operational and attentive.",
                await ai.RespondConversationallyAsync("Are you OK?", [], "Jameson", "Venom", retainContext: true));
        }
        finally
        {
            Environment.SetEnvironmentVariable("OPENAI_API_KEY", key);
            HttpClient.DefaultProxy = proxy;
        }
    }
}
