/*
 * Reads a JSON file holding the engine session selection and opens the native engine session from
 * it. A file whose JSON deserializes to null raises InvalidDataException.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json;
using NorreVio.MicrophoneIntegration;

namespace NorreVio.Desktop;

internal static class NativeDesktopFactory
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    internal static async Task<IProductEngineSession> OpenAsync(
        string configuration, CancellationToken cancellation)
    {
        var selection = JsonSerializer.Deserialize<ProductEngineSessionSelection>(await File.ReadAllTextAsync(configuration, cancellation));
        if (selection is null)
        {
            throw new InvalidDataException("Native CABLE selection is missing.");
        }
        // Cancellation is checked again after the read, since ProductEngineSession.OpenAsync is
        // given no token.
        cancellation.ThrowIfCancellationRequested();
        return await ProductEngineSession.OpenAsync(selection);
    }
}
