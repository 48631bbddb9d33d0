/*
 * Listens through the Windows speech recognizer for phrases that begin with the configured name,
 * drops matches that are too weak or too short, and hands each accepted phrase to a callback.
 * RunAsync finds an English recognizer and loads all grammars once, then loops until cancelled.
 * Each pass either runs a chat turn with the microphone detached, or starts continuous
 * recognition, waits for one accepted phrase, stops the engine, detaches input and awaits the
 * callback. The isListening and isChatMode delegates are read on every pass or match, so changes
 * the caller makes take effect without a restart.
 */
using System.Speech.Recognition;
using System.Threading;
using VenomAI.Services;
using NAudio.Wave;

namespace VenomAI;

public sealed class WakeWordListener
{
    private readonly string _aiName;
    /// <summary>
    /// Called on each read of MinimumConfidence, so the threshold can change while the listener
    /// runs.
    /// </summary>
    private readonly Func<float> _minimumConfidenceProvider;

    public WakeWordListener(string aiName, Func<float>? minimumConfidenceProvider = null)
    {
        // A blank name falls back to "Venom". Trimming keeps the built phrases, such as name + "
        // stop listening", equal to the text the recognizer returns.
        _aiName = string.IsNullOrWhiteSpace(aiName)
            ? "Venom"
            : aiName.Trim();
        _minimumConfidenceProvider = minimumConfidenceProvider ?? (() => 0.94f);
    }

    private float MinimumConfidence
    {
        get
        {
            var configured = _minimumConfidenceProvider();

            // Example: a configured 0.30 becomes 0.50, 1.00 becomes 0.99, and the 0.94 default is
            // unchanged.
            return Math.Clamp(
                configured,
                0.50f,
                0.99f);
        }
    }

    /// <summary>
    /// Matches whose recorded audio is shorter than this are rejected.
    /// </summary>
    private static readonly TimeSpan MinimumWakeAudioDuration =
        TimeSpan.FromMilliseconds(400);

