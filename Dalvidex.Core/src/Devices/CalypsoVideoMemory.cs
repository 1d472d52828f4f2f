/*
 * Models the video chip's 32 MiB memory as a byte array that is allocated on the first guest
 * write, and decodes the display setup from the register block near its top. Read and Write fold
 * every offset into the array with a mask and count each access. ReadDisplayMode parses the
 * control word, the geometry and six layer registers into records without counting as reads.
 * CaptureFrame takes that result, picks the highest-indexed configured layer and converts its
 * 16bpp pixels into a BGRA image.
 */
namespace Dalvidex.Core.Devices;

/// <summary>
/// The Calypso video chip's 32 MiB memory, including its display register block and the six
/// layer mode registers. Reads of an untouched region return zero; writes are kept, so the
/// display configuration can be recovered afterwards (<see cref="CalypsoVideo.ReadDisplayMode"/>).
/// </summary>
public sealed class CalypsoVideo
{
    public const int VideoMemorySize = 0x0200_0000;

    /// <summary>
    /// Equals VideoMemorySize minus one, so ANDing with it folds any offset into the array; for
    /// example 0x0200_0010 becomes 0x10.
    /// </summary>
    private const uint VideoMemoryMask = 0x01FF_FFFF;

    private const uint DisplayRegisterBase = 0x01FD_0000;
    private const uint DisplayControl = DisplayRegisterBase;
    private const uint DisplayEnableBit = 0x8000_0000;
    private const uint HorizontalDisplayPeriod = DisplayRegisterBase + 8;
    /// <summary>
    /// The register readers below do not mask, so these fixed offsets must stay at least four bytes
    /// below the top of memory.
    /// </summary>
    private const uint VerticalDisplayPeriod = DisplayRegisterBase + 22;

    /// <summary>
    /// Each layer has three 32-bit words here: the mode word at the base, the origin at base+4 and
    /// the display offset at base+8.
    /// </summary>
    private static readonly uint[] LayerModeOffsets =
        [0x01FD_0020, 0x01FD_0030, 0x01FD_0040, 0x01FD_0058, 0x01FD_0070, 0x01FD_0088];

    /// <summary>
    /// Null until the first Write, so an untouched chip costs no 32 MiB allocation.
    /// </summary>
    private byte[] _memory;

    /// <summary>Number of guest write accesses observed (for debug tracing).</summary>
    public long WriteCount { get; private set; }

    /// <summary>Number of guest read accesses observed (for debug tracing).</summary>
    public long ReadCount { get; private set; }

    /// <summary>
    /// True once the guest has written this region (the backing array exists).
    /// </summary>
    public bool Touched => _memory is not null;

    /// <summary>Smallest guest write offset observed (inclusive), or <c>null</c> if none.</summary>
    public uint? FirstWrittenOffset { get; private set; }

    /// <summary>One past the largest guest write offset observed, or <c>null</c> if none.</summary>
    public uint? EndWrittenOffset { get; private set; }

    public uint Read(uint offset, int width)
    {
        ReadCount++;
        byte[] memory = _memory;
        if (memory is null)
        {
            // Memory that was never written reads as zero.
            return 0;
        }

        uint value = 0;
        uint masked = offset & VideoMemoryMask;
        for (int i = 0; i < width; i++)
        {
            // The byte at the lowest address ends up most significant; for example, bytes AB CD
            // read with width 2 give 0xABCD. Masking each byte lets an access at 0x01FF_FFFF wrap
            // around to offset 0.
            value = (value << 8) | memory[(masked + i) & VideoMemoryMask];
        }

        return value;
    }

