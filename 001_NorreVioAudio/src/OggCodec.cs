/*
 * Names the codec inside an Ogg stream, with None as the zero default.
 */
namespace NorreVio.Audio;

internal enum OggCodec
{
    None,
    Vorbis,
    Opus,
}
