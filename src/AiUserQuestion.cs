/*
 * Data shapes for a question an AI task puts to the user and the user's reply, which AiTaskManager
 * passes through its question event.
 */
using System.Threading.Channels;

namespace Providers.AI;

public sealed class AiQuestionField
{
    public string Label { get; init; } = string.Empty;
    public string Kind { get; init; } = "text";
    public string Group { get; init; } = string.Empty;
    public string[] Options { get; init; } = Array.Empty<string>();
}

public sealed class AiUserQuestion
{
    public string Question { get; init; } = string.Empty;
    public IReadOnlyList<AiQuestionField> Fields { get; init; } = Array.Empty<AiQuestionField>();
}

public sealed class AiUserAnswer
{
    /// <summary>
    /// Keys compare case-insensitively, so "Name" and "name" address the same entry.
    /// </summary>
    public Dictionary<string, string> Values { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public bool LetAiDecide { get; init; }
}
