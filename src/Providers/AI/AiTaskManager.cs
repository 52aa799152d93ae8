using System.Collections.Concurrent;
using System.Text.Json;
using Serilog.Events;

namespace Providers.AI;

public sealed record AiTaskMessage(
    DateTimeOffset Timestamp,
    string Role,
    string Content);

public sealed record AiTaskPlanStep(
    string Name,
    string Purpose,
    Func<AiTaskContext, Task> Work);

public sealed class AiTaskRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public string CurrentAction { get; internal set; }
    public Guid? ParentTaskId { get; init; }
    public string? ParentTaskName { get; init; }
    internal Guid? RootTaskId { get; init; }
    internal int Depth { get; init; }
    public AiTaskStatus Status { get; internal set; }
    public string Engine { get; internal set; } = string.Empty;
    public string Model { get; internal set; } = string.Empty;
    public string KeyName { get; internal set; } = string.Empty;
    public string? Error { get; internal set; }
    public DateTimeOffset CreatedUtc { get; init; } = DateTimeOffset.UtcNow;
    public DateTimeOffset? CompletedUtc { get; internal set; }
    public List<AiTaskMessage> Messages { get; } = new();
    internal CancellationTokenSource Cancellation { get; } = new();
    internal Func<AiTaskContext, Task<object?>>? Work { get; init; }
    internal TaskCompletionSource<object?>? Completion { get; init; }
    internal CancellationTokenRegistration CallerCancellation { get; set; }
}
