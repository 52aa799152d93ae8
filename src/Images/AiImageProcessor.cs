/*
 * Decodes any image format SkiaSharp can read and returns PNG bytes whose height is at most 1024
 * pixels, keeping the aspect ratio. Images at or below that height keep their size but are still
 * re-encoded as PNG.
 */
using SkiaSharp;

namespace Providers.AI.Images;

/// <summary>
/// Prepares images for AI requests: proportionally scales tall images down and re-encodes them as PNG.
/// </summary>
public sealed class AiImageProcessor : IAiImageProcessor
{
    public const int MaximumHeight = 1024;

    public byte[] ResizeToMaximumHeightPng(byte[] imageBytes)
    {
        ArgumentNullException.ThrowIfNull(imageBytes);
        using var codec = SKCodec.Create(new SKMemoryStream(imageBytes));
        // A missing codec and a failed decode both end in InvalidDataException.
        using var bitmap = (codec is null ? null : SKBitmap.Decode(codec))
            ?? throw new InvalidDataException("The image could not be decoded.");
        // Example: 3000×4000 becomes round(3000 × 1024 / 4000) = 768 wide and 1024 high; Math.Max
        // keeps a very narrow image at least 1 pixel wide.
        using var resized = bitmap.Height > MaximumHeight
            ? bitmap.Resize(
                new SKImageInfo(Math.Max(1, (int)Math.Round(bitmap.Width * (double)MaximumHeight / bitmap.Height)), MaximumHeight),
                new SKSamplingOptions(SKCubicResampler.Mitchell))
            : null;
        using var image = SKImage.FromBitmap(resized ?? bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        return data.ToArray();
    }
}
