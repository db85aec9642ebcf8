/*
 * Names output effects; Unknown is the zero value and so the default.
 */
namespace NorreVio.Core.Contracts;

public enum OutputEffect
{
    Unknown,
    Published,
    NotPublished,
    Producer,
    NoEffect,
    SafeCollapse,
}
