/*
 * Reads cover images from files, raw bytes or the profile store, normalizes them through the cover
 * codec and turns the result into frozen WPF image sources for the studio. Stored covers must
 * match their reference length, SHA-256 and PNG verification before they are normalized, and
 * normalized output is checked again before it is decoded. One static semaphore serializes
 * screenshot normalization, untrusted byte normalization and stored cover loading across all
 * instances. NormalizeSourceAsync reads without that semaphore.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Threading;
using NorreVio.Core.Contracts;
using NorreVio.Core.Domain;

namespace NorreVio.Desktop.Studio;

public sealed class StudioCoverLoader
{
    /// <summary>
    /// Static with a count of one, so only one guarded normalization runs per process at a time;
    /// each method that takes it releases it in finally.
    /// </summary>
    private static readonly SemaphoreSlim thumbnailDecode = new(1, 1);
    private IProfile7ApplicationStore store;
    private IProfileCoverCodec codec;
    public StudioCoverLoader(IProfile7ApplicationStore store,IProfileCoverCodec codec)
    {this.store=store;this.codec=codec;}
    internal IProfileCoverCodec Codec=>codec;
    /// <summary>
    /// The Math.Min below means maximumBytes can only lower the 16777216-byte cap: passing 33554432
    /// still rejects a 20000000-byte file.
    /// </summary>
    public async Task<CoverCodecResult> NormalizeSourceAsync(string path,CancellationToken cancellation=default,int maximumBytes=16777216)
    {
        await using var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.SequentialScan|FileOptions.Asynchronous);
        if(input.Length<=0||input.Length>Math.Min(maximumBytes,16777216))
            return new(CoverFailure.Unsupported,null);
        // The length is at most 16777216 by now, so the checked cast cannot overflow.
        var bytes=new byte[checked((int)input.Length)];
        await input.ReadExactlyAsync(bytes,cancellation).ConfigureAwait(false);
        // A one-byte probe after the exact read rejects the file if any bytes remain beyond the
        // measured length.
        if(await input.ReadAsync(new byte[1],cancellation).ConfigureAwait(false)!=0)
            return new(CoverFailure.Unsupported,null);
        return await codec.NormalizeAsync(bytes,cancellation).ConfigureAwait(false);
    }
    public static ImageSource Preview(NormalizedProfileCover image)=>PreviewImage(image,false);
    internal static ImageSource PreviewScreenshot(NormalizedProfileCover image)=>PreviewImage(image,true);
    private static ImageSource PreviewImage(NormalizedProfileCover image,bool screenshot)
    {
        // The screenshot flag only selects which verifier runs; both receive the declared pixel
        // size.
        bool verified=screenshot
            ?ManagedCoverPng.VerifyScreenshot(image.Png.AsSpan(),image.PixelWidth,image.PixelHeight)
            :ManagedCoverPng.Verify(image.Png.AsSpan(),image.PixelWidth,image.PixelHeight);
        // Convert.ToHexString yields uppercase hex and the comparison is ordinal, so Sha256 must
        // be stored in that form to match.
        if(!verified||Convert.ToHexString(SHA256.HashData(image.Png.AsSpan()))!=image.Sha256)
            throw ExceptionPresentation.Attach(new InvalidDataException("Normalized cover failed its bounded output check."),
                PresentationText.Text("Portability.Cover.InvalidOutput","Normalized cover failed its bounded output check."));
        using var stream=new MemoryStream(image.Png.ToArray(),false);
        // OnLoad decodes during EndInit, so the MemoryStream can be disposed when the method
        // returns; Freeze lets the image be used from other threads.
        BitmapImage result=new();result.BeginInit();result.CacheOption=BitmapCacheOption.OnLoad;
        // Only the width is capped, so aspect ratio is kept: a 3000-pixel-wide cover decodes at
        // 1024 wide, a 600-wide one at 600.
        result.DecodePixelWidth=Math.Min(1024,image.PixelWidth);result.StreamSource=stream;result.EndInit();
        result.Freeze();return result;
    }
    internal async Task<CoverCodecResult> NormalizeScreenshotAsync(string path,CancellationToken cancellation)
    {
        await thumbnailDecode.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            await using(var input=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,65536,FileOptions.Asynchronous))
            {
                long length=input.Length;
                if(length<=0||length>16777216)
                    return new(CoverFailure.Unsupported,null);
                var bytes=new byte[checked((int)input.Length)];
                await input.ReadExactlyAsync(bytes,cancellation).ConfigureAwait(false);
                // The Windows codec gets its screenshot-specific normalization; any other codec
                // falls back to general normalization.
                if(codec is NorreVio.Cover.Windows.WindowsProfileCoverCodec windows)
                    return await windows.NormalizeScreenshotAsync(bytes,cancellation).ConfigureAwait(false);
                return await codec.NormalizeAsync(bytes,cancellation).ConfigureAwait(false);
            }
        }
        finally{thumbnailDecode.Release();}
    }
    internal async Task<ImageSource> NormalizeUntrustedAsync(byte[] bytes,CancellationToken cancellation)
    {
        // Only 1 to 8388608 bytes are accepted, and out-of-range input returns null before waiting
        // on the semaphore.
        if(bytes.Length is<=0 or>8388608)
            return null;
        await thumbnailDecode.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var result=await codec.NormalizeAsync(bytes,cancellation).ConfigureAwait(false);
            return result.Failure==CoverFailure.None&&result.Image is not null?Preview(result.Image):null;
        }
        catch(Exception exception)when(exception is not OutOfMemoryException and not OperationCanceledException)
        {
            return null;
        }
        finally{thumbnailDecode.Release();}
    }
    public Task<StudioCoverResult> LoadAsync(Profile7Document document,CancellationToken cancellation=default)
        =>LoadAsync(new CompleteApplicationProfile(document),cancellation);
    public async Task<StudioCoverResult> LoadAsync(CompleteApplicationProfile document,CancellationToken cancellation=default)
    {
        ProfileCoverReference reference=document.Cover;
        // No reference means no cover and no error; a validation message returns a null image
        // carrying that text.
        if(reference is null)return new(null);
        if(document.ValidationError() is string cover)return new(null,cover);
        await thumbnailDecode.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // The Profile8 route is taken only when the store also implements the Profile8
            // interface. If neither route applies, the InvalidOperationException is caught below
            // and becomes a failure result.
            await using var stream=document.Profile8 is {} profile8&&store is IProfile8ApplicationStore coverStore
                ? await coverStore.OpenProfileCoverReadAsync(profile8,cancellation).ConfigureAwait(false)
                : document.Profile7 is {} profile7
                    ? await store.OpenProfileCoverReadAsync(profile7,cancellation).ConfigureAwait(false)
                    : throw ExceptionPresentation.Attach(new InvalidOperationException("The complete cover format is unsupported by this consumer."),
                        PresentationText.Text("Portability.Cover.UnsupportedConsumer","The complete cover format is unsupported by this consumer."));
            // The buffer is sized from the reference, not the stream. A shorter stream makes
            // ReadExactlyAsync throw, which the general handler reports, and a longer one fails
            // the probe.
            var bytes=new byte[checked((int)reference.Length)];
            await stream.ReadExactlyAsync(bytes,cancellation).ConfigureAwait(false);
            if(await stream.ReadAsync(new byte[1],cancellation).ConfigureAwait(false)!=0||
               Convert.ToHexString(SHA256.HashData(bytes))!=reference.Sha256||
               !ManagedCoverPng.Verify(bytes,reference.PixelWidth,reference.PixelHeight))
                return StudioCoverResult.Failure(PortabilityText.C(
                    "Cover.Identity","Configured cover failed its exact managed identity check."));
            string history=null;
            // Worker faults are retried on attempts 0 and 1 and given up on attempt 2, so there
            // are at most three codec calls. Giving up returns a superseded result with the last
            // fault observation instead of a failure.
            for(int attempt=0;;attempt++)
            {
                CoverCodecResult result=await codec.NormalizeAsync(bytes,cancellation).ConfigureAwait(false);
                // Checked after every codec call, so a cancelled load throws instead of reporting
                // the codec's result.
                cancellation.ThrowIfCancellationRequested();
                if(result.Failure==CoverFailure.WorkerFault)
                    history=$"Retained cover worker observation: {result.Failure}; operation {result.WorkerOperationId}; {result.Detail}; {result.Worker}";
                if(result.Failure==CoverFailure.WorkerFault&&attempt<2)continue;
                if(result.Failure==CoverFailure.WorkerFault)return new(null,null)
                {
                    Superseded=true,
                    HistoricalObservation=history
                };
                if(result.Failure!=CoverFailure.None||result.Image is not {} image)
                    return StudioCoverResult.Failure(
                        PortabilityText.C("Cover.Unavailable","Cover unavailable: "+result.Failure,
                            new PresentationTextDisplay(CoverResultPresentation.Failure(result.Failure))),history);
                // Output must keep the reference's exact dimensions and pass verification and its
                // own hash; this failure carries no history.
                if(image.PixelWidth!=reference.PixelWidth||image.PixelHeight!=reference.PixelHeight||
                   !ManagedCoverPng.Verify(image.Png.AsSpan(),image.PixelWidth,image.PixelHeight)||
                   Convert.ToHexString(SHA256.HashData(image.Png.AsSpan()))!=image.Sha256)
                    return StudioCoverResult.Failure(
                        PortabilityText.C("Cover.InvalidOutput","Normalized cover failed its bounded output check."));
                // A success after earlier worker faults still carries the last observation.
                var loaded=new StudioCoverResult(Preview(image)){HistoricalObservation=history};
                return loaded;
            }
        }
        catch(OperationCanceledException)when(cancellation.IsCancellationRequested)
        {
            throw;
        }
        catch(Exception exception)when(exception is not OutOfMemoryException)
        {
            // The exception's full text goes into the fallback message.
            return StudioCoverResult.Failure(PortabilityText.C(
                "Cover.ConfiguredUnavailable","Configured cover unavailable: "+exception,PortabilityText.Exception(exception)));
        }
        finally{thumbnailDecode.Release();}
    }
}
