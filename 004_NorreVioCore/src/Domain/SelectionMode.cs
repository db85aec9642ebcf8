/*
 * Selection is Sequential, the zero and default value, or Random.
 */
namespace NorreVio.Core.Domain;

public enum SelectionMode
{
    Sequential,
    Random
}
