/*
 * Names the managed audio formats WAV, Ogg Vorbis and Ogg Opus; Wav is the default.
 */
namespace NorreVio.Core.Domain;

public enum ManagedAudioFormat
{
    Wav,
    OggVorbis,
    OggOpus
}