    public void Write(uint offset, int width, uint value)
    {
        WriteCount++;
        byte[] memory = _memory ??= new byte[VideoMemorySize];
        uint masked = offset & VideoMemoryMask;
        for (int i = 0; i < width; i++)
        {
            // Stores the most significant byte first, mirroring Read; Write(0x100, 2, 0xABCD) puts
            // AB at 0x100 and CD at 0x101.
            int shift = 8 * (width - 1 - i);
            memory[(masked + i) & VideoMemoryMask] = (byte)(value >> shift);
        }

        // These bounds use the offset as passed, before masking.
        FirstWrittenOffset = FirstWrittenOffset is { } first ? Math.Min(first, offset) : offset;
        uint end = offset + (uint)width;
        EndWrittenOffset = EndWrittenOffset is { } last ? Math.Max(last, end) : end;
    }

    /// <summary>
    /// Returns an empty array before any write; otherwise a copy, so changes to the result leave
    /// the chip's memory alone.
    /// </summary>
    public byte[] Snapshot()
        => _memory is null ? [] : (byte[])_memory.Clone();

    /// <summary>
    /// Decode the display configuration from whatever was written: the display enable bit, the
    /// picture geometry, the layer enable bits and the six layer modes. Does not count as a guest
    /// read; <c>null</c> if the region was never written.
    /// </summary>
    public CalypsoDisplayMode ReadDisplayMode()
    {
        byte[] memory = _memory;
        if (memory is null)
        {
            return null;
        }

        // ReadRegister32 treats the byte at the given offset as least significant.
        uint control = ReadRegister32(memory, DisplayControl);
        var layers = new CalypsoLayer[LayerModeOffsets.Length];
        for (int index = 0; index < layers.Length; index++)
        {
            layers[index] = ReadLayer(memory, index);
        }

        // Each period register holds the size minus one, so a value of 639 gives a width of 640.
        // LayerEnableBits is bits 16 to 23 of the control word.
        return new CalypsoDisplayMode(
            DisplayEnabled: (control & DisplayEnableBit) != 0,
            Width: ReadRegister16(memory, HorizontalDisplayPeriod) + 1,
            Height: ReadRegister16(memory, VerticalDisplayPeriod) + 1,
            LayerEnableBits: (byte)(control >> 16),
            Layers: layers);
    }

    /// <summary>
    /// The picture the chip would be showing right now: the topmost configured layer, read from
    /// its display offset as little-endian 16bpp xRGB1555 and expanded to 8 bits per channel.
    /// <c>null</c> if the region was never written, there is no picture, the layer is not 16bpp,
    /// or the visible area is empty.
    /// </summary>
    public CalypsoFrame CaptureFrame()
    {
        byte[] memory = _memory;
        CalypsoDisplayMode mode = ReadDisplayMode();
        if (memory is null || mode is null || !mode.HasPicture)
        {
            return null;
        }

        CalypsoLayer layer = mode.VisibleLayer.Value;
        if (layer.BitsPerPixel != 16)
        {
            return null;
        }

        // Clamping to the stride keeps a row from reading into the next row's bytes.
        int width = Math.Min(mode.Width, layer.StridePixels);
        int height = Math.Min(mode.Height, layer.Height);
        if (width <= 0 || height <= 0)
        {
            return null;
        }

        var bgra = new byte[width * height * 4];
        uint origin = layer.DisplayOffset & VideoMemoryMask;
        for (int y = 0; y < height; y++)
        {
            // Rows advance by the stride in bytes, not by the visible width, and are masked so a
            // buffer near the top of memory wraps to the start.
            uint row = (origin + (uint)(y * layer.StrideBytes)) & VideoMemoryMask;
            int dst = y * width * 4;
            for (int x = 0; x < width; x++)
            {
                uint offset = (row + (uint)(x * 2)) & VideoMemoryMask;
                // Each pixel is a little-endian 16-bit word; bit 15 is not used.
                int pixel = memory[offset] | (memory[(offset + 1) & VideoMemoryMask] << 8);

                int red = (pixel >> 10) & 0x1F;
                int green = (pixel >> 5) & 0x1F;
                int blue = pixel & 0x1F;
                // Copying a channel's top bits into the low bits spreads 0 to 31 over the full 0
                // to 255 range: 31 gives 255, 16 gives 132 and 0 gives 0. Bytes are written blue,
                // green, red, then opaque alpha.
                bgra[dst] = (byte)((blue << 3) | (blue >> 2));
                bgra[dst + 1] = (byte)((green << 3) | (green >> 2));
                bgra[dst + 2] = (byte)((red << 3) | (red >> 2));
                bgra[dst + 3] = 0xFF;
                dst += 4;
            }
        }

        return new CalypsoFrame(width, height, bgra, layer.Index);
    }

