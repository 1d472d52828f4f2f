/*
 * Crops PNG bytes to a pixel rectangle without touching disk. The bytes are loaded into one
 * in-memory stream and decoded with a transform whose bounds select the region. The cropped BGRA
 * pixels are then re-encoded as PNG into a second stream and copied out as a byte array.
 * WriteAsync loads bytes into a stream and rewinds it, ready for the decoder.
 */
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Dalvidex.WinUI.Rendering;

/// Crops a PNG to an exact pixel rectangle, entirely in memory.
public static class BitmapCrop
{
    public static async Task<byte[]> CropToPngAsync(byte[] source, BitmapBounds bounds)
    {
        ArgumentNullException.ThrowIfNull(source);
        using var sourceStream = new InMemoryRandomAccessStream();
        await WriteAsync(sourceStream, source);
        var decoder = await BitmapDecoder.CreateAsync(sourceStream);
        var pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform { Bounds = bounds },
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        using var output = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        // The output size is the bounds size, and DPI falls back to 96 whenever the decoder
        // reports zero, so the encoder is never handed a zero DPI.
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            bounds.Width,
            bounds.Height,
            decoder.DpiX > 0 ? decoder.DpiX : 96,
            decoder.DpiY > 0 ? decoder.DpiY : 96,
            pixels.DetachPixelData());
        await encoder.FlushAsync();
        output.Seek(0);

        using var result = new MemoryStream();
        await output.AsStreamForRead().CopyToAsync(result);
        return result.ToArray();
    }

    internal static async Task WriteAsync(IRandomAccessStream stream, byte[] bytes)
    {
        var writer = new DataWriter(stream);
        writer.WriteBytes(bytes);
        await writer.StoreAsync();
        await writer.FlushAsync();
        // Detaching leaves the stream usable without the writer, and seeking back to 0 lets the
        // decoder start reading at the first byte.
        writer.DetachStream();
        stream.Seek(0);
    }
}
