/*
 * Frame range with an exclusive end; e.g. 100 to 48100 gives 48000 frames, one second at 48000 Hz.
 */
namespace NorreVio.Core.Domain
{
	public sealed record VariantTrim(int StartFrame,int EndFrame)
	{
		public const int SampleRate=48000;
		public int Frames=>EndFrame-StartFrame;
		public bool IsWellFormed=>StartFrame>=0&&EndFrame>StartFrame;
		public bool Fits(int decodedFrames)=>IsWellFormed&&EndFrame<=decodedFrames;
	}
}
