/*
 * Three async seams: preparing an audio import from a source string, compressing a managed wave
 * stream, and loading or saving application settings.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NorreVio.Core.Domain;

namespace NorreVio.Core.Contracts;

public interface IAudioSourceImporter
{
	Task<IPreparedAudioSource> PrepareImportAsync(string source,
		CancellationToken cancellation);
}

public interface IManagedAudioCompressor
{
	bool CompressionEnabled { get; }

	Task<IPreparedAudioSource> CompressManagedAsync(Stream wave,
		CancellationToken cancellation);
}

public interface IApplicationSettingsStore
{
	Task<DocumentLoad<ApplicationSettings>> LoadAsync(CancellationToken cancellation = default);

	/// <summary>
	/// Saves a whole settings snapshot; load results come wrapped in DocumentLoad rather than as
	/// bare settings.
	/// </summary>
	Task<DocumentWrite> SaveAsync(ApplicationSettings snapshot,
		CancellationToken cancellation = default);
}
