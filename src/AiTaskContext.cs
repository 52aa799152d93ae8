/*
 * Gives provider code running inside one managed task a handle for logging messages, recording the
 * engine, model and key actually used, asking the user questions and queuing follow-up tasks. It
 * does this by changing the shared AiTaskRecord and by calling delegates supplied by its owner.
 * Activate publishes a context through an AsyncLocal so Current finds it anywhere in the same
 * async flow, and the returned scope restores whichever context was active before. Each message
 * write locks the record's Messages list and then invokes the optional updated callback outside
 * that lock.
 */
namespace Providers.AI;

/// <summary>
/// Supplies provider implementations with task-scoped logging, cancellation,
/// user interaction, and follow-up work without coupling them to a manager UI.
/// </summary>
public sealed class AiTaskContext
{
    /// <summary>
    /// AsyncLocal values flow into awaited continuations and child tasks, but a value set inside an
    /// async method does not flow back out to its caller.
    /// </summary>
    private static readonly AsyncLocal<AiTaskContext?> ActiveContext = new();

    private sealed class ContextScope(AiTaskContext? previous) : IDisposable
    {
        private int _disposed;

        public void Dispose()
        {
            // Interlocked.Exchange ensures that repeated or concurrent Dispose calls restore the
            // previous context at most once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
            ActiveContext.Value = previous;
            previous = null;
        }
    }

    private readonly AiTaskRecord task;
    private readonly Func<AiUserQuestion, CancellationToken, Task<AiUserAnswer>> askUser;
    private readonly Func<AiTaskRecord, string, string, Func<AiTaskContext, Task>, Guid> enqueueFollowUp;
    private readonly Action? updated;

    public AiTaskContext(
        AiTaskRecord task,
        Func<AiUserQuestion, CancellationToken, Task<AiUserAnswer>> askUser,
        Func<AiTaskRecord, string, string, Func<AiTaskContext, Task>, Guid> enqueueFollowUp,
        CancellationToken cancellationToken,
        Action? updated = null)
    {
        this.task = task;
        this.askUser = askUser;
        this.enqueueFollowUp = enqueueFollowUp;
        this.updated = updated;
        TaskId = task.Id;
        CancellationToken = cancellationToken;
    }

    public static AiTaskContext? Current => ActiveContext.Value;

    public Guid TaskId { get; }

    public CancellationToken CancellationToken { get; }

    /// <summary>Updates the managed task with the actual provider/model/key selected at runtime.</summary>
    public void SetProviderMetadata(string engine, string model, string keyName)
    {
        // All three values are checked before any is assigned, so an invalid argument leaves the
        // record untouched rather than partly updated.
        ArgumentException.ThrowIfNullOrWhiteSpace(engine);
        ArgumentException.ThrowIfNullOrWhiteSpace(model);
        ArgumentException.ThrowIfNullOrWhiteSpace(keyName);
        task.Engine = engine;
        task.Model = model;
        task.KeyName = keyName;
        updated?.Invoke();
    }

    /// <summary>
    /// The previous value is captured before the new one is set, so disposing the scope returns
    /// Current to exactly what it was.
    /// </summary>
    internal static IDisposable Activate(AiTaskContext context)
    {
        var previous = ActiveContext.Value;
        ActiveContext.Value = context;
        return new ContextScope(previous);
    }

    /// <summary>Adds a log line only when the same task does not already contain it.</summary>
    public void AddInteractionMessage(string role, string content)
    {
        lock (task.Messages)
        {
            // A duplicate is matched on exact role and content against every earlier message, and
            // updated is only invoked when a line was actually added.
            if (task.Messages.Any(message => message.Role == role && message.Content == content))
                return;
            task.Messages.Add(new AiTaskMessage(DateTimeOffset.Now, role, content));
        }

        updated?.Invoke();
    }

    /// <summary>Queues follow-up work visibly as another managed task.</summary>
    public Guid EnqueueFollowUp(string name, Func<AiTaskContext, Task> work)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(work);
        AddMessage("Plan", "Queued follow-up AI task: " + name);
        // The name is passed as both string arguments, whereas QueuePlan passes the step's purpose
        // as the second one.
        return enqueueFollowUp(task, name, name, work);
    }

    /// <summary>
    /// Records a structured plan and queues every step in order. Each step remains visible as a
    /// managed task so its exact provider/model/request and cancellation contract can be inspected.
    /// </summary>
    public IReadOnlyList<Guid> QueuePlan(string objective, IReadOnlyList<AiTaskPlanStep> steps)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(objective);
        ArgumentNullException.ThrowIfNull(steps);
        if (steps.Count == 0 || steps.Count > 12)
            throw new ArgumentOutOfRangeException(nameof(steps), "A plan must contain between 1 and 12 queued steps.");
        // Null steps are rejected here, before the Trim calls below could fail on them.
        if (steps.Any(step => step == null || string.IsNullOrWhiteSpace(step.Name) || string.IsNullOrWhiteSpace(step.Purpose) || step.Work == null))
            throw new ArgumentException("Every plan step needs a name, purpose, and work handler.", nameof(steps));
        // Names are compared after trimming and ignoring case, so "Fetch" and " fetch " count as
        // duplicates.
        if (steps.Select(step => step.Name.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).Count() != steps.Count)
            throw new ArgumentException("Plan step names must be unique.", nameof(steps));
        CancellationToken.ThrowIfCancellationRequested();
        AddMessage("Plan", "Objective: " + objective.Trim() + Environment.NewLine + string.Join(Environment.NewLine,
            steps.Select((step, index) => $"{index + 1}. {step.Name.Trim()}: {step.Purpose.Trim()}")));
        var result = new List<Guid>(steps.Count);
        foreach (var plannedStep in steps)
        {
            // If cancellation arrives mid-loop, the steps already enqueued stay queued, the method
            // throws, and the closing progress message is not written.
            CancellationToken.ThrowIfCancellationRequested();
            var id = enqueueFollowUp(task, plannedStep.Name.Trim(), plannedStep.Purpose.Trim(), plannedStep.Work);
            result.Add(id);
        }
        AddMessage("Progress", $"Queued {result.Count} planned follow-up task(s).");
        return result;
    }

    public void ReportProgress(string update)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(update);
        AddMessage("Progress", update.Trim());
    }

    public void ReportDecisionSummary(string summary)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(summary);
        AddMessage("Plan", "Decision summary: " + summary.Trim());
    }

    public void ReportResult(string result)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(result);
        AddMessage("Result", result.Trim());
    }

    /// <summary>
    /// Unlike AddInteractionMessage, this always appends, even when an identical line already
    /// exists.
    /// </summary>
    public void AddMessage(string role, string content)
    {
        lock (task.Messages)
        {
            task.Messages.Add(new AiTaskMessage(DateTimeOffset.Now, role, content));
        }

        // The callback runs once per added message, after the lock has been released.
        updated?.Invoke();
    }

    public Task<AiUserAnswer> AskUserAsync(AiUserQuestion question,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(question);
        if (string.IsNullOrWhiteSpace(question.Question))
            throw new ArgumentException("The AI question must contain text.", nameof(question));

        AddMessage("AI question", question.Question);
        // The question is logged before the delegate runs, and the caller's token is passed on
        // rather than the context's CancellationToken.
        return askUser(question, cancellationToken);
    }
}
