/*
 * Checks AiTaskManager's queue. Tasks run one at a time in the order queued, and
 * AiTaskContext.Current is set to each task's own context while it runs. Records keep status,
 * messages, completion time and parent links. Follow-ups and plan steps become child tasks queued
 * behind current work. Cancellation works both before and during a run, a failure is recorded
 * without stalling later tasks, and questions need a listener.
 */
namespace Providers.AI.Tests;

public sealed class TaskManagerTests
{
    private readonly AiTaskManager manager = new();

    [Fact]
    public async Task TasksRunOneAtATimeInQueueOrderInsideTheirContext()
    {
        var log = new List<string>();
        // The gate holds the first task open so the other two can be seen waiting.
        var gate = new TaskCompletionSource();
        async Task<string> Work(string name, AiTaskContext context)
        {
            // The log is locked because work can resume on other threads.
            lock (log) log.Add("start " + name);
            Assert.Same(context, AiTaskContext.Current);
            context.ReportProgress("working on " + name);
            if (name == "first") await gate.Task;
            lock (log) log.Add("end " + name);
            return name;
        }

        // All three tasks are queued before anything awaits, so the third is still Queued while
        // the first waits on the gate.
        var runs = new[] { "first", "second", "third" }.Select(name => manager.RunAsync(name, "purpose " + name, context => Work(name, context))).ToArray();
        Assert.Equal(AiTaskStatus.Queued, manager.Tasks[2].Status);
        gate.SetResult();

        Assert.Equal(new[] { "first", "second", "third" }, await Task.WhenAll(runs));
        // Starts and ends never interleave, which shows only one task runs at a time.
        Assert.Equal(new[] { "start first", "end first", "start second", "end second", "start third", "end third" }, log);
        Assert.Equal(new[] { "first", "second", "third" }, manager.Tasks.Select(task => task.Name));
        Assert.All(manager.Tasks, task => Assert.Equal((AiTaskStatus.Succeeded, "working on " + task.Name), (task.Status, task.Messages.Single().Content)));
        Assert.All(manager.Tasks, task => Assert.NotNull(task.CompletedUtc));
        // Current is back to null outside any task.
        Assert.Null(AiTaskContext.Current);
    }

    [Fact]
    public async Task FollowUpsAndPlanStepsAreQueuedAsChildTasks()
    {
        var done = new TaskCompletionSource();
        // Children queued while a task runs go behind existing work: follow-up, then the plan
        // steps in order, then grandchild, which was enqueued only when follow-up ran.
        var root = await manager.RunAsync("root", "plan", context =>
        {
            context.EnqueueFollowUp("follow-up", child =>
            {
                child.EnqueueFollowUp("grandchild", _ =>
                {
                    done.SetResult();
                    return Task.CompletedTask;
                });
                return Task.CompletedTask;
            });
            context.QueuePlan("Publish", [new("draft", "Write the draft", _ => Task.CompletedTask), new("review", "Review it", _ => Task.CompletedTask)]);
            return Task.FromResult(context.TaskId);
        });
        await done.Task;

        var tasks = manager.Tasks.ToDictionary(task => task.Name);
        Assert.Equal(new[] { "root", "follow-up", "draft", "review", "grandchild" }, manager.Tasks.Select(task => task.Name));
        // Depth counts from the root: plan steps sit at 1 and grandchild at 2, and every
        // descendant keeps root as RootTaskId.
        Assert.Equal((root, "root", root, 1), (tasks["draft"].ParentTaskId, tasks["draft"].ParentTaskName, tasks["draft"].RootTaskId, tasks["draft"].Depth));
        Assert.Equal("Review it", tasks["review"].Purpose);
        var followUp = tasks["follow-up"];
        Assert.Equal((followUp.Id, "follow-up", root, 2), (tasks["grandchild"].ParentTaskId, tasks["grandchild"].ParentTaskName, tasks["grandchild"].RootTaskId, tasks["grandchild"].Depth));
        // The plan is logged on the root task as a numbered list of step name and purpose.
        Assert.Contains(tasks["root"].Messages, message => message.Role == "Plan" && message.Content.Contains("1. draft: Write the draft"));
    }

    [Fact]
    public async Task TasksCanBeCancelledWhileQueuedAndWhileRunning()
    {
        var started = new TaskCompletionSource<Guid>();
        // The running task blocks until its own token is cancelled; the queued one waits behind it
        // with a caller token.
        var running = manager.RunAsync("running", "wait", async context =>
        {
            started.SetResult(context.TaskId);
            await Task.Delay(Timeout.Infinite, context.CancellationToken);
            return 0;
        });
        var queuedWorkRan = false;
        using var caller = new CancellationTokenSource();
        var queued = manager.RunAsync("queued", "never runs", _ =>
        {
            queuedWorkRan = true;
            return Task.FromResult(1);
        }, caller.Token);

        var runningId = await started.Task;
        // Cancelling the caller's token stops the queued task before its work starts. Cancel
        // returns true for a running task once, then false, and false for an unknown id.
        caller.Cancel();
        Assert.True(manager.Cancel(runningId));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => running);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queued);
        Assert.False(queuedWorkRan);
        Assert.All(manager.Tasks, task => Assert.Equal(AiTaskStatus.Cancelled, task.Status));
        Assert.False(manager.Cancel(runningId));
        Assert.False(manager.Cancel(Guid.NewGuid()));
    }

    [Fact]
    public async Task FailuresAreRecordedAndTheQueueGoesOn()
    {
        var changes = 0;
        // Handlers may run on different threads, so the count uses Interlocked; only at least four
        // notifications across the two tasks are required.
        manager.TasksChanged += (_, _) => Interlocked.Increment(ref changes);

        // The original exception reaches the caller, its message becomes the task's Error, and the
        // next task still runs.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => manager.RunAsync<int>("broken", "fail", _ => throw new InvalidOperationException("provider down")));
        var next = await manager.RunAsync("next", "work", _ => Task.FromResult("ok"));

        Assert.Equal("provider down", error.Message);
        Assert.Equal((AiTaskStatus.Failed, "provider down"), (manager.Tasks[0].Status, manager.Tasks[0].Error));
        Assert.Equal("ok", next);
        Assert.True(changes >= 4);
    }

    [Fact]
    public async Task QuestionsNeedAListenerAndTheirWaitEndsOnCancel()
    {
        var question = new AiUserQuestion { Question = "Which season?" };

        // With no QuestionAsked handler attached, asking throws InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => manager.RunAsync("unheard", "ask", context => context.AskUserAsync(question)));

        // This handler never answers. It cancels the asking task, so the wait ends in cancellation
        // while the question stays in the log.
        manager.QuestionAsked += (_, asked) => manager.Cancel(manager.Tasks.Last().Id);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => manager.RunAsync("cancelled", "ask", context => context.AskUserAsync(question)));
        Assert.Equal(AiTaskStatus.Cancelled, manager.Tasks.Last().Status);
        Assert.Contains(manager.Tasks.Last().Messages, message => message.Role == "AI question" && message.Content == "Which season?");
    }
}