    private static CalypsoLayer ReadLayer(byte[] memory, int index)
    {
        uint baseOffset = LayerModeOffsets[index];
        // Bit 31 selects 16 bits per pixel, bits 16 to 27 give the stride in 64-byte units, and
        // bits 0 to 11 give the height. For example, 0x8014_00F0 yields 16bpp, a stride of 20 × 64
        // = 1280 bytes and a height of 240.
        uint modeWord = ReadRegister32(memory, baseOffset);
        return new CalypsoLayer(
            Index: index,
            BitsPerPixel: (modeWord & DisplayEnableBit) != 0 ? 16 : 8,
            StrideBytes: (int)((modeWord >>> 16) & 0xFFF) * 64,
            Height: (int)(modeWord & 0xFFF),
            OriginOffset: ReadRegister32(memory, baseOffset + 4) & VideoMemoryMask,
            DisplayOffset: ReadRegister32(memory, baseOffset + 8) & VideoMemoryMask);
    }

    private static ushort ReadRegister16(byte[] memory, uint offset)
        => (ushort)(memory[offset] | (memory[offset + 1] << 8));

    private static uint ReadRegister32(byte[] memory, uint offset)
        => memory[offset]
            | ((uint)memory[offset + 1] << 8)
            | ((uint)memory[offset + 2] << 16)
            | ((uint)memory[offset + 3] << 24);
}

/// <summary>
/// Decoded display configuration: enable bit, geometry and layer enable bits, plus the six
/// layer modes.
/// </summary>
public sealed partial record CalypsoDisplayMode(
    bool DisplayEnabled,
    int Width,
    int Height,
    byte LayerEnableBits,
    System.Collections.Generic.IReadOnlyList<CalypsoLayer> Layers)
{
    /// <summary>
    /// Topmost layer that has a mode programmed (stride and height non-zero), or <c>null</c>.
    /// </summary>
    public CalypsoLayer? VisibleLayer
    {
        get
        {
            // Scans from the last index down, so a higher index counts as on top, and returns the
            // first layer that is configured.
            for (int i = Layers.Count - 1; i >= 0; i--)
            {
                if (Layers[i].Configured)
                {
                    return Layers[i];
                }
            }

            return null;
        }
    }
}

/// <summary>The picture a layer's display buffer shows: width × height, BGRA, 4 bytes per pixel,
/// top-down rows with stride == width (<see cref="CalypsoVideo.CaptureFrame"/>).</summary>
public sealed record CalypsoFrame(int Width, int Height, byte[] Pixels, int SourceLayer);

/// <summary>One layer's mode, decoded. A layer is configured once its stride and height are
/// non-zero.</summary>
public readonly record struct CalypsoLayer(
    int Index,
    int BitsPerPixel,
    int StrideBytes,
    int Height,
    uint OriginOffset,
    uint DisplayOffset)
{
    /// <summary>
    /// A layer whose mode word leaves the stride or height field at zero does not count as
    /// configured, so it is skipped when the visible layer is chosen.
    /// </summary>
    public bool Configured => StrideBytes > 0 && Height > 0;

    /// <summary>Stride in pixels, or 0 when no pixel size is set.</summary>
    public int StridePixels => BitsPerPixel == 0 ? 0 : StrideBytes * 8 / BitsPerPixel;
}
