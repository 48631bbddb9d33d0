/*
 * Immutable record pairing a category with display text and separate copy text.
 */
namespace VenomAI;

public sealed record RecentIntelEntry(string Category, string Text, string CopyText);
