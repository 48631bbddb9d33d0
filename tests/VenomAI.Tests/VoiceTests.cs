/*
 * Checks two parts of the voice features: the saved clip library that SpeechOutputService keeps
 * under DataFolder/voice-library, and the chat on and chat off phrases that
 * ConversationModeCommands recognises. The library test builds an index and its clips by hand,
 * then checks that they are counted and removed. The phrase test checks the wake name, case,
 * punctuation and extra words.
 */
using VenomAI.Services;

namespace VenomAI.Tests;

public class VoiceTests : TempHome
{
    [Fact]
    public void SavedClipsAreCountedAndClearedWithTheirIndex()
    {
        Assert.Equal(0, SpeechOutputService.GetSavedClipCount());
        // Clearing a library folder that does not exist must not throw.
        SpeechOutputService.ClearGeneratedLibrary();

        var library = Directory.CreateDirectory(Path.Combine(DataFolder, "voice-library")).FullName;
        File.WriteAllBytes(Path.Combine(library, "0a1b.mp3"), [0xFF, 0xFB]);
        File.WriteAllBytes(Path.Combine(library, "2c3d.mp3"), [0xFF, 0xFB]);
        File.WriteAllText(Path.Combine(library, "index.json"),
            """[{"VoiceId":"v1","Text":"Ship lights on.","File":"0a1b.mp3"},{"VoiceId":"v1","Text":"Weapons stowed.","File":"2c3d.mp3"}]""");

        // The two index entries match the two clip files, so the count is 2.
        Assert.Equal(2, SpeechOutputService.GetSavedClipCount());

        SpeechOutputService.ClearGeneratedLibrary();

        Assert.Equal(0, SpeechOutputService.GetSavedClipCount());
        // The index itself is deleted, and not just the clips.
        Assert.False(File.Exists(Path.Combine(library, "index.json")));
    }

    [Fact]
    public void ChatPhrasesAreRecognisedWithOrWithoutTheName()
    {
        Assert.True(ConversationModeCommands.TryGetState("Turn the chat on", "Venom", out var on));
        Assert.True(on);
        // The name at the start, the comma and the exclamation mark are ignored.
        Assert.True(ConversationModeCommands.TryGetState("Venom, chat on!", "Venom", out on));
        Assert.True(on);
        Assert.True(ConversationModeCommands.TryGetState("END CHAT.", "Venom", out var off));
        Assert.False(off);
        // The wake name passed in as the second argument decides which name is accepted.
        Assert.True(ConversationModeCommands.TryGetState("Nova, stop the conversation", "Nova", out off));
        Assert.False(off);

        Assert.False(ConversationModeCommands.TryGetState("Venom, lights on", "Venom", out _));
        // A name other than the wake name is rejected.
        Assert.False(ConversationModeCommands.TryGetState("Nova end chat", "Venom", out _));
        // Extra words after the phrase make it not match.
        Assert.False(ConversationModeCommands.TryGetState("end chat now", "Venom", out _));
    }
}
