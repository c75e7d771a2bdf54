/*
 * Runs asynchronous work on a dispatcher queue's thread and returns a task that completes or
 * faults when that work finishes.
 */
using Microsoft.UI.Dispatching;

namespace App.Interop;

internal static class DispatcherQueueExtensions
{
    public static Task EnqueueAsync(this DispatcherQueue dispatcher, Func<Task> work)
    {
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        dispatcher.TryEnqueue(async () =>
        {
            try { await work(); completion.SetResult(); }
            catch (Exception ex) { completion.SetException(ex); }
        });
        return completion.Task;
    }
}
