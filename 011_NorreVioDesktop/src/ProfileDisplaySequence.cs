/*
 * Keeps the highest completion number admitted, raising it atomically. For example, with 5 held,
 * Admit(5) returns false and Admit(7) returns true.
 */
namespace NorreVio.Desktop;

internal sealed class ProfileDisplaySequence
{
    private int value;

    public int Admitted => Volatile.Read(in value);

    public bool Admit(int completed)
    {
        for (var current = Volatile.Read(in value); ;)
        {
            if (completed <= current) return false;
            var observed = Interlocked.CompareExchange(ref value, completed, current);
            if (observed == current) return true;
            current = observed;
        }
    }
}
