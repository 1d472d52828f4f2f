using System.Buffers.Binary;

namespace Dalvidex.Layout;

/// <summary>
/// The pixel size of a PNG or JPEG image, read from its header without decoding
/// the picture.
/// </summary>
public static class ImageDimensions
{
	private static ReadOnlySpan<byte> PngSignature => [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A];

	/// <summary>The image's width and height, or <c>null</c> when it is neither a readable PNG nor JPEG.</summary>
	public static (int Width, int Height)? Read(byte[] bytes)
	{
		ArgumentNullException.ThrowIfNull(bytes);
		ReadOnlySpan<byte> data = bytes;
		// A PNG opens with its signature and then the IHDR chunk, whose first two fields are the
		// width and the height, big-endian.
		if (data.Length >= 24 && data[..8].SequenceEqual(PngSignature) && data.Slice(12, 4).SequenceEqual("IHDR"u8))
		{
			return Positive(BinaryPrimitives.ReadInt32BigEndian(data[16..]), BinaryPrimitives.ReadInt32BigEndian(data[20..]));
		}

		if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8)
		{
			return null;
		}

		// A JPEG is a run of marker segments; the first start-of-frame segment holds the height
		// and then the width. C4, C8 and CC share the range but are not frames.
		var at = 2;
		while (at + 9 <= data.Length && data[at] == 0xFF)
		{
			var marker = data[at + 1];
			if (marker is 0xFF or 0x01 or (>= 0xD0 and <= 0xD8))
			{
				// Fill bytes and the markers that carry no length.
				at += marker == 0xFF ? 1 : 2;
				continue;
			}

			if (marker is >= 0xC0 and <= 0xCF and not (0xC4 or 0xC8 or 0xCC))
			{
				return Positive(BinaryPrimitives.ReadUInt16BigEndian(data[(at + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(data[(at + 5)..]));
			}

			var length = BinaryPrimitives.ReadUInt16BigEndian(data[(at + 2)..]);
			if (length < 2)
			{
				return null;
			}

			at += 2 + length;
		}

		return null;
	}

	private static (int Width, int Height)? Positive(int width, int height) => width > 0 && height > 0 ? (width, height) : null;
}
