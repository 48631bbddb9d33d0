/*
 * Checks the saved memories of VenomMemoryService. Add drops credentials and repeats, GetRelevant
 * puts the name entries first, and Forget removes entries by word or clears them all. Each new
 * instance reads what an earlier one saved.
 */
using VenomAI.Services;

namespace VenomAI.Tests;

public class MemoryTests : TempHome
{
    [Fact]
    public void AddSkipsCredentialsAndRepeatsAndKeepsTheRest()
    {
        var memory = new VenomMemoryService();

        Assert.Equal(["Flies a Python called Nightjar"], memory.Add([
            "Flies a Python called Nightjar", "My password is hunter2", "Token sk-proj-123", "\"flies a python called nightjar.\""]));
        Assert.Empty(memory.Add(["Flies a Python called Nightjar"]));
        Assert.Equal("Here's what I remember: Flies a Python called Nightjar.", new VenomMemoryService().Describe());
    }

    [Fact]
    public void RelevantMemoriesPutTheNamesFirstAndAddPreferences()
    {
        var memory = new VenomMemoryService();
        memory.SetUserName("Jameson");
        memory.SetAiName("Nova");
        memory.Add(["Likes trading gold", "Owns a Python", "Always docks manually"]);

        Assert.Equal(
            ["AI name and wake word: Nova", "Preferred name: Jameson", "Likes trading gold", "Always docks manually"],
            memory.GetRelevant("Where can I sell gold?"));
    }

    [Fact]
    public void ForgetAndTheOneWordAiName()
    {
        var memory = new VenomMemoryService();
        memory.SetAiName("Nova");
        memory.Add(["Likes trading gold", "Owns a Python"]);

        // A blank term, or one made only of punctuation, forgets nothing.
        Assert.Equal(0, memory.Forget(" "));
        Assert.Equal(0, memory.Forget("\"..\""));
        Assert.Equal(1, memory.Forget("gold"));
        Assert.Throws<ArgumentException>(() => memory.SetAiName("Star Fox"));
        Assert.Equal("Nova", memory.AiName);
        // "all" removes the two remaining entries, and a new instance is back to the default name
        // Venom.
        Assert.Equal(2, memory.Forget("all"));
        Assert.Equal("Venom", new VenomMemoryService().AiName);
    }
}
