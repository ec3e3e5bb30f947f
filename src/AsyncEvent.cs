/*
 * Calls the subscribers of a multicast async delegate one at a time, awaiting each before starting
 * the next, so they never overlap and run in invocation-list order. An exception from a subscriber
 * ends the loop and reaches the caller, and later subscribers are not called.
 */
namespace Shared;

/// <summary>
/// Raises an async event: each subscriber is awaited in turn; no subscriber is a completed task.
/// </summary>
public static class AsyncEvent
{
    public static async Task<bool> InvokeAsync(Func<Task<bool>>? handler)
    {
        // A null delegate has no subscribers, so nothing handled the event and the result is
        // false.
        if (handler == null)
            return false;

        var handled = false;
        foreach (var subscriber in handler.GetInvocationList().Cast<Func<Task<bool>>>())
        {
            // Because |= does not short-circuit, every subscriber still runs after one returns
            // true, and a single true makes the whole result true.
            handled |= await subscriber().ConfigureAwait(false);
        }

        return handled;
    }

    public static async Task InvokeAsync(Func<Task>? handler)
    {
        if (handler == null)
            return;

        foreach (var subscriber in handler.GetInvocationList().Cast<Func<Task>>())
        {
            await subscriber().ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T>(Func<T, Task>? handler, T arg)
    {
        if (handler == null)
            return;

        foreach (var subscriber in handler.GetInvocationList().Cast<Func<T, Task>>())
        {
            await subscriber(arg).ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T1, T2, T3>(Func<T1, T2, T3, Task>? handler, T1 arg1, T2 arg2, T3 arg3)
    {
        if (handler == null)
            return;

        foreach (var subscriber in handler.GetInvocationList().Cast<Func<T1, T2, T3, Task>>())
        {
            await subscriber(arg1, arg2, arg3).ConfigureAwait(false);
        }
    }
}