    public async Task RunAsync(
        Func<string, Task> onWakePhrase,
        Func<bool> isListening,
        CancellationToken cancellationToken,
        Func<bool>? isChatMode = null)
    {
        // Takes the first installed recognizer whose language is English, whatever its region.
        var recognizerInfo = SpeechRecognitionEngine.InstalledRecognizers()
            .FirstOrDefault(info =>
                info.Culture.TwoLetterISOLanguageName.Equals(
                    "en",
                    StringComparison.OrdinalIgnoreCase));

        if (recognizerInfo is null)
        {
            throw new InvalidOperationException(
                "No installed English Windows speech recognizer was found.");
        }

        using var recognizer =
            new SpeechRecognitionEngine(recognizerInfo);

        var wakeGrammar = new GrammarBuilder
        {
            Culture = recognizerInfo.Culture
        };

        wakeGrammar.Append(_aiName);

        recognizer.LoadGrammar(new Grammar(wakeGrammar));

        // Builds a grammar from the words in order, in the recognizer's culture, and loads it.
        void AddPhrase(
            params string[] words)
        {
            var builder = new GrammarBuilder
            {
                Culture = recognizerInfo.Culture
            };

            foreach (var word in words)
            {
                builder.Append(word);
            }

            recognizer.LoadGrammar(
                new Grammar(builder));
        }

        // These word sequences must match the strings compared in OnRecognized and after
        // detection; changing one without the other makes the phrase impossible to accept.
        var startPhrase =
            new GrammarBuilder
            {
                Culture = recognizerInfo.Culture
            };

        startPhrase.Append(_aiName);
        startPhrase.Append("start");
        startPhrase.Append("listening");

        recognizer.LoadGrammar(
            new Grammar(startPhrase));

        var stopPhrase =
            new GrammarBuilder
            {
                Culture = recognizerInfo.Culture
            };

        stopPhrase.Append(_aiName);
        stopPhrase.Append("stop");
        stopPhrase.Append("listening");

        recognizer.LoadGrammar(
            new Grammar(stopPhrase));

        var exitPhrase =
            new GrammarBuilder
            {
                Culture = recognizerInfo.Culture
            };

        exitPhrase.Append(_aiName);
        exitPhrase.Append("exit");
        exitPhrase.Append("program");

        recognizer.LoadGrammar(
            new Grammar(exitPhrase));

        // Each chat-mode phrase is split on single spaces and prefixed with the name; for example,
        // a phrase "a b" becomes the grammar name, a, b.
        foreach (var phrase in
            ConversationModeCommands.StartPhrases
            .Concat(
                ConversationModeCommands.StopPhrases))
        {
            AddPhrase(
                new[] { _aiName }
                .Concat(phrase.Split(' '))
                .ToArray());
        }

        // Short silence timeouts end an utterance 250 ms after speech stops, or 300 ms when the
        // match is ambiguous, so short commands are reported quickly.
        recognizer.EndSilenceTimeout =
            TimeSpan.FromMilliseconds(250);

        recognizer.EndSilenceTimeoutAmbiguous =
            TimeSpan.FromMilliseconds(300);

        recognizer.SetInputToDefaultAudioDevice();

        // Device -1 is the Windows default wave input; it is read only for the log line.
        var microphone =
            WaveIn.GetCapabilities(-1);

        Console.WriteLine(
            $"VENOM: Wake word recognizer: Windows Speech Recognition ({recognizerInfo.Name}).");

        Console.WriteLine(
            $"VENOM: Wake word microphone: Windows default input ({microphone.ProductName}).");

        Console.WriteLine(
            $"VENOM: Wake word filter: currently accepts matches at {MinimumConfidence:P0} confidence or higher " +
            $"and at least {MinimumWakeAudioDuration.TotalMilliseconds:0} ms of speech.");

        Console.WriteLine(
            $"VENOM: Waiting for the wake word '{_aiName}'.");

        while (!cancellationToken.IsCancellationRequested)
        {
            // In chat mode the recognizer's input is detached and the callback gets the
            // "__CHAT_TURN__" marker instead of a phrase; this repeats on each pass until
            // isChatMode turns false.
            if (isChatMode?.Invoke() == true)
            {
                recognizer.SetInputToNull();

                try
                {
                    await onWakePhrase("__CHAT_TURN__");
                }
                catch (OperationCanceledException)
                    when (cancellationToken.IsCancellationRequested)
                {
                    // Only a cancellation caused by the token ends the loop; other failures are
                    // logged and the next pass runs.
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        $"VENOM: Chat turn failed: {ex.Message}");
                }

                // Input is reattached only after chat mode ends; otherwise the next pass starts
                // another turn with input still detached.
                if (!isChatMode())
                {
                    recognizer.SetInputToDefaultAudioDevice();
                }

                continue;
            }

            // Both sources are new on each pass. RunContinuationsAsynchronously keeps the awaiting
            // code from running inside the recognizer's event callback when TrySetResult is
            // called.
            var wakeDetected =
                new TaskCompletionSource(
                    TaskCreationOptions
                        .RunContinuationsAsynchronously);

            var recognitionStopped =
                new TaskCompletionSource(
                    TaskCreationOptions
                        .RunContinuationsAsynchronously);

            // Written by OnRecognized on the recognizer's event thread and read after wakeDetected
            // completes.
            string? detectedPhrase = null;

            void OnRecognized(
                object? _,
                SpeechRecognizedEventArgs args)
            {
                var text = args.Result.Text.Trim();

                // While listening: the bare name, stop, exit or any chat-mode phrase is accepted.
                // While paused: only the start phrase, or a chat-mode phrase that turns chat on.
                // Other grammars still match but are dropped here.
                var isExpectedPhrase =
                    isListening()
                        ? text.Equals(
                            _aiName,
                            StringComparison.OrdinalIgnoreCase) ||
                          text.Equals(
                            _aiName + " stop listening",
                            StringComparison.OrdinalIgnoreCase) ||
                          text.Equals(
                            _aiName + " exit program",
                            StringComparison.OrdinalIgnoreCase) ||
                          IsChatModePhrase(text)
                        : text.Equals(
                            _aiName + " start listening",
                            StringComparison.OrdinalIgnoreCase) ||
                          ConversationModeCommands.TryGetState(
                              text,
                              _aiName,
                              out var chatEnabled) && chatEnabled;

                if (!isExpectedPhrase)
                {
                    return;
                }

                // Audio can be null; then audioIsLongEnough is false and the match is rejected.
                var audioDuration =
                    args.Result.Audio?.Duration;

                var minimumConfidence = MinimumConfidence;

                var confidenceIsStrongEnough =
                    args.Result.Confidence >= minimumConfidence;

                var audioIsLongEnough =
                    audioDuration.HasValue &&
                    audioDuration.Value >= MinimumWakeAudioDuration;

                // Example: confidence 0.90 against the 0.94 default fails, and the logged reason
                // names both values.
                if (!confidenceIsStrongEnough ||
                    !audioIsLongEnough)
                {
                    var reasons = new List<string>();

                    if (!confidenceIsStrongEnough)
                    {
                        reasons.Add(
                            $"confidence {args.Result.Confidence:P1} is below the " +
                            $"{minimumConfidence:P0} threshold");
                    }

                    if (!audioIsLongEnough)
                    {
                        reasons.Add(
                            $"audio is shorter than {MinimumWakeAudioDuration.TotalMilliseconds:0} ms");
                    }

                    Console.WriteLine(
                        "VENOM: Ignored a weak wake-word match (" +
                        string.Join("; ", reasons) +
                        $"; audio {audioDuration?.TotalMilliseconds ?? 0:N0} ms). ");

                    return;
                }

                detectedPhrase = text;

                Console.WriteLine(
                    $"VENOM: Wake-word match accepted " +
                    $"(confidence {args.Result.Confidence:P1}).");

                // TrySetResult, unlike SetResult, does not throw if a second accepted match
                // arrives before recognition is cancelled.
                wakeDetected.TrySetResult();
            }

            void OnCompleted(
                object? _,
                RecognizeCompletedEventArgs __)
            {
                // Raised when asynchronous recognition ends, including after RecognizeAsyncCancel,
                // so awaiting it confirms the engine has actually stopped.
                recognitionStopped.TrySetResult();
            }

            recognizer.SpeechRecognized += OnRecognized;
            recognizer.RecognizeCompleted += OnCompleted;

            var recognitionStarted = false;

            try
            {
                // Multiple mode keeps recognizing after each result, so rejected matches do not
                // end the session.
                recognizer.RecognizeAsync(
                    RecognizeMode.Multiple);

                // Tells the finally block whether recognition still has to be cancelled and
                // awaited.
                recognitionStarted = true;

                try
                {
                    await wakeDetected.Task.WaitAsync(
                        cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Breaking here still runs the finally block, which stops recognition and
                    // unhooks the handlers; input stays detached because the token is cancelled.
                    break;
                }

                // These flags only choose the log message; the callback receives the phrase
                // itself.
                var resumedThisSession =
                    string.Equals(
                        detectedPhrase,
                        _aiName + " start listening",
                        StringComparison.OrdinalIgnoreCase);

                var pausedThisSession =
                    string.Equals(
                        detectedPhrase,
                        _aiName + " stop listening",
                        StringComparison.OrdinalIgnoreCase);

                var shutdownRequested =
                    string.Equals(
                        detectedPhrase,
                        _aiName + " exit program",
                        StringComparison.OrdinalIgnoreCase);

                var chatModeRequested =
                    IsChatModePhrase(detectedPhrase ?? string.Empty);

                Console.WriteLine(
                    resumedThisSession
                        ? "VENOM: Listening resume phrase detected."
                        : pausedThisSession
                            ? "VENOM: Listening pause phrase detected."
                            : shutdownRequested
                                ? "VENOM: Exit program phrase detected."
                                : chatModeRequested
                                    ? "VENOM: Chat mode phrase detected."
                                    : "VENOM: Wake word detected.");
                // The engine is stopped and drained before input is detached and the callback
                // runs, so no further matches arrive while the command is handled.
                recognizer.RecognizeAsyncCancel();

                await recognitionStopped.Task.WaitAsync(
                    TimeSpan.FromSeconds(5),
                    cancellationToken);

                // Cleared so the finally block does not cancel and wait a second time.
                recognitionStarted = false;
                recognizer.SetInputToNull();

                try
                {
                    // Falls back to the bare name if no phrase was recorded.
                    await onWakePhrase(detectedPhrase ?? _aiName);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(
                        $"VENOM: Wake-word command failed: {ex.Message}");
                }
            }
            finally
            {
                // True only when the pass left early, through cancellation or an exception, while
                // recognition was still running.
                if (recognitionStarted)
                {
                    recognizer.RecognizeAsyncCancel();

                    try
                    {
                        // The wait is capped at five seconds, and a timeout is swallowed so the
                        // handlers are still unhooked.
                        await recognitionStopped.Task.WaitAsync(
                            TimeSpan.FromSeconds(5));
                    }
                    catch (TimeoutException)
                    {
                    }
                }

                // Unhooked on every pass, because each pass attaches new handlers bound to new
                // completion sources.
                recognizer.SpeechRecognized -= OnRecognized;
                recognizer.RecognizeCompleted -= OnCompleted;

                // Reattaches the microphone for the next pass; skipped when cancelled, since the
                // loop is about to end.
                if (!cancellationToken.IsCancellationRequested)
                {
                    recognizer.SetInputToDefaultAudioDevice();
                }
            }
        }
    }

    private bool IsChatModePhrase(string phrase)
    {
        // True for any phrase the helper maps to a chat-mode state, whether it turns chat on or
        // off.
        return ConversationModeCommands.TryGetState(
            phrase,
            _aiName,
            out _);
    }
}
