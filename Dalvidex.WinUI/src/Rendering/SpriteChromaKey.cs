/*
 * Turns encoded sprite bytes into a PNG with the background keyed out: the bytes go into an
 * in-memory stream, are decoded to straight-alpha BGRA pixels, keyed by ChromaKey, then re-encoded
 * as PNG and copied back to a byte array. A null source throws, and a null result means keying
 * reported failure.
 */
using System.IO;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Dalvidex.Editing;

namespace Dalvidex.WinUI.Rendering;

public static class SpriteChromaKey
{
    public static async Task<byte[]> MakeKeyedPngAsync(byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);

        using InMemoryRandomAccessStream input = new();
        await BitmapCrop.WriteAsync(input, source);

        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(input);
        int width = (int)decoder.PixelWidth;
        int height = (int)decoder.PixelHeight;
        PixelDataProvider pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);
        // The encoder below is given this same array, so whatever TryKeyBackground leaves in it is
        // what ends up in the PNG.
        byte[] bgra = pixels.DetachPixelData();
        if (!ChromaKey.TryKeyBackground(bgra, width, height, 40))
        {
            return null;
        }

        using InMemoryRandomAccessStream output = new();
        BitmapEncoder encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, output);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            (uint)width,
            (uint)height,
            decoder.DpiX > 0 ? decoder.DpiX : 96,
            decoder.DpiY > 0 ? decoder.DpiY : 96,
            bgra);
        await encoder.FlushAsync();
        output.Seek(0);

        using MemoryStream copy = new();
        await output.AsStreamForRead().CopyToAsync(copy);
        return copy.ToArray();
    }
}
