using System.Globalization;

namespace Providers.AI;

/// <summary>
/// Adds a shared, concise time-awareness contract to every AI provider request.
/// </summary>
public static class CurrentAiContext
{
    /// <summary>
    /// Whitespace-only instructions are replaced by the context alone; otherwise the trimmed
    /// instructions come first, then a blank line, then the context.
    /// </summary>
    public static string AddFreshnessInstructions(string systemInstructions)
    {
        ArgumentNullException.ThrowIfNull(systemInstructions);

        // The clock is read on each call, so every request carries its own build time; the
        // invariant culture keeps the format the same under any machine locale, with an offset
        // such as +02:00.
        var currentContext =
            $"Current date and time: {DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)} " +
            $"(local time zone: {TimeZoneInfo.Local.Id}). Treat this as the current date and time. " +
            "For current or time-sensitive facts, use the most recent information available to you, " +
            "including live data sources or tools when available. State when current information cannot be verified; " +
            "do not imply that you checked a live source if you did not.";

        // The system prompt is the safest place for global behavior. Do not insert
        // other dates/metadata into user prompts: models can mistake that for a command.
        return string.IsNullOrWhiteSpace(systemInstructions)
            ? currentContext
            : $"{systemInstructions.Trim()}\n\n{currentContext}";
    }

    /// <summary>
    /// Appends a compact time context suited for image-generation prompts.
    /// Do not use full system-prompt instructions here; many image models treat
    /// that as text to draw.
    /// </summary>
    public static string AddImageFreshnessContext(string imagePrompt)
    {
        ArgumentNullException.ThrowIfNull(imagePrompt);

        var context =
            $"Current date and time: {DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)} " +
            $"(local time zone: {TimeZoneInfo.Local.Id}). Use the most recent available information for any time-sensitive elements in this image request; " +
            "do not invent current facts when no live source is available. This is context only: do not render the date/time or add text unless requested.";

        return $"{imagePrompt.Trim()}\n\n{context}";
    }
}
