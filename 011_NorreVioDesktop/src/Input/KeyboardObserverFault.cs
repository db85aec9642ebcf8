namespace NorreVio.Input;

/// A failure of the keyboard observer itself (its hook, thread or native sampling), as opposed to a
/// failure of the work an observation was delivered to.
public sealed class KeyboardObserverFault : Exception
{
    public KeyboardObserverFault(string message) : base(message) { }

    public KeyboardObserverFault(Exception inner) : base("The keyboard observer failed: " + inner.Message, inner) { }

    /// Runs an observer call and marks any failure it raises as an observer fault.
    public static async Task<T> Wrap<T>(Func<Task<T>> call)
    {
        try
        {
            return await call();
        }
        catch (Exception error) when (error is not KeyboardObserverFault and not OperationCanceledException and not OutOfMemoryException)
        {
            throw new KeyboardObserverFault(error);
        }
    }
}
