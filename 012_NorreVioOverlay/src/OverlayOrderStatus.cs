/*
 * Immutable snapshot of topmost-ordering settings, hook count and session lock state.
 */
using NorreVio.Core.Domain;

namespace NorreVio.Overlay;

public sealed record OverlayOrderStatus(TopmostStrategy? RequestedStrategy, bool NativeTopmost, int WindowEventHooks, bool CompatibilityTimerRunning, bool SessionLocked);
