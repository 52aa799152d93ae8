/*
 * Pairs an AI question with the completion source a handler completes to deliver its answer.
 */
namespace Providers.AI;

public sealed class AiUserQuestionEventArgs(AiUserQuestion question,
    TaskCompletionSource<AiUserAnswer> response) : EventArgs
{
    public AiUserQuestion Question { get; } = question;
    public TaskCompletionSource<AiUserAnswer> Response { get; } = response;
}
