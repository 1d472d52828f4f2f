/*
 * Parses Motorola S-record text into one contiguous byte image. Parse walks the lines and hands
 * each non-blank one to ParseRecord. ParseRecord checks the record's length, hex digits and
 * checksum, then splits it into type, big-endian address and data. Parse keeps the data records,
 * takes the entry address from the termination record and rejects any record after it. It then
 * sorts the data by address, rejects overlaps and anything past the 32-bit limit, and copies the
 * records into one array that starts at the lowest address, with gaps counted and left zero. The
 * constructor hashes the finished array.
 */
namespace Dalvidex.Core.Memory;

public sealed class S19Image
{
    private S19Image(uint baseAddress, byte[] data, uint? entryAddress, int recordCount, int gapCount)
    {
        BaseAddress = baseAddress;
        Data = data;
        EntryAddress = entryAddress;
        RecordCount = recordCount;
        GapCount = gapCount;
        // The hash covers the flattened array, so zero-filled gaps affect it; Convert.ToHexString
        // gives uppercase hex.
        Sha256 = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));
    }

    public uint BaseAddress { get; }
    public byte[] Data { get; }
    public uint? EntryAddress { get; }
    public int RecordCount { get; }
    public int GapCount { get; }
    public string Sha256 { get; }

    public static S19Image Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadLines(path));
    }

    public static S19Image Parse(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);

        // Records are buffered rather than written straight into the image because they may arrive
        // in any address order, and the base address is only known once all of them are read.
        var dataRecords = new List<(uint Address, byte[] Data)>();
        uint? entryAddress = null;
        int recordCount = 0;
        int lineNumber = 0;
        bool terminationSeen = false;

        foreach (string line in lines)
        {
            // The counter advances before blank lines are skipped, so error messages give the
            // physical line number.
            lineNumber++;
            string trimmed = line.Trim();
            if (trimmed.Length == 0)
            {
                continue;
            }

            // Only blank lines may follow a termination record.
            if (terminationSeen)
            {
                throw Failure(lineNumber, "record found after the termination record");
            }

            var record = ParseRecord(trimmed, lineNumber);
            // Counts every valid record, including the S0 header and the termination record.
            recordCount++;
            switch (record.Type)
            {
                case '0':
                    break;
                case '1' or '2' or '3':
                    // Empty data records are dropped so they cannot set the base address or trip
                    // the overlap check.
                    if (record.Data.Length != 0)
                    {
                        dataRecords.Add((record.Address, record.Data));
                    }
                    break;
                case '7' or '8' or '9':
                    entryAddress = record.Address;
                    terminationSeen = true;
                    break;
                default:
                    throw Failure(lineNumber, $"unsupported record type S{record.Type}");
            }
        }

        if (dataRecords.Count == 0)
        {
            throw new S19FormatException("No data records were found.");
        }

        // Sorting lets one pass find overlaps and gaps; two non-empty records at the same address
        // always fail the overlap check below.
        dataRecords.Sort(static (left, right) => left.Address.CompareTo(right.Address));
        uint baseAddress = dataRecords[0].Address;
        ulong imageEnd = baseAddress;
        ulong cursor = baseAddress;
        long gapCount = 0;

        foreach (var record in dataRecords)
        {
            ulong start = record.Address;
            ulong end = start + (ulong)record.Data.Length;
            // The end is exclusive, so a record ending exactly at 0x100000000 is still accepted.
            if (end > uint.MaxValue + 1UL)
            {
                throw new S19FormatException(
                    $"Data record at 0x{record.Address:X8} extends beyond the 32-bit address space.");
            }
            if (start < cursor)
            {
                throw new S19FormatException($"Overlapping data record at 0x{record.Address:X8}.");
            }
            // For example, 16 bytes at 0x100 move the cursor to 0x110, and a next record at 0x120
            // adds 16 gap bytes, which stay zero in the array.
            gapCount += (long)(start - cursor);
            cursor = end;
            imageEnd = Math.Max(imageEnd, end);
        }

        ulong size = imageEnd - baseAddress;
        // The size must fit in an int so the array can be allocated.
        if (size > int.MaxValue || gapCount > int.MaxValue)
        {
            throw new S19FormatException("The flattened S-record image is too large.");
        }
        var data = new byte[(int)size];
        foreach (var record in dataRecords)
        {
            record.Data.CopyTo(data, checked((int)(record.Address - baseAddress)));
        }

        return new S19Image(baseAddress, data, entryAddress, recordCount, (int)gapCount);
    }

    private static (char Type, uint Address, byte[] Data) ParseRecord(string line, int lineNumber)
    {
        if (line.Length < 4 || line[0] != 'S')
        {
            // A first line with non-printable characters is reported as a non-text file rather
            // than as a malformed record.
            throw Failure(lineNumber, lineNumber == 1 && !IsPrintableText(line)
                ? "the file is not S-record text at all, so this dump is unreadable"
                : "line is not an S-record");
        }

        char type = line[1];
        int addressBytes = type switch
        {
            '0' or '1' or '9' => 2,
            '2' or '8' => 3,
            '3' or '7' => 4,
            _ => throw Failure(lineNumber, $"unsupported record type S{type}"),
        };

        byte bytesAfterCount;
        byte[] payload;
        try
        {
            bytesAfterCount = byte.Parse(
                line.AsSpan(2, 2),
                System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture);
            // The count covers address, data and checksum bytes at two hex digits each; for S1
            // with count 0x13 the line must be 4 + 38 = 42 characters.
            int expectedLength = 4 + (bytesAfterCount * 2);
            if (line.Length != expectedLength)
            {
                throw Failure(lineNumber, $"record length is {line.Length} characters; expected {expectedLength}");
            }
            payload = Convert.FromHexString(line[4..]);
        }
        catch (S19FormatException)
        {
            throw;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentOutOfRangeException)
        {
            throw Failure(lineNumber, "record contains invalid hexadecimal data", exception);
        }

        // This also guarantees a non-empty payload, so payload[^1] below always has a checksum
        // byte.
        if (bytesAfterCount < addressBytes + 1)
        {
            throw Failure(lineNumber, "byte count is too short for the address and checksum");
        }

        // The byte sum of count, address, data and checksum wraps modulo 256 and must be 0xFF; for
        // example, count 0x03, address 0x0000 and checksum 0xFC add up to 0xFF.
        byte checksumTotal = bytesAfterCount;
        foreach (byte value in payload)
        {
            checksumTotal += value;
        }
        if ((checksumTotal & 0xff) != 0xff)
        {
            byte expected = (byte)(~(bytesAfterCount + payload[..^1].Sum(value => value)));
            throw Failure(lineNumber,
                $"checksum mismatch: got {payload[^1]:X2}, expected {expected:X2}");
        }

        uint address = 0;
        for (int index = 0; index < addressBytes; index++)
        {
            // Address bytes are read big-endian.
            address = (address << 8) | payload[index];
        }
        int dataLength = bytesAfterCount - addressBytes - 1;
        if (type is '7' or '8' or '9' && dataLength != 0)
        {
            throw Failure(lineNumber, $"termination record S{type} contains data");
        }
        // Copies only the data bytes, leaving out the address and the trailing checksum.
        var data = payload.AsSpan(addressBytes, dataLength).ToArray();
        return (type, address, data);
    }

    private static bool IsPrintableText(string line)
    {
        foreach (char character in line)
        {
            if (character is '\t' || (character >= ' ' && character <= '~'))
            {
                continue;
            }
            return false;
        }
        return true;
    }

    private static S19FormatException Failure(int lineNumber, string message)
        => new($"Line {lineNumber}: {message}.");

    private static S19FormatException Failure(int lineNumber, string message, Exception innerException)
        => new($"Line {lineNumber}: {message}.", innerException);
}
