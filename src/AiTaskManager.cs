/*
 * Queues AI work as AiTaskRecord entries and runs them one after another on a single background
 * loop that the constructor starts. RunAsync wraps the caller's work, adds it to the shared task
 * list and the channel, and then awaits a completion source. Finish settles that source with the
 * result, the exception or a cancellation. While work runs it gets an AiTaskContext, through which
 * it can ask the host a question via QuestionAsked or enqueue follow-up tasks linked to their
 * parent and root. Each state change raises TasksChanged, so a host can re-read the Tasks
 * snapshot.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Serilog;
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

/// <summary>
/// Mutable state of one unit of work; the move from Queued to Running happens under a lock on the
/// record itself, so the queued-cancellation callback in Enqueue and RunTaskAsync cannot both claim
/// it.
/// </summary>
public sealed class AiTaskRecord
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Name { get; init; } = string.Empty;
    public string Purpose { get; init; } = string.Empty;
    public string CurrentAction { get; internal set; }
    public Guid? ParentTaskId { get; init; }
    public string? ParentTaskName { get; init; }
    /// <summary>
    /// Null for top-level tasks; follow-ups take the parent's root, or the parent's id when it has
    /// none, so a whole chain of follow-ups shares the first task's id, while Depth counts 0, 1, 2
    /// down the chain.
    /// </summary>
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
    /// <summary>
    /// Cancelled by Cancel or by the caller's token, and handed to the work through the context.
    /// </summary>
    internal CancellationTokenSource Cancellation { get; } = new();
    /// <summary>
    /// Returns object so tasks of any result type share one queue; RunAsync casts the result back.
    /// </summary>
    internal Func<AiTaskContext, Task<object?>>? Work { get; init; }
    internal TaskCompletionSource<object?>? Completion { get; init; }
    internal CancellationTokenRegistration CallerCancellation { get; set; }
}

/// <summary>
/// Runs AI work one task at a time in queue order, with a visible log, questions to the user, and follow-ups.
/// </summary>
public sealed class AiTaskManager
{
    /// <summary>
    /// Only ProcessQueueAsync reads, matching SingleReader; being unbounded, TryWrite does not
    /// reject items while the writer is open.
    /// </summary>
    private readonly Channel<AiTaskRecord> queue = Channel.CreateUnbounded<AiTaskRecord>(new UnboundedChannelOptions { SingleReader = true });
    /// <summary>
    /// Also serves as the lock for its own access; records are only added here, never removed.
    /// </summary>
    private readonly List<AiTaskRecord> tasks = new();

    public AiTaskManager()
    {
        // The loop is not awaited; it runs for as long as the channel yields items.
        _ = Task.Run(ProcessQueueAsync);
    }

    /// <summary>Raised when a task asks the user a question; the host answers through <see cref="AiUserQuestionEventArgs.Response"/>.</summary>
    public event EventHandler<AiUserQuestionEventArgs>? QuestionAsked;

    /// <summary>Raised whenever a task's state or log changes.</summary>
    public event EventHandler? TasksChanged;

    /// <summary>A snapshot of every task, oldest first.</summary>
    public IReadOnlyList<AiTaskRecord> Tasks
    {
        get
        {
            lock (tasks)
            {
                // Returns a copy so callers can iterate without holding the lock.
                return tasks.ToArray();
            }
        }
    }

    /// <summary>
    /// Awaits the work's result; the returned task rethrows the work's exception or ends cancelled
    /// when the task is cancelled before or while running.
    /// </summary>
    public async Task<T> RunAsync<T>(
        string name,
        string purpose,
        Func<AiTaskContext, Task<T>> work,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(work);
        var task = new AiTaskRecord
        {
            Name = name,
            Purpose = purpose,
            CurrentAction = "Waiting in the queue",
            Work = async context => await work(context).ConfigureAwait(false),
            Completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously)
        };
        // If the token is already cancelled, Register runs the callback at once, and the
        // registration in Enqueue then fires immediately too, so the task is finished as Cancelled
        // without its work running.
        task.CallerCancellation = cancellationToken.Register(() => task.Cancellation.Cancel());
        Enqueue(task);
        return (T)(await task.Completion!.Task.ConfigureAwait(false))!;
    }

    /// <summary>Cancels a queued or running task.</summary>
    public bool Cancel(Guid taskId)
    {
        var task = Tasks.FirstOrDefault(item => item.Id == taskId);
        // Finished tasks cannot be cancelled again, so they report false.
        if (task is null || task.Status is not (AiTaskStatus.Queued or AiTaskStatus.Running))
        {
            return false;
        }

        // A queued task is finished at once by the callback from Enqueue; a running one stops only
        // when its work observes the token.
        task.Cancellation.Cancel();
        return true;
    }

    private void Enqueue(AiTaskRecord task)
    {
        lock (tasks)
        {
            tasks.Add(task);
        }

        // Once cancelled, a record still in the channel stays there, but RunTaskAsync skips it
        // because its status is no longer Queued.
        task.Cancellation.Token.Register(() =>
        {
            lock (task)
            {
                if (task.Status == AiTaskStatus.Queued)
                {
                    Finish(task, AiTaskStatus.Cancelled, null, null);
                }
            }
        });
        Log.Debug("Queued AI task {TaskName} ({TaskId})", task.Name, task.Id);
        queue.Writer.TryWrite(task);
        OnChanged();
    }

    /// <summary>
    /// Passed to the context as its follow-up delegate; the follow-up has no caller token, and its
    /// result is always null.
    /// </summary>
    private Guid EnqueueFollowUp(AiTaskRecord parent, string name, string purpose, Func<AiTaskContext, Task> work)
    {
        var task = new AiTaskRecord
        {
            Name = name,
            Purpose = purpose,
            CurrentAction = "Waiting in the queue",
            ParentTaskId = parent.Id,
            ParentTaskName = parent.Name,
            RootTaskId = parent.RootTaskId ?? parent.Id,
            Depth = parent.Depth + 1,
            Work = async context =>
            {
                await work(context).ConfigureAwait(false);
                return null;
            },
            Completion = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously)
        };
        Enqueue(task);
        return task.Id;
    }

    private async Task ProcessQueueAsync()
    {
        await foreach (var task in queue.Reader.ReadAllAsync().ConfigureAwait(false))
        {
            await RunTaskAsync(task).ConfigureAwait(false);
        }
    }

    private async Task RunTaskAsync(AiTaskRecord task)
    {
        lock (task)
        {
            // Skips records that were cancelled while they waited in the queue.
            if (task.Status != AiTaskStatus.Queued)
            {
                return;
            }

            task.Status = AiTaskStatus.Running;
        }

        task.CurrentAction = string.IsNullOrWhiteSpace(task.Purpose) ? task.Name : task.Purpose;
        OnChanged();
        var context = new AiTaskContext(
            task,
            (question, cancellationToken) => AskUserAsync(task, question, cancellationToken),
            EnqueueFollowUp,
            task.Cancellation.Token,
            OnChanged);
        try
        {
            object? result;
            // The activation scope ends as soon as the work returns or throws, before Finish runs.
            using (AiTaskContext.Activate(context))
            {
                result = await task.Work!(context).ConfigureAwait(false);
            }

            Finish(task, AiTaskStatus.Succeeded, result, null);
        }
        catch (OperationCanceledException) when (task.Cancellation.IsCancellationRequested)
        {
            Finish(task, AiTaskStatus.Cancelled, null, null);
        }
        catch (Exception exception)
        {
            Finish(task, AiTaskStatus.Failed, null, exception);
        }
    }

    /// <summary>
    /// Sets the visible state and raises TasksChanged before settling Completion; the TrySet calls
    /// keep a second Finish on the same record from throwing.
    /// </summary>
    private void Finish(AiTaskRecord task, AiTaskStatus status, object? result, Exception? exception)
    {
        task.Status = status;
        task.Error = exception?.Message;
        task.CurrentAction = status.ToString();
        task.CompletedUtc = DateTimeOffset.UtcNow;
        task.CallerCancellation.Dispose();
        Log.Debug("AI task {TaskName} ({TaskId}) {Status}. {Error}", task.Name, task.Id, status, task.Error);
        OnChanged();
        if (exception is not null)
        {
            task.Completion?.TrySetException(exception);
        }
        else if (status == AiTaskStatus.Cancelled)
        {
            task.Completion?.TrySetCanceled(task.Cancellation.Token);
        }
        else
        {
            task.Completion?.TrySetResult(result);
        }
    }

    /// <summary>
    /// Throws if nobody subscribes; otherwise the wait ends when the host sets the response or when
    /// either the call's token or the task's token cancels it.
    /// </summary>
    private async Task<AiUserAnswer> AskUserAsync(AiTaskRecord task, AiUserQuestion question, CancellationToken cancellationToken)
    {
        var handler = QuestionAsked ?? throw new InvalidOperationException("The AI task asked a question, but nothing is listening for AI questions.");
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, task.Cancellation.Token);
        var response = new TaskCompletionSource<AiUserAnswer>(TaskCreationOptions.RunContinuationsAsynchronously);
        using var registration = cancellation.Token.Register(() => response.TrySetCanceled(cancellation.Token));
        task.CurrentAction = "Waiting for your answer";
        OnChanged();
        // Subscribers run synchronously on the calling thread and receive the same response
        // source.
        handler(this, new AiUserQuestionEventArgs(question, response));
        var answer = await response.Task.ConfigureAwait(false);
        task.CurrentAction = string.IsNullOrWhiteSpace(task.Purpose) ? task.Name : task.Purpose;
        OnChanged();
        return answer;
    }

    private void OnChanged() => TasksChanged?.Invoke(this, EventArgs.Empty);
}
