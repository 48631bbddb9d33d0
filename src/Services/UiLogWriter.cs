/*
 * Every Write overload ends up in Write(char), which buffers characters until a newline. The event
 * is raised after the lock is released, so handlers never run while the buffer is held. Text
 * without a final newline stays buffered.
 */
using System.IO;
using System.Text;

namespace VenomAI.Services;

/// <summary>
/// Receives console output from VENOM and raises an event for each complete line.
/// </summary>
public sealed class UiLogWriter : TextWriter
{
    private readonly object _gate = new();
    private readonly StringBuilder _pending = new();

    /// <summary>
    /// Static, so subscribers get lines from every instance.
    /// </summary>
    public static event Action<string>? MessageWritten;

    public override Encoding Encoding => Encoding.UTF8;

    public override void Write(char value)
    {
        string? completedLine = null;

        lock (_gate)
        {
            if (value == '\n')
            {
                // Trimming \r turns CRLF endings into plain lines.
                completedLine = _pending.ToString().TrimEnd('\r');
                _pending.Clear();
            }
            else
            {
                _pending.Append(value);
            }
        }

        if (completedLine is not null)
            MessageWritten?.Invoke(completedLine);
    }

    public override void Write(string? value)
    {
        if (value is null) return;
        foreach (char character in value)
            Write(character);
    }

    public override void WriteLine(string? value)
    {
        Write(value);
        Write('\n');
    }
}
