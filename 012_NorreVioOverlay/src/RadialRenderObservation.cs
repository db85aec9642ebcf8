namespace NorreVio.Overlay;

using System.Windows;
using NorreVio.Core.Contracts;

/// <summary>Typed record of the WPF-owned radial render confirmation.</summary>
public sealed record RadialRenderObservation(
    long Publication,
    long? WindowGeneration,
    RadialSessionView Radial,
    long? GeometryGeneration,
    Point? CenterDip,
    double Milliseconds);
