/*
 * Immutable record of one host event: timing, sequence numbers, window handle, visibility and an
 * optional queue delay.
 */
namespace NorreVio.Overlay;
public sealed record OverlayHostObservation(string Event,double Milliseconds,long WindowGeneration,long PublicationSequence,long RequestSequence,long Hwnd,bool Visible,bool EditorOpen,string Detail){public double?QueuedMilliseconds{get;init;}}
