/*
 * Runs the console-hosted voice copilot for Elite: Dangerous. RunAsync prints the keyboard
 * bindings it finds, builds the game, input, AI, lookup and speech services, and starts a
 * wake-word listener. The listener's callback, HandleVoiceCommandAsync, records one utterance and
 * passes it through a fixed order of local checks before asking the AI interpreter for a command
 * id. That id picks either a spoken informational answer or a game action run through
 * ExecuteAiCommandAsync with a spoken acknowledgement. Meanwhile the main loop reads ship status,
 * prints changes, refreshes the journal-backed services every two seconds and ticks defense
 * automation until the linked token is cancelled. Two int flags, listeningEnabled and
 * chatModeEnabled, are shared between the listener's delegates and the handler, and nested
 * try/finally blocks dispose each service in reverse order of creation.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using System.Text.RegularExpressions;
using VenomAI.Elite;
using VenomAI.Services;
using Microsoft.Win32;

namespace VenomAI;

/// <summary>
/// Headless Venom runtime.
/// 
/// Runs speech recognition, OpenAI interpretation, spoken responses,
/// Elite: Dangerous direct input, voice commands, ship monitoring, and
/// power-pip changes without a window of its own.
/// </summary>
public sealed class VenomRuntime
{
    /// <summary>
    /// Returns only after the linked voice-command token is cancelled, by the application token,
    /// process exit or a spoken exit command. Each optional argument lets a caller share an
    /// existing instance. When defenseAutomation is null, a new DefenseAutomationService is created
    /// and owned here, while sharedLocationMemory and sharedMemoryService are simply used in place
    /// of fresh instances. wakeWordConfidenceProvider is passed unchanged to the wake listener.
    /// </summary>
    public async Task RunAsync(
        CancellationToken applicationToken,
        Func<float>? wakeWordConfidenceProvider = null,
        DefenseAutomationService? defenseAutomation = null,
        EliteLocationMemoryService? sharedLocationMemory = null,
        VenomMemoryService? sharedMemoryService = null)
    {
        Console.WriteLine();
        Console.WriteLine("ELITE CONTROL BINDINGS");
        Console.WriteLine("----------------------");

        // One bindings instance serves both the startup listing below and EliteInputService, so
        // the keys printed here come from the same lookup that direct input uses.
        var bindings = new EliteBindingsService();

        Console.WriteLine("Bindings folder:");
        Console.WriteLine(bindings.BindingsFolder);
        Console.WriteLine();

        // A missing bindings file only skips the listing; the runtime still starts, and the input
        // service is still built from the same bindings object.
        string? activeBindingsFile = bindings.GetActiveBindingsFile();
        if (activeBindingsFile is null)
        {
            Console.WriteLine("No Elite bindings file found.");
        }
        else
        {
            Console.WriteLine($"Bindings file: {Path.GetFileName(activeBindingsFile)}");
            // Each call prints one Elite action's keyboard binding, or NO KEYBOARD BINDING, with
            // the description left-aligned in a 20-character column.
            PrintBinding("Ship lights", "ShipSpotLightToggle");
            PrintBinding("Landing gear", "LandingGearToggle");
            PrintBinding("Hardpoints", "DeployHardpointToggle");
            PrintBinding("Boost", "UseBoostJuice");
            PrintBinding("FSD / Hyperspace", "HyperSuperCombination");
            PrintBinding("Supercruise", "Supercruise");
            PrintBinding("Hyperspace", "Hyperspace");
            PrintBinding("Next system in route", "TargetNextRouteSystem");
            PrintBinding("Cycle next target", "CycleNextTarget");
            PrintBinding("Cycle next hostile", "CycleNextHostileTarget");
            PrintBinding("Galaxy Map", "GalaxyMapOpen");        }

        Console.WriteLine();
        Console.WriteLine("VENOM LIVE MONITOR");
        Console.WriteLine("------------------");
        Console.WriteLine("Monitoring Elite: Dangerous...");
        Console.WriteLine("Voice commands are received directly by Venom.");
        Console.WriteLine("L = Test ship lights through direct game input");
        Console.WriteLine("R = Reload Venom");
        Console.WriteLine("Q = Shut down");
        Console.WriteLine();

        Console.WriteLine();

        var elite = new EliteStatusService();
        Console.WriteLine($"Game data folder: {elite.JournalFolder}");

        // Cargo.json is checked once here, only to report at startup whether a cargo snapshot
        // exists in the journal folder; later cargo answers read through elite.GetCurrentCargo
        // instead.
        string cargoPath = Path.Combine(elite.JournalFolder, "Cargo.json");

        Console.WriteLine(
            "Cargo snapshot: " +
            (File.Exists(cargoPath) ? "found" : "not found"));

        // A shared location memory lets the caller keep the same home system and visit history;
        // otherwise a new one is tied to this status service's journal folder.
        var locationMemory = sharedLocationMemory ?? new EliteLocationMemoryService(elite);
        var input = new EliteInputService(bindings);
        var actions = new EliteActionService(elite, input);
        var venomAi = new VenomAiService();
        var galaxyData = new GalaxyDataService();
        // Each nested try opens right after the disposable services it guards. If a later
        // constructor throws, only services already created reach their finally blocks, and
        // disposal runs innermost first, so galaxyData is released last.
        try
        {
        // These three services read from the journal folder and are refreshed by the main loop
        // every two seconds, so their answers can lag the journal by up to that interval.
        var commodityMarkets = new CommodityMarketService(elite.JournalFolder);
        var stationIntel = new StationIntelService(elite.JournalFolder);
        var systemKnowledge = new SystemKnowledgeService(elite.JournalFolder);
        var edcasOutfitting = new EdcasOutfittingService();
        try
        {
        var engineeringLookup = new EngineeringLookupService();
        try
        {
        // The AI name from memory becomes the wake word and the prefix that every exact-phrase
        // command below is compared against.
        var memoryService = sharedMemoryService ?? new VenomMemoryService();
        var aiName = memoryService.AiName;
        var speechOutput = new SpeechOutputService();
        try
        {
        using DefenseAutomationService? ownedDefenses = defenseAutomation is null
            ? new DefenseAutomationService(AppSettings.Load())
            : null;
        // ownedDefenses is non-null exactly when defenseAutomation is null, so the null-forgiving
        // operator holds. Only the owned instance is disposed by its using declaration; a caller's
        // instance is stopped here and at shutdown but never disposed.
        var defenses = defenseAutomation ?? ownedDefenses!;
        // Stopping first means a shared instance that was passed in running starts this session
        // from a stopped state.
        defenses.Stop();
        // The pump is given speechOutput.SpeakAsync and the application token; it is disposed in
        // its own finally block before speechOutput is.
        var defenseAnnouncements = new DefenseAnnouncementPump(
            defenses,
            speechOutput.SpeakAsync,
            applicationToken);

        try
        {
        // The listener is only constructed here; it starts further down, after every local
        // function it calls has been declared.
        var wakeListener = new WakeWordListener(aiName, wakeWordConfidenceProvider);

        using CancellationTokenSource voiceCommandCts =
            CancellationTokenSource.CreateLinkedTokenSource(applicationToken);

        // Cancelling the linked source on process exit stops both the main loop and the listener.
        // Because the source is linked, cancelling applicationToken has the same effect.
        EventHandler cancelOnExit = (_, _) => voiceCommandCts.Cancel();
        AppDomain.CurrentDomain.ProcessExit += cancelOnExit;
        try
        {

        Console.WriteLine($"VENOM: Waiting for the wake word '{aiName}'.");

// The recognizer receives speechOutput at construction and is disposed explicitly during shutdown,
// after the token has been cancelled.
var speechRecognition = new RealtimeTranscriptionService(
		speechOutput);

Console.WriteLine(
        	"VENOM: OpenAI transcription connects only after the wake word.");

        // The flags are ints holding 1 or 0 rather than bools so Interlocked.Exchange and Volatile
        // reads and writes can be used on them. The listener reads both through the delegates
        // handed to wakeListener.RunAsync, while the handler writes them.
        int listeningEnabled = 1;
        int chatModeEnabled = 0;

        // Interlocked.Exchange both sets the flag and returns its previous value, so a single
        // atomic step tells whether this call really changed the mode. A request that changes
        // nothing only speaks a reminder and leaves the conversation context alone; a real switch
        // clears the AI's conversation context before announcing the new mode.
        async Task SetConversationModeAsync(bool enabled)
        {
            if (enabled)
            {
                // Example: with chatModeEnabled at 1, an enable request gets 1 back and only
                // reminds the user; with the flag at 0, it gets 0 back, the flag is now 1, and
                // chat mode begins.
                if (Interlocked.Exchange(ref chatModeEnabled, 1) == 1)
                {
                    Console.WriteLine(
                        "VENOM: Continuous chat is already on. Say end chat when you're finished.");
                    await speechOutput.SpeakAsync(
                        "Continuous chat is already on. Say end chat when you're finished.");
                    return;
                }

                // Clearing context when entering chat means a new chat starts fresh instead of
                // inheriting turns from earlier exchanges.
                venomAi.EndConversationContext();
                // Turning chat on also resets listeningEnabled to 1, which undoes any earlier
                // stop-listening request.
                Volatile.Write(ref listeningEnabled, 1);

                const string announcement =
                    "Conversation mode is on. You can talk without the wake word now. " +
                    "This may use more OpenAI and ElevenLabs credits. " +
                    "Say stop the conversation or turn the chat off when you're finished.";

                Console.WriteLine($"VENOM CHAT MODE ON: {announcement}");
                await speechOutput.SpeakAsync(announcement);
                return;
            }

            // Same atomic test for switching off: a previous value of 0 means chat was already
            // off, so only a reminder is spoken and the context is kept.
            if (Interlocked.Exchange(ref chatModeEnabled, 0) == 0)
            {
                Console.WriteLine(
                    "VENOM: Continuous chat is already off. Say the wake word before your next command.");
                await speechOutput.SpeakAsync(
                    "Continuous chat is already off. Say the wake word before your next command.");
                return;
            }

            // Context is cleared on leaving chat too, so the next wake-word command is interpreted
            // without the chat history.
            venomAi.EndConversationContext();
            string off = $"Continuous chat is off. I'll wait for the wake word {aiName} again.";
            Console.WriteLine($"VENOM CHAT MODE OFF: {off}");
            await speechOutput.SpeakAsync(off);
        }

        // The listener calls this with the phrase it heard, or with the sentinel __CHAT_TURN__
        // when chat mode lets the user speak without the wake word. The wake phrase is first
        // checked for mode, listening and exit commands; otherwise one utterance is transcribed
        // and tried against local handlers, then the interpreter, then the command branches. Each
        // branch returns, so an utterance gets exactly one response.
        async Task HandleVoiceCommandAsync(string wakePhrase)
        {
            // A chat turn changes three things: transcription gets no local-command retry, silence
            // is ignored quietly instead of spoken as a miss, and a NONE interpretation is treated
            // as CONVERSATION.
            bool chatTurn = wakePhrase.Equals(
                "__CHAT_TURN__",
                StringComparison.Ordinal);

            // Mode switches carried in the wake phrase itself act at once, without recording a
            // second utterance.
            if (MatchesConversationMode(wakePhrase, aiName, true))
            {
                await SetConversationModeAsync(true);
                return;
            }
            else if (MatchesConversationMode(wakePhrase, aiName, false))
            {
                await SetConversationModeAsync(false);
                return;
            }
            else
            {
                // These are exact, case-insensitive whole-phrase matches against "<name> start
                // listening" and similar forms, so any extra word makes the phrase fall through to
                // transcription.
                if (wakePhrase.Equals($"{aiName} start listening", StringComparison.OrdinalIgnoreCase))
                {
                    Volatile.Write(ref listeningEnabled, 1);
                    string on = $"Listening resumed. Say {aiName} before your next command.";
                    Console.WriteLine("VENOM: " + on);
                    await speechOutput.SpeakAsync(on);
                    return;
                }

                if (wakePhrase.Equals($"{aiName} stop listening", StringComparison.OrdinalIgnoreCase))
                {
                    Volatile.Write(ref listeningEnabled, 0);
                    string off = $"Listening paused. Say {aiName}, start listening to resume.";
                    Console.WriteLine("VENOM: " + off);
                    await speechOutput.SpeakAsync(off);
                    return;
                }

                // Cancelling stops the main loop and the listener. Shutdown is queued on the WPF
                // dispatcher with BeginInvoke rather than called directly from this handler, and
                // the null-conditional calls mean that without a current Application only the
                // cancellation happens.
                if (wakePhrase.Equals($"{aiName} exit program", StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine("VENOM: Closing the application as requested.");
                    voiceCommandCts.Cancel();
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        System.Windows.Application.Current?.Shutdown());
                    return;
                }

                // The linked token lets shutdown abandon a recording in progress.
                string? spokenText = await speechRecognition.ListenAndTranscribeAsync(
                    voiceCommandCts.Token,
					allowLocalCommandRetry: !chatTurn);

                // An empty or whitespace transcript counts as no speech.
                if (string.IsNullOrWhiteSpace(spokenText))
                {
                    if (chatTurn)
                    {
                        Console.WriteLine("VENOM: No speech detected during chat; staying in chat mode.");
                        return;
                    }

                    Console.WriteLine("VENOM: I didn't hear a command.");
                    await speechOutput.SpeakNoSpeechAsync();
                    return;
                }

                Console.WriteLine("VENOM: Processing your command...");
                Console.WriteLine($"VENOM HEARD: {spokenText}");


                // The mode and exit checks repeat on the transcript for the case where the wake
                // phrase held only the name and the command came in the recording.
                if (MatchesConversationMode(spokenText, aiName, true))
                {
                    await SetConversationModeAsync(true);
                    return;
                }

                if (MatchesConversationMode(spokenText, aiName, false))
                {
                    await SetConversationModeAsync(false);
                    return;
                }

                // This check is looser than the wake-phrase form: punctuation and runs of symbols
                // are flattened first, and bare forms without the name are accepted as well.
                if (IsExitProgramCommand(spokenText, aiName))
                {
                    Console.WriteLine("VENOM: Closing the application as requested.");
                    voiceCommandCts.Cancel();
                    System.Windows.Application.Current?.Dispatcher.BeginInvoke(() =>
                        System.Windows.Application.Current?.Shutdown());
                    return;
                }

                // Clock, defense, fitted-module and ship-overview requests are answered locally,
                // before any call to venomAi.InterpretAsync, so they add no interpretation delay.
                if (TryLocalClockAnswer(spokenText, out string clockAnswer))
                {
                    Console.WriteLine("VENOM COPILOT interpreted: LOCAL_TIME");
                    Console.WriteLine($"VENOM: {clockAnswer}");
                    HighlightVenomText("LOCAL TIME", clockAnswer);
                    await speechOutput.SpeakAsync(clockAnswer);
                    return;
                }

                // A true result means the defense service consumed the utterance, and nothing
                // further runs for it.
                if (defenses.HandleVoiceCommand(spokenText))
                    return;

				// interrogativeOnly is false here, so statements about modules are accepted as
				// well as questions. The MODULE_QUERY branch below reparses with true.
				if (FittedModuleQueryService.TryParse(
				        spokenText,
				        out FittedModuleQuery moduleQuery,
				        interrogativeOnly: false))
				{
				    await RespondToFittedModuleQueryAsync(
				        moduleQuery,
				        spokenText);
				    return;
				}

				if (ShipBriefingService.IsOverviewQuestion(spokenText))
				{
				    await RespondToShipOverviewAsync(spokenText);
				    return;
				}

				var interpretationTimer =
				    Stopwatch.StartNew();

				// The flag is read at this moment so the interpreter knows whether it is inside a
				// continuous chat.
				var interpretation =
				    await venomAi.InterpretAsync(
				        spokenText,
						conversationMode: Volatile.Read(ref chatModeEnabled) == 1);

				interpretationTimer.Stop();

				Console.WriteLine(
				    $"VENOM: Command interpretation took {interpretationTimer.Elapsed.TotalSeconds:0.00} seconds.");

				string command = interpretation.Command;
                // In a chat turn, an utterance the interpreter cannot map to a command becomes
                // small talk instead of a "not understood" reply.
                if (chatTurn && command == "NONE")
                {
                    command = "CONVERSATION";
                }

// This regex overrides whatever the interpreter chose, so phrasings such as asking for the next
// jump on the route always reach the route branch.
if (IsRouteDistanceQuestion(spokenText))
{
    command = "ROUTE_DISTANCE";
}

				// Memories the interpreter extracted are saved on every command, not only
				// MEMORY_TEACH. The list returned is what gets logged and decides whether
				// MEMORY_TEACH confirms or asks for a clearer fact.
				IReadOnlyList<string> learnedMemories = memoryService.Add(
				    interpretation.Memories);

				foreach (string memory in learnedMemories)
				{
				    Console.WriteLine($"VENOM: Learned and saved: {memory}");
				}

				Console.WriteLine(
				    $"VENOM COPILOT interpreted: {command}");

				if (command == "MEMORY_TEACH")
				{
				    string response = learnedMemories.Count > 0
				        ? "Got it. I'll remember that."
				        : "I didn't find a clear lasting fact to save. Try saying, 'Remember that...'";

				    Console.WriteLine($"VENOM: {response}");
				    await speechOutput.SpeakAsync(response);
				    return;
				}

				if (command == "MEMORY_QUERY")
				{
				    string response = memoryService.Describe();

				    Console.WriteLine($"VENOM: {response}");
				    await speechOutput.SpeakAsync(response);
				    return;
				}

				if (command == "MEMORY_FORGET")
				{
				    // Example: Forget returning 3 gives "removed 3 saved memories", 1 gives
				    // "forgotten that", and 0 gives the no-match help text.
				    int removed = memoryService.Forget(interpretation.ForgetTarget);
				    string response = removed > 0
				        ? removed == 1
				            ? "All right, I've forgotten that."
				            : $"All right, I've removed {removed} saved memories."
				        : "I couldn't match that to a saved memory. You can ask what I remember, or say 'forget everything' to clear them all.";

				    Console.WriteLine($"VENOM: {response}");
				    await speechOutput.SpeakAsync(response);
				    return;
				}

				if (command == "WEB_SEARCH")
				{
				    // The announcement is spoken before the search starts, so the user hears
				    // something during the wait.
				    await AnnounceWebHubAsync();

				    var searchTimer = Stopwatch.StartNew();

				    try
				    {
				        VenomAI.WebSearchResult result =
				            await venomAi.SearchWebAsync(spokenText);

				        searchTimer.Stop();

				        Console.WriteLine(
				            $"VENOM: Web search completed in {searchTimer.Elapsed.TotalSeconds:0.00} seconds.");
				        // A blank answer gets a fixed fallback; otherwise links, citation brackets
				        // and source-name attributions are stripped before the text is shown and
				        // spoken.
				        string generalResponse =
				            string.IsNullOrWhiteSpace(result.Answer)
				            ? "I couldn't find a reliable answer to that."
				            : CleanInlineCitations(result.Answer, result.Sources);

				        Console.WriteLine($"VENOM: {generalResponse}");
				        HighlightVenomText("RESEARCH", generalResponse);

				        // Up to five sources are printed to the console for reference; none of
				        // them are spoken.
				        foreach (
				            VenomAI.WebSearchSource source in
				            result.Sources.Take(5))
				        {
				            Console.WriteLine(
				                $"VENOM SOURCE: {source.Title} — {source.Uri}");
				        }

				        await speechOutput.SpeakAsync(generalResponse);
				    }
				    catch (Exception ex)
				    {
				        searchTimer.Stop();

				        Console.WriteLine(
				            $"VENOM: Web search failed: {ex.Message}");

				        string failure =
				            "I couldn't retrieve that information from the Universal Web Hub just now.";

				        Console.WriteLine($"VENOM: {failure}");
				        await speechOutput.SpeakAsync(failure);
				    }

				    return;
				}

				if (command == "CONVERSATION")
				{
				    // Memories relevant to this utterance, plus the user's and AI's names, go to
				    // the responder. Context is retained only in chat mode, so one-off questions
				    // outside it don't build up history.
				    IReadOnlyList<string> relevantMemories =
				        memoryService.GetRelevant(spokenText);

				    var conversationTimer = Stopwatch.StartNew();

				    string conversationalResponse =
				        await venomAi.RespondConversationallyAsync(
				            spokenText,
				            relevantMemories,
				            memoryService.UserName,
				            aiName,
							retainContext: Volatile.Read(ref chatModeEnabled) == 1);

				    conversationTimer.Stop();

				    Console.WriteLine(
				        $"VENOM: Conversational response generation took {conversationTimer.Elapsed.TotalSeconds:0.00} seconds.");

					Console.WriteLine($"VENOM: {conversationalResponse}");

					await speechOutput.SpeakAsync(conversationalResponse);
				    return;
				}

				// Reached only outside chat turns, because a chat turn's NONE was already
				// rewritten to CONVERSATION.
				if (command == "NONE")
				{
				    Console.WriteLine(
				        "VENOM: Sorry, I didn't understand that ship command. Please try again.");
				    await speechOutput.SpeakNotUnderstoodAsync();
				    return;
				}

                // Unlike the exact "stop listening" phrase, an interpreted stop also ends chat
                // mode and clears its context before pausing.
                if (command == "LISTENING_STOP")
                {
                    Interlocked.Exchange(ref chatModeEnabled, 0);
                    venomAi.EndConversationContext();
                    Volatile.Write(ref listeningEnabled, 0);
                    string off = $"Listening paused. Say {aiName}, start listening to resume.";
                    Console.WriteLine("VENOM: " + off);
                    await speechOutput.SpeakAsync(off);
                    return;
                }

                if (command == "MODULE_QUERY")
                {
                    // The reparse is strict (interrogativeOnly true). When it fails, the user is
                    // asked which module to check; that prompt is spoken but not printed.
                    if (FittedModuleQueryService.TryParse(
                            spokenText,
                            out FittedModuleQuery query,
                            interrogativeOnly: true))
                    {
                        await RespondToFittedModuleQueryAsync(query, spokenText);
                    }
                    else
                    {
                        await speechOutput.SpeakAsync(
                            "Which fitted module would you like me to check? You can ask about shields, a cell bank, chaff, or your full module loadout.");
                    }
                    return;
                }

                if (command == "SHIP_OVERVIEW")
                {
                    await RespondToShipOverviewAsync(spokenText);
                    return;
                }

                if (command == "SHIP_STATUS")
                {
                    // Status and loadout are read once, so the spoken parts, the console line and
                    // the warning highlight all describe the same snapshot.
                    EliteStatus? shipStatus = elite.GetCurrentStatus();
                    EliteShipLoadout? currentShipLoadout = elite.GetCurrentShipLoadout();
                    IReadOnlyList<string> statusResponses =
                        BuildShipStatusResponses(
                            shipStatus,
                            currentShipLoadout,
                            AsksAboutModules(spokenText));
                    string statusResponse = string.Join(" ", statusResponses);

                    Console.WriteLine($"VENOM: {statusResponse}");
                    // Indexing [0] is safe because BuildShipStatusResponses never returns an empty
                    // list. An all-clear reply is not highlighted, and the unreadable-status
                    // message is passed on but then dropped by HighlightVenomText's failure-phrase
                    // filter.
                    if (!statusResponses[0].StartsWith("All clear.", StringComparison.Ordinal))
                        HighlightVenomText(
                            "SHIP STATUS",
                            statusResponse);
                    if (shipStatus?.IsInDanger == true)
                        HighlightVenomText(
                            "SHIP WARNING",
                            shipStatus.DescribeDanger());
                    // The console gets the joined sentence, while speech receives the parts
                    // separately as a sequence.
                    await speechOutput.SpeakSequenceAsync(statusResponses);
                    return;
                }

                if (command == "LOCATION_STATUS")
                {
                    // Refreshing first means the answer reflects the journal now, not up to two
                    // seconds earlier as the main loop's last refresh might.
                    locationMemory.Refresh();
                    var location = locationMemory.CurrentLocation;
                    string locationResponse = location is null
                        ? "I can't find a current star system in Elite's journal yet. I'll update as soon as the journal records your location."
                        : $"We're currently in {location.SystemName}" +
                          (location.StationName is null ? "." : $", docked at {location.StationName}.");

                    Console.WriteLine($"VENOM: {locationResponse}");
                    HighlightVenomText("LOCATION", locationResponse);
                    await speechOutput.SpeakAsync(locationResponse);
                    return;
                }

                if (command == "SYSTEM_HISTORY")
                {
                    string response = locationMemory.DescribeVisitedSystems();
                    Console.WriteLine($"VENOM: {response}");
                    HighlightVenomText("SYSTEM HISTORY", response);
                    await speechOutput.SpeakAsync(response);
                    return;
                }

                if (command == "HOME_SET")
                {
                    // Only treat this as "set a *different* star system" when a real,
                    // distinct name was spoken. "This system" / "here" / "current
                    // system" is the strongest cue that the player means the place
                    // they're standing right now — checking that FIRST is what stops
                    // the interpreter and the spoken-name parser happily inventing
                    // a different star system out of thin air.
                    string? explicitHome = IsCurrentSystemReference(spokenText)
                        ? null
                        : ExtractHomeSystem(spokenText);
                    // A spoken name goes through SetHome, which always reports success; otherwise
                    // SetHomeToCurrent decides whether the current system could be saved. The
                    // confirmation reads HomeSystem back. Example: "set Laumaia as my home system"
                    // yields "Laumaia" from ExtractHomeSystem and the reply "Home system set to
                    // Laumaia."
                    string response = (string.IsNullOrWhiteSpace(explicitHome)
                        ? locationMemory.SetHomeToCurrent()
                        : SetHome(explicitHome))
                        ? $"Home system set to {locationMemory.HomeSystem}."
                        : "I couldn't determine a current or named star system to save as home. Say, 'set this system as home' or 'set Laumaia as my home system.'";
                    Console.WriteLine($"VENOM: {response}");
                    HighlightVenomText("HOME SYSTEM", response);
                    await speechOutput.SpeakAsync(response);
                    return;
                }

                if (command == "HOME_GO")
                {
                    // Going home reuses the full route procedure, so an already-plotted route home
                    // is described without reopening the Galaxy Map.
                    string? home = locationMemory.HomeSystem;
                    string response = home is null
                        ? "I don't have a home system saved yet. Say 'set this system as home' first."
                        : await NavigateToSystemAsync(home);
                    Console.WriteLine($"VENOM: {response}");
                    HighlightVenomText("ROUTE & DESTINATION", response);
                    await speechOutput.SpeakAsync(response);
                    return;
                }

                // The destination is taken from the wording. For distance or fuel questions with
                // no named system, an existing plotted route is described as progress from the
                // current position.
                if (command is "PLOT_ROUTE" or "ROUTE_DISTANCE" or "ROUTE_FUEL_CHECK")
                {
                    string? target = ExtractRouteDestination(spokenText);
                    if (target is null &&
                        (command is "ROUTE_DISTANCE" or "ROUTE_FUEL_CHECK"))
                    {
                        IReadOnlyList<EliteRouteWaypoint>? plannedRoute =
                            elite.GetPlannedRoute();

                        if (plannedRoute is { Count: > 0 })
                        {
                            string progressResponse = DescribeRouteProgress(
                                plannedRoute,
                                includeFuel: command == "ROUTE_FUEL_CHECK");

                            Console.WriteLine($"VENOM: {progressResponse}");
                            HighlightVenomText("ROUTE & DESTINATION", progressResponse);
                            await speechOutput.SpeakAsync(progressResponse);
                            return;
                        }
                    }

                    if (command == "ROUTE_FUEL_CHECK" && target is null)
                    {
                        IReadOnlyList<EliteRouteWaypoint>? plannedRoute = elite.GetPlannedRoute();
                        target = plannedRoute?.LastOrDefault()?.SystemName;
                        if (plannedRoute is not null && !string.IsNullOrWhiteSpace(target))
                        {
                            string plannedRouteResponse = DescribeRouteFuel(
                                target,
                                plannedRoute,
                                includeFuel: true);
                            Console.WriteLine($"VENOM: {plannedRouteResponse}");
                            HighlightVenomText("ROUTE & DESTINATION", plannedRouteResponse);
                            await speechOutput.SpeakAsync(plannedRouteResponse);
                            return;
                        }
                    }

                    // Only PLOT_ROUTE, or a question with no name and no usable route, gets here;
                    // the question is spoken and also printed.
                    if (target is null)
                    {
                        Console.WriteLine(
                            "VENOM: Which destination should I check? Plot a route first, or name a star system.");
                        await speechOutput.SpeakAsync(
                            "Which destination should I check? Plot a route first, or name a star system.");
                        return;
                    }

                    // The fuel figures are added only for ROUTE_FUEL_CHECK; a plain plot or
                    // distance question gets jumps and time alone.
                    string response = await NavigateToSystemAsync(
                        target,
                        includeFuel: command == "ROUTE_FUEL_CHECK");

                    Console.WriteLine($"VENOM: {response}");
                    HighlightVenomText("ROUTE & DESTINATION", response);
                    await speechOutput.SpeakAsync(response);
                    return;
                }

                if (command == "CARGO_STATUS")
                {
                    // Cargo contents and hold capacity are read separately; either can be null and
                    // DescribeCargo words its answer around whichever is missing.
                    string cargoResponse = DescribeCargo(
                        elite.GetCurrentCargo(),
                        elite.GetCargoCapacityTons());
                    Console.WriteLine($"VENOM: {cargoResponse}");
                    HighlightVenomText("CARGO", cargoResponse);
                    await speechOutput.SpeakAsync(cargoResponse);
                    return;
                }

                if (command is "STATION_SHIPYARD" or "STATION_CONTACTS")
                {
                    // For these two sections the acknowledgement is spoken before the station
                    // input is sent, whereas the generic action path at the end speaks it after
                    // the action.
                    string section = command == "STATION_SHIPYARD"
                        ? "Shipyard"
                        : "Contacts";
                    string acknowledgement = GetSpokenAcknowledgement(command);
                    Console.WriteLine($"VENOM: {acknowledgement}");
                    await speechOutput.SpeakAsync(acknowledgement);
                    await actions.OpenStationSectionAsync(section);
                    return;
                }

                if (command == "GALAXY_LOOKUP")
                {
                    locationMemory.Refresh();
                    // Saved system knowledge is tried first. galaxyData runs only when it has no
                    // answer, and AnnounceWebHubAsync is passed so that service can announce an
                    // online lookup itself.
                    string? savedAnswer = systemKnowledge.TryAnswer(
                        spokenText,
                        locationMemory.CurrentLocation);
                    string response = savedAnswer ?? await
                        galaxyData.AnswerAsync(
                            spokenText,
                            locationMemory.CurrentLocation,
                            elite.GetCurrentCargo(),
                            AnnounceWebHubAsync);
                    Console.WriteLine($"VENOM: {response}");
                    HighlightVenomText("GALAXY & SYSTEM INFO", response);
                    await speechOutput.SpeakAsync(response);
                    return;
                }

                if (command == "MARKET_LOOKUP")
                {
                    string? recordedCommodity;
                    bool asksForSelling;
                    // The recorded market answer comes back with the commodity it recognised and
                    // whether the question was about selling. If nothing was recorded but a
                    // commodity was named, the online search runs with buying set to
                    // !asksForSelling.
                    string? recorded =
                        commodityMarkets.TryAnswerRecorded(
                            spokenText,
                            out recordedCommodity,
                            out asksForSelling);
                    string response = recorded ?? (recordedCommodity is null
                        ? "Which commodity should I check? For example, ask where to buy or sell palladium."
                        : await edcasOutfitting.FindCommodityAsync(
                            recordedCommodity,
                            !asksForSelling,
                            locationMemory.CurrentLocation,
                            AnnounceWebHubAsync));
                    Console.WriteLine($"VENOM: {response}");
                    HighlightVenomText("MARKET DATA", response);
                    await speechOutput.SpeakAsync(response);
                    return;
                }

                if (command == "STATION_INFO")
                {
                    string response;
                    // Availability questions go to module search: recorded outfitting first, then
                    // the online lookup. Other station questions go through a chain: recorded
                    // engineering services, then the engineering lookup, then a general station
                    // description as the final answer.
                    if (AsksAboutModuleAvailability(spokenText))
                    {
                        if (ModuleSearchQuery.TryParse(
                            spokenText,
                            out ModuleSearchQuery moduleSearch))
                        {
                            response =
                                stationIntel.FindRecordedModuleSources(
                                    moduleSearch,
                                    locationMemory.CurrentLocation) ??
                                await edcasOutfitting.FindAsync(
                                    moduleSearch,
                                    locationMemory.CurrentLocation,
                                    AnnounceWebHubAsync);
                        }
                        else
                        {
                            // Reached when the wording asks where to get something but
                            // ModuleSearchQuery cannot parse a module out of it.
                            response =
                                "I couldn't identify that module in the supported outfitting catalogue. Try its module type, size, and rating, such as 'find a 5A power plant'.";
                        }
                    }
                    else
                    {
                        response =
                            stationIntel.FindRecordedEngineeringService(
                                spokenText,
                                locationMemory.CurrentLocation) ??
                            await engineeringLookup.TryAnswerAsync(
                                spokenText,
                                locationMemory.CurrentLocation,
                                AnnounceWebHubAsync) ??
                            stationIntel.Describe(
                                spokenText,
                                locationMemory.CurrentLocation);
                    }
                    Console.WriteLine($"VENOM: {response}");
                    HighlightVenomText("STATION & ENGINEERING", response);
                    await speechOutput.SpeakAsync(response);
                    return;
                }

                // Every remaining id is treated as a game action: the acknowledgement is computed
                // and printed, the input is sent, and the acknowledgement is spoken after the
                // action finishes. An unknown id gets the default "don't understand" text and is
                // logged as unsupported by the switch.
                string commandAcknowledgement = GetSpokenAcknowledgement(command);

                Console.WriteLine($"VENOM: {commandAcknowledgement}");

                await ExecuteAiCommandAsync(command);
                await speechOutput.SpeakCommandAcknowledgementAsync(
                    commandAcknowledgement);
            }
        }

        // The speech task is returned rather than awaited here, so callers that take this as a
        // callback decide when to await it.
        Task AnnounceWebHubAsync()
        {
            Console.WriteLine("VENOM: Checking the Universal Web Hub now.");
            return speechOutput.SpeakAsync("Checking the Universal Web Hub now.");
        }

        // Returns true so it fits the same boolean expression as SetHomeToCurrent in the HOME_SET
        // branch.
        bool SetHome(string system)
        {
            locationMemory.SetHomeSystem(system);
            return true;
        }

        // Serves both the local module short-circuit and the interpreted MODULE_QUERY branch, so
        // both log the same interpretation. Loadout and status are read at call time. In chat mode
        // the exchange is recorded in the AI's conversation context, so a follow-up chat turn can
        // refer back to it.
        async Task RespondToFittedModuleQueryAsync(
            FittedModuleQuery query,
            string userRequest)
        {
            Console.WriteLine("VENOM COPILOT interpreted: MODULE_QUERY");

            IReadOnlyList<string> responses = FittedModuleQueryService.BuildResponse(
                query,
                elite.GetCurrentShipLoadout(),
                elite.GetCurrentStatus());
            string response = string.Join(" ", responses);

            Console.WriteLine($"VENOM: {response}");
            HighlightVenomText("FITTED MODULES", response);
            if (Volatile.Read(ref chatModeEnabled) == 1)
                venomAi.RememberConversationTurn(
                    userRequest,
                    response);
            await speechOutput.SpeakSequenceAsync(responses);
        }

        // Works the same way as the fitted-module responder, but builds a single overview sentence
        // from the ship identity and status and speaks it in one piece.
        async Task RespondToShipOverviewAsync(string userRequest)
        {
            Console.WriteLine("VENOM COPILOT interpreted: SHIP_OVERVIEW");

            string response = ShipBriefingService.BuildOverview(
                elite.GetCurrentShipIdentity(),
                elite.GetCurrentStatus());

            Console.WriteLine($"VENOM: {response}");
            HighlightVenomText("SHIP OVERVIEW", response);

            if (Volatile.Read(ref chatModeEnabled) == 1)
                venomAi.RememberConversationTurn(
                    userRequest,
                    response);

            await speechOutput.SpeakAsync(response);
        }

        async Task ExecuteAiCommandAsync(string command)
        {
            // Ids are upper-cased with the invariant culture before matching. Each case awaits
            // exactly one EliteActionService call, and power changes name the distributor
            // subsystem as "Systems", "Engines" or "Weapons".
            switch (command.ToUpperInvariant())
            {
                case "LIGHTS_ON":
                    await actions.SetLightsAsync(true);
                    break;

                case "LIGHTS_OFF":
                    await actions.SetLightsAsync(false);
                    break;

                case "GEAR_DOWN":
                    await actions.SetLandingGearAsync(true);
                    break;

                case "GEAR_UP":
                    await actions.SetLandingGearAsync(false);
                    break;

                case "HARDPOINTS_DEPLOY":
                    await actions.SetHardpointsAsync(true);
                    break;

                case "HARDPOINTS_RETRACT":
                    await actions.SetHardpointsAsync(false);
                    break;

                case "CARGO_SCOOP_DEPLOY":
                    await actions.SetCargoScoopAsync(true);
                    break;

                case "CARGO_SCOOP_RETRACT":
                    await actions.SetCargoScoopAsync(false);
                    break;

                case "FLIGHT_ASSIST_ON":
                    await actions.SetFlightAssistAsync(true);
                    break;

                case "FLIGHT_ASSIST_OFF":
                    await actions.SetFlightAssistAsync(false);
                    break;

                case "POWER_SYSTEMS_MAX":
                    await actions.SetMaximumPowerAsync("Systems");
                    break;

                case "POWER_ENGINES_MAX":
                    await actions.SetMaximumPowerAsync("Engines");
                    break;

                case "POWER_WEAPONS_MAX":
                    await actions.SetMaximumPowerAsync("Weapons");
                    break;

                case "POWER_SYSTEMS_PLUS_ONE":
                    await actions.AddOnePowerPipAsync("Systems");
                    break;

                case "POWER_ENGINES_PLUS_ONE":
                    await actions.AddOnePowerPipAsync("Engines");
                    break;

                case "POWER_WEAPONS_PLUS_ONE":
                    await actions.AddOnePowerPipAsync("Weapons");
                    break;

                case "POWER_EQUALIZE":
                    await actions.EqualizePowerAsync();
                    break;

                case "FSD_ENGAGE":
                    await actions.EngageFsdAsync();
                    break;

                case "SUPERCRUISE_ENGAGE":
                    await actions.EngageSupercruiseAsync();
                    break;

                case "HYPERSPACE_ENGAGE":
                    await actions.EngageHyperspaceAsync();
                    break;

                case "NEXT_ROUTE_SYSTEM":
                    await actions.TargetNextRouteSystemAsync();
                    break;

                case "TARGET_NEXT":
                    await actions.CycleNextTargetAsync();
                    break;

                case "TARGET_NEXT_HOSTILE":
                    await actions.CycleNextHostileTargetAsync();
                    break;

                case "GALAXY_MAP_OPEN":
                    await actions.OpenGalaxyMapAsync();
                    break;

                case "HOME_GO":
                    {
                        string? home = locationMemory.HomeSystem;
                        if (home is not null)
                            await actions.RouteToSystemAsync(home);
                        else
                            Console.WriteLine("VENOM: No home system is saved yet.");
                        break;
                    }

                case "STATION_SHIPYARD":
                    await actions.OpenStationSectionAsync("Shipyard");
                    break;

                case "STATION_CONTACTS":
                    await actions.OpenStationSectionAsync("Contacts");
                    break;

                case "STATION_REFUEL_ALL":
                    await actions.RefuelAllAsync();
                    break;

                case "STATION_RESTOCK_ALL":
                    await actions.RestockAllAsync();
                    break;

                case "STATION_RESTOCK_LIMPETS":
                    await actions.RestockLimpetsAsync();
                    break;

                case "STATION_REPAIR_STRUCTURAL":
                    await actions.RepairStructuralAsync();
                    break;

                case "NONE":
                    break;

                default:
                    Console.WriteLine($"VENOM: Unsupported AI command: {command}");
                    break;
            }
        }

        // Resolution order: already in the target system; an existing route that already ends
        // there; otherwise plot through the Galaxy Map and wait for Elite to write a new route
        // ending at the target. The map is closed only after that confirmation.
        async Task<string> NavigateToSystemAsync(
            string targetSystem,
            bool includeFuel = false)
        {
            locationMemory.Refresh();
            if (string.Equals(locationMemory.CurrentLocation?.SystemName, targetSystem, StringComparison.OrdinalIgnoreCase))
            {
                return $"We're already in {targetSystem}.";
            }

            IReadOnlyList<EliteRouteWaypoint>? existingRoute = elite.GetPlannedRoute();
            if (existingRoute is not null &&
                existingRoute.LastOrDefault()?.SystemName.Equals(targetSystem, StringComparison.OrdinalIgnoreCase) == true)
            {
                return DescribeRouteFuel(
                    targetSystem,
                    existingRoute,
                    includeFuel);
            }

            // The timestamp is taken before plotting, so a route file left over from earlier
            // cannot pass as confirmation. Example: a file last written at time T counts only once
            // it is written again later than T.
            DateTime? previousRouteWriteTime = elite.GetPlannedRouteLastWriteTimeUtc();
            await speechOutput.SpeakAsync($"Plotting a route to {targetSystem} and checking the jump count.");

            if (!await actions.RouteToSystemAsync(targetSystem))
            {
                return $"I couldn't complete the Galaxy Map route input for {targetSystem}. Check that Elite: Dangerous is open and the Galaxy Map bindings are available.";
            }

            IReadOnlyList<EliteRouteWaypoint>? route = null;
            // Up to 120 checks, 500 ms apart, give about a minute. The loop breaks only when the
            // file was rewritten and its last waypoint is the target, so a rewrite toward another
            // system, or an old file already ending at the target, keeps it waiting.
            for (int attempt = 0; attempt < 120; attempt++)
            {
                route = elite.GetPlannedRoute();
                DateTime? currentRouteWriteTime = elite.GetPlannedRouteLastWriteTimeUtc();
                bool routeChanged = currentRouteWriteTime is not null &&
                    (previousRouteWriteTime is null || currentRouteWriteTime.Value > previousRouteWriteTime.Value);
                bool finalDestinationUpdated = route?.LastOrDefault()?.SystemName.Equals(
                    targetSystem,
                    StringComparison.OrdinalIgnoreCase) == true;

                if (routeChanged && finalDestinationUpdated)
                    break;

                await Task.Delay(500);
            }

            // The route is read again after the loop, because the loop can end after its last
            // attempt without breaking; the same two conditions decide success.
            route = elite.GetPlannedRoute();
            DateTime? newRouteWriteTime = elite.GetPlannedRouteLastWriteTimeUtc();
            bool calculationConfirmed = newRouteWriteTime is not null &&
                (previousRouteWriteTime is null || newRouteWriteTime.Value > previousRouteWriteTime.Value) &&
                route?.LastOrDefault()?.SystemName.Equals(
                    targetSystem,
                    StringComparison.OrdinalIgnoreCase) == true;

            // On failure the Galaxy Map is left open so the player can finish plotting by hand.
            if (route is null || !calculationConfirmed)
            {
                return $"I didn't see Elite confirm a new route to {targetSystem}. The Galaxy Map is open, so you can finish plotting it there.";
            }

            await actions.CloseGalaxyMapAsync();

            return DescribeRouteFuel(
                targetSystem,
                route,
                includeFuel);
        }

        // The number of remaining waypoints from the current location counts as jumps, at an
        // estimate of one minute each. Example: 3 remaining gives "3 jumps away, roughly 3
        // minutes"; 1 switches to singular units. Zero remaining reports either that the ship is
        // already at the target or that no jumps remain.
        string DescribeRouteFuel(
            string targetSystem,
            IReadOnlyList<EliteRouteWaypoint> route,
            bool includeFuel = false)
        {
            locationMemory.Refresh();
            string? currentSystem = locationMemory.CurrentLocation?.SystemName;
            int jumpsRemaining = elite.GetRemainingRoute(route, locationMemory.CurrentLocation).Count;

            if (jumpsRemaining <= 0)
            {
                return string.Equals(currentSystem, targetSystem, StringComparison.OrdinalIgnoreCase)
                    ? $"We're already in {targetSystem}."
                    : $"The route to {targetSystem} has no remaining jumps from {currentSystem ?? "your current system"}.";
            }

            string jumpUnit = jumpsRemaining == 1 ? "jump" : "jumps";
            string minuteUnit = jumpsRemaining == 1 ? "minute" : "minutes";
            string response = $"I've plotted a route to {targetSystem}. It's {jumpsRemaining} {jumpUnit} away, " +
                              $"roughly {jumpsRemaining} {minuteUnit} at about a minute per jump.";

            return includeFuel
                ? $"{response} {elite.DescribeRouteFuel(route, locationMemory.CurrentLocation, elite.GetCurrentStatus())}"
                : response;
        }

        // The first remaining waypoint is the next jump and the last is the destination. Example:
        // remaining A, B, C gives next A, destination C, 3 jumps, roughly 3 minutes. A single
        // waypoint uses one combined sentence, and fuel text is built from the full route with the
        // current location.
        string DescribeRouteProgress(
            IReadOnlyList<EliteRouteWaypoint> route,
            bool includeFuel)
        {
            locationMemory.Refresh();
            IReadOnlyList<EliteRouteWaypoint> remainingRoute = elite.GetRemainingRoute(
                route,
                locationMemory.CurrentLocation);

            if (remainingRoute.Count == 0)
            {
                return "There isn't a plotted route remaining in Elite's navigation panel.";
            }

            string nextSystem = remainingRoute[0].SystemName;
            string destinationSystem = remainingRoute[^1].SystemName;
            int jumps = remainingRoute.Count;

            string response = jumps == 1
                ? $"Your next jump is to {nextSystem}. That's your destination, one jump away."
                : $"Your next jump is to {nextSystem}. Your destination is {destinationSystem}, " +
                  $"{jumps} jumps away, roughly {jumps} minutes at about a minute per jump.";

            return includeFuel
                ? $"{response} {elite.DescribeRouteFuel(route, locationMemory.CurrentLocation, elite.GetCurrentStatus())}"
                : response;
        }

        // The listener starts only now, after every local function it reaches is declared. It
        // receives the handler, predicates that read the two flags at each call, and the linked
        // token; its task is awaited during shutdown.
        var wakeWordTask = wakeListener.RunAsync(
            HandleVoiceCommandAsync,
            () => Volatile.Read(ref listeningEnabled) == 1,
            voiceCommandCts.Token,
            () => Volatile.Read(ref chatModeEnabled) == 1);

        // A null previousStatus marks that no status has been printed yet, so the first reading
        // prints in full instead of as changes.
        EliteStatus? previousStatus = null;
        DateTime lastLocationRefresh = DateTime.MinValue;

        while (!voiceCommandCts.IsCancellationRequested)
        {
            EliteStatus? currentStatus = elite.GetCurrentStatus();
            // Starting from DateTime.MinValue makes the first pass refresh at once; after that the
            // journal-backed services refresh at most every two seconds, whatever the 250 ms loop
            // delay.
            if (DateTime.Now - lastLocationRefresh >= TimeSpan.FromSeconds(2))
            {
                locationMemory.Refresh();
                commodityMarkets.Refresh();
                stationIntel.Refresh();
                systemKnowledge.Refresh();
                lastLocationRefresh = DateTime.Now;
            }

            // A null reading leaves previousStatus unchanged, so the next good reading is compared
            // against the last good one.
            if (currentStatus is not null)
            {
                if (previousStatus is null)
                {
                    Console.WriteLine("Initial ship state acquired.");
                    PrintFullStatus(currentStatus);

                    if (currentStatus.IsInDanger)
                    {
                        HighlightVenomText("SHIP WARNING", currentStatus.DescribeDanger());
                    }
                }
                else
                {
                    PrintStatusChanges(
                        previousStatus,
                        currentStatus);

                    // A warning is highlighted only on entering danger, not on every pass while
                    // danger lasts.
                    if (!previousStatus.IsInDanger && currentStatus.IsInDanger)
                    {
                        HighlightVenomText("SHIP WARNING", currentStatus.DescribeDanger());
                    }
                }

                previousStatus = currentStatus;
            }
            // Both the defense tick and the delay take the linked token, so cancellation during
            // either one leaves the loop at once.
            try
                {
                    await defenses.TickAsync(voiceCommandCts.Token);
                    await Task.Delay(250, voiceCommandCts.Token);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
        }

        // Shutdown order: defenses stop, the token is cancelled (again, if it already was), the
        // recognizer is disposed, and then the listener task is awaited, with the expected
        // cancellation swallowed.
        Console.WriteLine();
        Console.WriteLine("Venom shutting down.");
        defenses.Stop();
        voiceCommandCts.Cancel();
			await speechRecognition.DisposeAsync();

        try
        {
            await wakeWordTask;
        }
        catch (OperationCanceledException)
        {
            // Expected during application shutdown.
        }
        }
        finally
        {
            // Removed before the token source is disposed, so exiting later cancels nothing.
            AppDomain.CurrentDomain.ProcessExit -= cancelOnExit;
        }
        }
        finally
        {
            // The announcement pump is disposed before speechOutput, whose SpeakAsync it was
            // given.
            await defenseAnnouncements.DisposeAsync();
        }
        }
        finally
        {
            speechOutput.Dispose();
        }
        }
        finally
        {
            engineeringLookup.Dispose();
        }
        }
        finally
        {
            edcasOutfitting.Dispose();
        }
        }
        finally
        {
            galaxyData.Dispose();
        }

        // Declared at the end of RunAsync and called from the listing at the top; it captures the
        // same bindings instance.
        void PrintBinding(string description, string eliteAction)
        {
            EliteBinding? binding = bindings.GetKeyboardBinding(eliteAction);
            Console.WriteLine($"{description,-20}: {binding?.ToString() ?? "NO KEYBOARD BINDING"}");
        }
    }

    /// <summary>
    /// Prints a "VENOM HIGHLIGHT: category|text" line only for answers worth surfacing. Blank text,
    /// questions ending in '?', and any text containing a failure or status phrase are skipped;
    /// matching is on lower-cased text. Example: a reply containing "couldn't" is never
    /// highlighted.
    /// </summary>
    private static void HighlightVenomText(string category, string text)
    {
        if (string.IsNullOrWhiteSpace(text) ||
            text.TrimEnd().EndsWith('?'))
            return;
        string lower = text.ToLowerInvariant();
        if (new[]
        {
            "error", "failed", "failure", "couldn't", "could not",
            "can't", "cannot", "unable to", "not understood",
            "i don't have", "couldn't determine", "couldn't identify",
            "didn't hear", "no reliable answer", "no data",
            "timed out", "timeout", "ignored a weak", "clip saved",
            "speech playback", "microphone", "transcription",
            "processing your command", "checking the universal web hub"
        }.Any(lower.Contains))
            return;
        Console.WriteLine($"VENOM HIGHLIGHT: {category}|{text.Trim()}");
    }

    /// <summary>
    /// Cleans a web answer for speech in stages: markdown links with their leading whitespace, bare
    /// http or https URLs, and 【…】 markers become spaces. Then each source's host label is removed
    /// as an attribution, empty brackets are dropped, and punctuation spacing is repaired.
    /// </summary>
    private static string CleanInlineCitations(
        string answer,
        IReadOnlyList<VenomAI.WebSearchSource> sources)
    {
        string cleaned = Regex.Replace(
            answer,
            @"\s*\[[^\]]+\]\(\s*https?://[^)]+\)",
            " ");

        cleaned = Regex.Replace(
            cleaned,
            @"https?://[^\s)\]>]+",
            " ");

        cleaned = Regex.Replace(
            cleaned,
            @"【[^】]*】",
            " ");

        // Host labels are deduplicated case-insensitively, blank labels are skipped, and each is
        // regex-escaped before being inserted into a pattern.
        foreach (string sourceName in sources
            .Select(source => HostLabel(source.Uri))
            .Where(name => !String.IsNullOrWhiteSpace(name))
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string escaped = Regex.Escape(sourceName);

            // Attribution phrases are removed first, including their trailing punctuation. Example
            // with label "site": "According to site, the station sells it." becomes "the station
            // sells it."
            cleaned = Regex.Replace(
                cleaned,
                $@"\baccording to\s+{escaped}\b[,;:]?\s*|\b{escaped}(?:['’]s)?\s+(?:says|reports|states|notes|explains|confirms)\b[,;:]?\s*",
                "",
                RegexOptions.IgnoreCase);

            // A leftover label, optionally wrapped in parentheses or followed by a comma and four
            // digits, becomes a space; the next pattern then catches bare or possessive mentions.
            cleaned = Regex.Replace(
                cleaned,
                $@"\(?\s*\b{escaped}\b(?:,\s*\d{{4}})?\s*\)?",
                " ",
                RegexOptions.IgnoreCase);

            cleaned = Regex.Replace(
                cleaned,
                $@"\b{escaped}(?:['’]s)?\b",
                " ",
                RegexOptions.IgnoreCase);
        }

        cleaned = Regex.Replace(
            cleaned,
            @"\(\s*\)|\[\s*\]",
            " ");
        // Spaces before punctuation are removed, then a comma, semicolon or colon directly before
        // a sentence end keeps only the end mark. Example: "done ,." becomes "done,." and then
        // "done."
        cleaned = Regex.Replace(cleaned, @"\s+([,.;:!?])", "$1");
        cleaned = Regex.Replace(cleaned, @"([,;:])\s*([.!?])", "$2");

        return Regex.Replace(cleaned, @"\s+", " ").Trim();
    }

    /// <summary>
    /// Host labels are read from the right: trailing generic suffixes are skipped, then generic
    /// subdomain labels, and the first remaining label is returned. Example: labels docs, site, co,
    /// uk skip uk and co and return "site". If every label is skipped, the whole host is returned.
    /// </summary>
    private static string HostLabel(Uri uri)
    {
        string[] labels = uri.Host
            .Split('.', StringSplitOptions.RemoveEmptyEntries)
            .Where(label => !label.Equals("www", StringComparison.OrdinalIgnoreCase))
            .ToArray();

        var publicSuffixes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "com", "org", "net", "gov", "edu", "mil", "int",
            "co", "uk", "au", "ca", "nz", "io", "ai", "info",
            "biz", "dev", "app"
        };

        int index = labels.Length - 1;

        while (index >= 0 && publicSuffixes.Contains(labels[index]))
            index--;

        while (index >= 0 &&
               (labels[index] is "www" or "science" or "api" or "docs" or "developer" or "m"))
        {
            index--;
        }

        return index >= 0 ? labels[index] : uri.Host;
    }
    #region Helpers

    /// <summary>
    /// Two patterns are tried in order, neither anchored at the start, so leading filler is
    /// allowed. Example: "set Laumaia as my home system" matches the first and yields "Laumaia";
    /// "set my home system to Laumaia" fails the first, because it must end in "home", and matches
    /// the second. A leading "the" is removed before normalising.
    /// </summary>
    private static string? ExtractHomeSystem(string text)
    {
        string trimmed = text.Trim().TrimEnd('.', '?', '!');

        foreach (string pattern in new[]
        {
            @"(?:set|make|save|remember)\s+(?<system>.+?)\s+(?:as\s+)?(?:my\s+)?home(?:\s+system)?$",
            @"(?:set|make|save|remember)\s+(?:my\s+)?home(?:\s+system)?\s+(?:to|as)\s+(?<system>.+)$"
        })
        {
            var match = Regex.Match(
                trimmed,
                pattern,
                RegexOptions.IgnoreCase);

            if (match.Success)
            {
                string explicitSystem = match.Groups["system"].Value
                    .Trim()
                    .TrimEnd('.', '?', '!');

                explicitSystem = Regex.Replace(
                    explicitSystem,
                    @"^(?:the\s+)?",
                    "",
                    RegexOptions.IgnoreCase);

                return string.IsNullOrWhiteSpace(explicitSystem)
                    ? null
                    : NormaliseSystemName(explicitSystem);
            }
        }

        return null;
    }

    /// <summary>
    /// Seven patterns are tried in order and the first match wins. Example: "how many jumps to
    /// Sol?" becomes "Sol" through the second pattern, while "how many jumps are left" captures
    /// "are left", which contains "left" and so returns null to mean the plotted route. A leading
    /// "the star system" or "system" is removed.
    /// </summary>
    private static string? ExtractRouteDestination(string text)
    {
        string trimmed = text.Trim().TrimEnd('.', '?', '!');

        foreach (string pattern in new[]
        {
            @"(?:plot|set|calculate|plan|make|navigate|route|take me|tell me|work out|find out)\s+(?:a\s+)?(?:course|route|path)?\s*(?:to|for|how many jumps to|how long to)\s+(?<system>.+)$",
            @"how many jumps(?: away)?(?: is(?: it)?)?(?: from here)?(?: to)?\s+(?<system>.+)$",
            @"how long(?: will it take| does it take)?(?: me)?(?: to get| to travel| to reach)?(?: there)?(?: to)?\s+(?<system>.+)$",
            @"do i have enough fuel to make it(?: all the way)? to\s+(?<system>.+)$",
            @"(?:can i make it|will i make it)(?: all the way)? to\s+(?<system>.+)$",
            @"(?:can i reach|will i reach|do i have enough fuel to reach)\s+(?<system>.+)$",
            @"(?:how long to|how far to|what is the travel time to)\s+(?<system>.+)$"
        })
        {
            var match = Regex.Match(
                trimmed,
                pattern,
                RegexOptions.IgnoreCase);

            if (match.Success)
            {
                string explicitSystem = match.Groups["system"].Value
                    .Trim()
                    .TrimEnd('.', '?', '!');

                explicitSystem = Regex.Replace(
                    explicitSystem,
                    @"^(?:the\s+)?(?:star\s+)?system\s+",
                    "",
                    RegexOptions.IgnoreCase);

                // "my destination" or "jumps left" mean the plotted route, not a named system.
                return string.IsNullOrWhiteSpace(explicitSystem) ||
                       Regex.IsMatch(explicitSystem, @"\b(?:destination|route|left|remain(?:ing)?)\b", RegexOptions.IgnoreCase)
                    ? null
                    : NormaliseSystemName(explicitSystem);
            }
        }

        return null;
    }

    /// <summary>
    /// Turns spoken system names into written form. The word "space" is held as a control-character
    /// placeholder, spelled single letters are joined, and runs of digit words or digits are joined
    /// into one number. Example: "H I P one two three space four" becomes "HIP 123 4"; without the
    /// placeholder, "three four" would have merged into "1234".
    /// </summary>
    private static string NormaliseSystemName(string systemName)
    {
        var digitWords = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["zero"] = "0",
            ["oh"] = "0",
            ["one"] = "1",
            ["two"] = "2",
            ["three"] = "3",
            ["four"] = "4",
            ["five"] = "5",
            ["six"] = "6",
            ["seven"] = "7",
            ["eight"] = "8",
            ["nine"] = "9"
        };

        string normalised = systemName.Trim();

        normalised = Regex.Replace(
            normalised,
            @"\bspace\b",
            "\u001F",
            RegexOptions.IgnoreCase);

        // Runs of two or more single letters separated by whitespace, not touching other letters
        // or digits, are joined with no spaces. Matching ignores case, so spoken lower-case
        // letters join too.
        normalised = Regex.Replace(
            normalised,
            @"(?<![\p{L}\p{N}])(?:[A-Z]\s+){1,}[A-Z](?![\p{L}\p{N}])",
            match => Regex.Replace(match.Value, @"\s+", ""),
            RegexOptions.IgnoreCase);

        string numberToken =
            @"(?:zero|oh|one|two|three|four|five|six|seven|eight|nine|\d+)";

        // Each run is split into word tokens and each token is mapped through digitWords, with
        // numerals kept as they are; the tokens are concatenated, so "oh seven" becomes "07".
        normalised = Regex.Replace(
            normalised,
            $@"(?<![\p{{L}}\p{{N}}]){numberToken}(?:\s+{numberToken})*(?![\p{{L}}\p{{N}}])",
            match => string.Concat(Regex.Matches(match.Value, @"[\p{L}\p{N}]+")
                .Select(token =>
                    digitWords.TryGetValue(token.Value, out string? digit)
                        ? digit
                        : token.Value)),
            RegexOptions.IgnoreCase);

        normalised = normalised.Replace("\u001F", " ");

        normalised = Regex.Replace(
            normalised,
            @"\s+",
            " ").Trim();

        return normalised;
    }

    /// <summary>
    /// A plain substring test on lower-cased text; any listed phrase anywhere in the sentence
    /// counts.
    /// </summary>
    private static bool IsCurrentSystemReference(string text)
    {
        string lower = text.ToLowerInvariant();
        return new[] { "this system", "current system", "system we're in",
                       "system we are in", "here" }.Any(p => lower.Contains(p));
    }

    /// <summary>
    /// Four unanchored, case-insensitive alternatives cover jumps left on the route, jumps until
    /// the destination or route end, the next jump, and the next route system. Example: "how many
    /// jumps are left on my route" matches the first.
    /// </summary>
    private static bool IsRouteDistanceQuestion(string text)
    {
        string trimmed = text.Trim().TrimEnd('.', '?', '!');

        return Regex.IsMatch(
            trimmed,
            @"\bhow many jumps\b.*\b(?:left|remain(?:ing)?)\b.*\b(?:destination|route|journey|there)\b|" +
            @"\bhow many jumps\b.*\b(?:to|till|until)\s+(?:my\s+)?(?:destination|target|end of (?:the )?route)\b|" +
            @"\bwhat(?:'s| is) (?:the|my) next jump\b|" +
            @"\bwhat(?:'s| is) my next system on (?:the )?route\b",
            RegexOptions.IgnoreCase);
    }

    private static bool AsksAboutModuleAvailability(string text)
    {
        string lower = text.ToLowerInvariant();
        bool asksWhereToGet = new[]
        {
            "buy", "purchase", "stock", "available", "sells", "selling",
            "vendor", "outfitting", "where can i get", "where i can get",
            "where can i find", "where do i get", "where to buy",
            "can i buy", "find me"
        }.Any(lower.Contains);
        bool mentionsEngineering = new[]
        {
            "engineer", "engineering", "blueprint", "modification"
        }.Any(lower.Contains);

        return asksWhereToGet &&
               (!mentionsEngineering || new[]
               {
                   "buy", "purchase", "stock", "available", "sells",
                   "selling", "vendor", "outfitting"
               }.Any(lower.Contains));
    }

    /// <summary>
    /// Curly apostrophes are unified, other punctuation becomes spaces, apostrophes are dropped and
    /// whitespace is collapsed; the result must equal a listed phrase exactly. Example: "What's the
    /// time?" becomes "whats the time" and matches. "what time is it in London" is not an exact
    /// phrase, so it goes to the interpreter. Both time and date use the current culture's
    /// formatting.
    /// </summary>
    private static bool TryLocalClockAnswer(string text, out string answer)
    {
        string normalized = Regex.Replace(
            text.ToLowerInvariant().Replace('’', '\''),
            @"[^\p{L}\p{N}\s']",
            " ");
        normalized = normalized.Replace("'", string.Empty);
        normalized = Regex.Replace(normalized, @"\s+", " ").Trim();

        string[] timePhrases =
        {
            "what time is it", "what is the time", "whats the time",
            "tell me the time", "current time", "local time",
            "what time is it now", "do you know the time",
            "can you tell me the time"
        };

        string[] datePhrases =
        {
            "what is the date", "whats the date", "what is todays date",
            "whats todays date", "what date is it", "what day is it",
            "what is today", "what day is today", "tell me the date",
            "current date", "todays date"
        };

        DateTime now = DateTime.Now;

        if (timePhrases.Contains(normalized, StringComparer.Ordinal))
        {
            answer = $"It's {now.ToString("h:mm tt", CultureInfo.CurrentCulture)}.";
            return true;
        }

        if (datePhrases.Contains(normalized, StringComparer.Ordinal))
        {
            answer = $"It's {now.ToString("dddd, d MMMM", CultureInfo.CurrentCulture)}.";
            return true;
        }

        answer = string.Empty;
        return false;
    }

    /// <summary>
    /// True only when ConversationModeCommands recognised a mode phrase and the state it parsed
    /// equals the one requested.
    /// </summary>
    private static bool MatchesConversationMode(string spokenText, string aiName, bool enabled) =>
        ConversationModeCommands.TryGetState(spokenText, aiName, out bool state) && state == enabled;

    /// <summary>
    /// Lower-cases both strings and turns every run of non-letters and non-digits into one space
    /// before exact comparison. Example with the name "Venom": "Venom, exit program!" becomes
    /// "venom exit program" and matches.
    /// </summary>
    private static bool IsExitProgramCommand(string spokenText, string aiName)
    {
        string normalizedSpokenText = Regex.Replace(
            spokenText.ToLowerInvariant(),
            @"[^\p{L}\p{N}]+",
            " ").Trim();

        string normalizedAiName = Regex.Replace(
            aiName.ToLowerInvariant(),
            @"[^\p{L}\p{N}]+",
            " ").Trim();

        return normalizedSpokenText == "exit program" ||
               normalizedSpokenText == "close the program" ||
               normalizedSpokenText == "close program" ||
               normalizedSpokenText == $"{normalizedAiName} exit program" ||
               normalizedSpokenText == $"{normalizedAiName} close the program";
    }

    /// <summary>
    /// Maps a command id to the spoken acknowledgement Venom gives while it
    /// works.
    /// </summary>
    private static string GetSpokenAcknowledgement(string command)
    {
        // Action ids that have several phrasings pick one at random each time for variety; the
        // others return one fixed sentence. Station services that spend money warn about credits.
        // NONE and unknown ids get slightly different apologies.
        switch (command.ToUpperInvariant())
        {
            case "LIGHTS_ON": return OneOf(
                "Ship lights on.",
                "All right, lights are on.",
                "Turning the lights on now.");
            case "LIGHTS_OFF": return OneOf(
                "Ship lights off.",
                "All right, lights are off.",
                "Turning the lights off now.");
            case "GEAR_DOWN": return OneOf(
                "Landing gear coming down.",
                "Lowering the landing gear now.");
            case "GEAR_UP": return OneOf(
                "Landing gear coming up.",
                "Retracting the landing gear now.");
            case "HARDPOINTS_DEPLOY": return OneOf(
                "Hardpoints deploying.",
                "Weapons coming online.");
            case "HARDPOINTS_RETRACT": return OneOf(
                "Retracting hardpoints.",
                "Weapons stowed.");
            case "CARGO_SCOOP_DEPLOY": return OneOf(
                "Cargo scoop deploying.",
                "Deploying the cargo scoop now.");
            case "CARGO_SCOOP_RETRACT": return OneOf(
                "Cargo scoop retracting.",
                "Retracting the cargo scoop now.");
            case "FLIGHT_ASSIST_ON": return OneOf(
                "Flight assist on.",
                "Switching flight assist back on.");
            case "FLIGHT_ASSIST_OFF": return OneOf(
                "Flight assist off.",
                "Switching flight assist off.");
            case "POWER_SYSTEMS_MAX": return "Routing maximum power to systems; balancing the other pips.";
            case "POWER_ENGINES_MAX": return "Routing maximum power to engines; balancing the other pips.";
            case "POWER_WEAPONS_MAX": return "Routing maximum power to weapons; balancing the other pips.";
            case "POWER_SYSTEMS_PLUS_ONE": return "Adding a pip to systems.";
            case "POWER_ENGINES_PLUS_ONE": return "Adding a pip to engines.";
            case "POWER_WEAPONS_PLUS_ONE": return "Adding a pip to weapons.";
            case "POWER_EQUALIZE": return "Balancing the distributor evenly across all three systems.";
            case "FSD_ENGAGE": return "Engaging the frame shift drive. Your selected target determines supercruise or hyperspace.";
            case "SUPERCRUISE_ENGAGE": return "Engaging the frame shift drive for supercruise.";
            case "HYPERSPACE_ENGAGE": return "Engaging the frame shift drive for a hyperspace jump.";
            case "NEXT_ROUTE_SYSTEM": return "Targeting the next system on your route.";
            case "TARGET_NEXT": return "Cycling to the next target.";
            case "TARGET_NEXT_HOSTILE": return "Cycling to the next hostile target.";
            case "GALAXY_MAP_OPEN": return "Opening the Galaxy Map now.";
            case "STATION_SHIPYARD": return "Taking you to the shipyard.";
            case "STATION_CONTACTS": return "Opening station contacts.";
            case "STATION_REFUEL_ALL": return "Refuelling the ship now. This may cost credits.";
            case "STATION_RESTOCK_ALL": return "Restocking ship supplies. This may cost credits.";
            case "STATION_RESTOCK_LIMPETS": return "Restocking limpets. This may cost credits.";
            case "STATION_REPAIR_STRUCTURAL": return "Repairing the ship's structure. This may cost credits.";
            case "NONE": return "Sorry, I didn't understand that ship command. Please try again.";
            default: return "Sorry, I don't understand that command. Please try again.";
        }
    }

    /// <summary>
    /// Random.Shared.Next(n) returns 0 to n-1, so every option is reachable; every call here passes
    /// at least two options.
    /// </summary>
    private static string OneOf(params string[] options) =>
        options[Random.Shared.Next(options.Length)];

    /// <summary>
    /// Never returns an empty list: a null status gives one message, and otherwise the result is
    /// either the all-clear sentence or one "Warning:" line per problem, with the module inventory
    /// appended when requested.
    /// </summary>
    private static IReadOnlyList<string> BuildShipStatusResponses(
        EliteStatus? status,
        EliteShipLoadout? loadout,
        bool includeModuleInventory)
    {
        if (status is null)
        {
            return ["I can't read the ship status. Make sure Elite: Dangerous is running."];
        }

        var problems = new List<string>();
        if (status.LowFuel)
        {
            problems.Add($"Low fuel ({status.MainFuelTons:0.#} tonnes remaining).");
        }

        if (status.Overheating)
        {
            problems.Add("The ship is overheating.");
        }

        // An interdiction replaces the generic danger description, so the same event is not
        // reported twice.
        if (status.BeingInterdicted)
        {
            problems.Add("Interdiction in progress.");
        }
        else if (status.IsInDanger)
        {
            problems.Add(status.DescribeDanger());
        }

        if (status.FsdMassLocked)
        {
            problems.Add("The frame shift drive is mass locked.");
        }

        if (string.Equals(
            status.LegalState,
            "IllegalCargo",
            StringComparison.OrdinalIgnoreCase))
        {
            problems.Add("Illegal cargo is aboard.");
        }

        // Gear counts as a problem only when the ship is neither docked nor landed.
        if (!status.Docked && !status.Landed && status.LandingGearDown)
        {
            problems.Add("Landing gear is still deployed in flight.");
        }

        if (status.CargoScoopDeployed)
        {
            problems.Add("Cargo scoop is deployed.");
        }

        if (status.HardpointsDeployed)
        {
            problems.Add("Hardpoints are deployed.");
        }

        if (loadout is not null)
        {
            // The pattern "is < 0.50" excludes modules with no health value, so Health.Value is
            // safe inside the loop. Example: 0.425 is reported as 42.5% health.
            foreach (EliteShipModuleStatus module in loadout.Modules.Where(module =>
                         module.Health is < 0.50))
            {
                double percentage = module.Health!.Value * 100;
                problems.Add($"{module.Name} is damaged at {percentage:0.#}% health.");
            }
        }

        var responses = new List<string>();
        if (problems.Count == 0)
        {
            responses.Add("All clear. I don't see any active ship problems.");
        }
        else
        {
            responses.AddRange(problems.Select(issue => $"Warning: {issue}"));
        }

        if (includeModuleInventory)
        {
            responses.Add(DescribeFittedModules(loadout));
        }

        return responses;
    }

    /// <summary>
    /// A substring test against a list of module, weapon and ammunition phrasings; it decides
    /// whether a status reply also lists the fitted modules.
    /// </summary>
    private static bool AsksAboutModules(string text)
    {
        string lower = text.ToLowerInvariant();
        return new[]
        {
            "what modules", "which modules", "modules fitted",
            "modules installed", "what weapons", "which weapons",
            "weapons fitted", "weapons equipped", "what is fitted",
            "what's fitted", "what is installed", "what's installed",
            "module loadout", "module health", "health of my modules",
            "module condition", "damaged module", "broken module",
            "ammunition", "ammo", "weapon supplies", "module supplies",
            "consumables", "how many limpets"
        }.Any(lower.Contains);
    }

    /// <summary>
    /// Each module becomes "name in slot", with health and ammunition added when recorded, and
    /// modules are joined with ". ". A passenger cabin's clip value is read as passenger capacity.
    /// Example: clip 2 and hopper 200 give "2 in clip and 200 in reserve". The reply states when
    /// the loadout was recorded, in local time, and that it may be out of date.
    /// </summary>
    private static string DescribeFittedModules(EliteShipLoadout? loadout)
    {
        if (loadout is null || loadout.Modules.Count == 0)
        {
            return "I can't read the fitted modules yet; Elite: Dangerous hasn't recorded a ship loadout in its journal.";
        }

        string modules = string.Join(". ", loadout.Modules.Select(module =>
        {
            var fragments = new List<string> { $"{module.Name} in {module.Slot}" };
            if (module.Health is { } health)
            {
                fragments.Add($"{health * 100:0.#}% health");
            }
            if (module.AmmoInClip is not null || module.AmmoInHopper is not null)
            {
                string ammunition = module.Name.Contains(
                    "passenger cabin",
                    StringComparison.OrdinalIgnoreCase) &&
                    module.AmmoInClip is { } passengerCapacity
                        ? $"capacity for {passengerCapacity} passengers"
                    : module.AmmoInClip is { } clip && module.AmmoInHopper is { } reserve
                        ? $"{clip} in clip and {reserve} in reserve"
                    : module.AmmoInClip is { } clipOnly
                        ? $"{clipOnly} ammunition recorded"
                        : $"{module.AmmoInHopper} ammunition in reserve";
                fragments.Add(ammunition);
            }

            return string.Join(", ", fragments);
        }));

        string? snapshotTime = loadout.RecordedAt is { } recorded
                ? $"last recorded {recorded.ToLocalTime():d MMMM yyyy 'at' HH:mm}"
                : "from the last recorded loadout";
        string ship = string.IsNullOrWhiteSpace(loadout.Ship) ? "your ship" : $"your {loadout.Ship}";
        return $"The last journal record for {ship} is {snapshotTime}. {modules}. Ammunition and module health are from that loadout snapshot and may not reflect changes since then.";
    }

    /// <summary>
    /// Either no items or a total of zero counts as empty. At most five cargo types are named, with
    /// a count of the rest. Free space is clamped at zero. Example: capacity 64 with 70 tonnes
    /// aboard reports 0 tonnes free.
    /// </summary>
    private static string DescribeCargo(EliteCargoStatus? cargo, int? capacityTons)
    {
        if (cargo is null)
        {
            return "I can't read the cargo data. Make sure Elite: Dangerous is running.";
        }

        if (cargo.Items.Count == 0 || cargo.TotalCount == 0)
        {
            return capacityTons is { } emptyCapacity
                ? $"Your cargo hold is empty, with {emptyCapacity} tonnes of capacity available."
                : "Your cargo hold appears to be empty. I can't read its total capacity yet.";
        }

        string topCargo = string.Join(", ", cargo.Items.Take(5).Select(item =>
            $"{item.Count} tonnes of {item.Name}"));

        string moreText = cargo.Items.Count > 5
            ? $", and {cargo.Items.Count - 5} more types"
            : string.Empty;

        if (capacityTons is not null)
        {
            int capacity = capacityTons.Value;
            int freeSpace = Math.Max(0, capacity - cargo.TotalCount);

            return $"You're carrying {cargo.TotalCount} of {capacity} tonnes: {topCargo}{moreText}. " +
                   $"You have {freeSpace} tonnes of cargo space free.";
        }

        return $"You're carrying {cargo.TotalCount} tonnes: {topCargo}{moreText}. " +
               "I can't read the ship's total cargo capacity, so I can't calculate free space.";
    }

    private static void PrintStatusChanges(
        EliteStatus oldState,
        EliteStatus newState)
    {
        // Power-pip changes have their own dedicated line rather than a
        // generic ON/OFF change line.
        ElitePowerDistribution? oldPower = oldState.PowerDistribution;
        ElitePowerDistribution? newPower = newState.PowerDistribution;
        // Pips print only when both readings have a distribution and they differ; the new values
        // are shown with at most one decimal place.
        if (oldPower is not null && newPower is not null && oldPower != newPower)
        {
            Console.WriteLine(
                $"[{DateTime.Now:HH:mm:ss}] Power pips: " +
                $"SYS {newPower.Systems:0.#} / ENG {newPower.Engines:0.#} / WEP {newPower.Weapons:0.#}");
        }

        PrintChange("Landing gear", oldState.LandingGearDown, newState.LandingGearDown, "DEPLOYED", "RETRACTED");
        PrintChange("Shields", oldState.ShieldsUp, newState.ShieldsUp, "ONLINE", "OFFLINE");
        PrintChange("Supercruise", oldState.Supercruise, newState.Supercruise, "ENGAGED", "DISENGAGED");
        // Both values are inverted so that ON means flight assist is active.
        PrintChange("Flight assist", !oldState.FlightAssistOff, !newState.FlightAssistOff, "ON", "OFF");
        PrintChange("Hardpoints", oldState.HardpointsDeployed, newState.HardpointsDeployed, "DEPLOYED", "RETRACTED");
        PrintChange("Lights", oldState.LightsOn, newState.LightsOn, "ON", "OFF");
        PrintChange("Cargo scoop", oldState.CargoScoopDeployed, newState.CargoScoopDeployed, "DEPLOYED", "RETRACTED");
        PrintChange("Silent running", oldState.SilentRunning, newState.SilentRunning, "ON", "OFF");
        PrintChange("FSD charging", oldState.FsdCharging, newState.FsdCharging, "YES", "NO");
        PrintChange("Mass lock", oldState.FsdMassLocked, newState.FsdMassLocked, "ACTIVE", "CLEAR");
        PrintChange("Danger", oldState.IsInDanger, newState.IsInDanger, "YES", "NO");
    }

    /// <summary>
    /// Prints a timestamped line only when the value changed, choosing the label that matches the
    /// new value.
    /// </summary>
    private static void PrintChange(
        string name,
        bool oldValue,
        bool newValue,
        string trueText,
        string falseText)
    {
        if (oldValue != newValue)
        {
            string displayedValue = newValue ? trueText : falseText;
            Console.WriteLine($"[{DateTime.Now:HH:mm:ss}] {name}: {displayedValue}");
        }
    }

    /// <summary>
    /// Used once, for the first status reading; later readings print only their differences through
    /// PrintStatusChanges.
    /// </summary>
    private static void PrintFullStatus(EliteStatus status)
    {
        Console.WriteLine($"Lights:         {(status.LightsOn ? "ON" : "OFF")}");
        Console.WriteLine($"Landing gear:   {(status.LandingGearDown ? "DEPLOYED" : "RETRACTED")}");
        Console.WriteLine($"Hardpoints:     {(status.HardpointsDeployed ? "DEPLOYED" : "RETRACTED")}");
        Console.WriteLine($"Shields:        {(status.ShieldsUp ? "ONLINE" : "OFFLINE")}");
        Console.WriteLine($"Silent running: {(status.SilentRunning ? "ON" : "OFF")}");

        ElitePowerDistribution? power = status.PowerDistribution;
        if (power is not null)
        {
            Console.WriteLine(
                $"Power pips:     SYS {power.Systems:0.#} / ENG {power.Engines:0.#} / WEP {power.Weapons:0.#}");
        }

        Console.WriteLine();
    }

    #endregion
}
