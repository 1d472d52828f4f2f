/*
 * Emulates a ccTalk bill validator at address 40 that answers valid requests from host address 1,
 * assembling its frames byte by byte itself. It identifies itself, keeps the inhibit registers the
 * host writes, and reports an empty bill event buffer, since no note is ever inserted. SaveState
 * and RestoreState carry the inhibit registers and any unfinished frame.
 */
namespace Dalvidex.Core.Devices;

public sealed class CcTalkNoteAcceptor : ICcTalkPeripheral
{
    public const byte Address = 40;
    private const byte HostAddress = 1;
    private const byte AckHeader = 0;
    private const byte NakHeader = 5;
    private const int BufferedEventCapacity = 5;
    private readonly CcTalkPortFrames _frames = new();

    public CcTalkNoteAcceptor(CabinetNoteAcceptorIdentity? identity = null)
    {
        Identity = identity ?? CabinetNoteAcceptorCatalog.InnovativeTechnologyNv9;
    }

    public CabinetNoteAcceptorIdentity Identity { get; }
    private ushort InhibitMask { get; set; }
    private byte MasterInhibit { get; set; }

    public byte[]? ReceiveByte(byte value, long cycle, int port = 0)
    {
        byte[]? complete = _frames.Accept(port, value);
        // A frame for another address, from any source but host 1, or failing CcTalkCodec.IsValid
        // gets no reply at all, whereas a valid request with an unknown header gets a NAK.
        if (complete is null || complete[0] != Address || complete[2] != HostAddress || !CcTalkCodec.IsValid(complete))
        {
            return null;
        }
        // Byte 1 is the data length and the data starts after the destination, length, source and
        // header bytes.
        ReadOnlySpan<byte> data = complete.AsSpan(4, complete[1]);
        return complete[3] switch
        {
            1 => ResetDevice(),
            154 => Ack(),
            159 => Reply(new byte[1 + BufferedEventCapacity * 2]),
            192 => ReplyText(Identity.ProductCode),
            227 => Reply([MasterInhibit]),
            228 when data.Length == 1 => SetMasterInhibit(data[0]),
            230 => Reply([(byte)InhibitMask, (byte)(InhibitMask >> 8)]),
            231 when data.Length == 2 => SetInhibitMask((ushort)(data[0] | data[1] << 8)),
            241 => ReplyText("1.0"),
            242 => Reply(SerialNumber),
            244 => ReplyText(Identity.ProductCode),
            245 => ReplyText(EquipmentCategory),
            246 => ReplyText(Identity.Manufacturer),
            253 => Ack(),
            254 => Ack(),
            _ => CcTalkCodec.Build(HostAddress, Address, NakHeader, [])
        };
    }

    /// <summary>
    /// Unlike ResetDevice, this also drops any frame still being assembled on each port.
    /// </summary>
    public void Reset()
    {
        _frames.Reset();
        InhibitMask = 0;
        MasterInhibit = 0;
    }

    /// <summary>
    /// Header 1 clears both inhibit registers but leaves frame assembly alone.
    /// </summary>
    private byte[] ResetDevice()
    {
        InhibitMask = 0;
        MasterInhibit = 0;
        return Ack();
    }

    private byte[] SetMasterInhibit(byte value)
    {
        MasterInhibit = value;
        return Ack();
    }

    private byte[] SetInhibitMask(ushort value)
    {
        InhibitMask = value;
        return Ack();
    }

    internal void SaveState(System.IO.BinaryWriter writer)
    {
        State.StateSection.Write(writer, "CCTN");
        writer.Write(InhibitMask);
        writer.Write(MasterInhibit);
        _frames.SaveState(writer);
    }

    internal void RestoreState(System.IO.BinaryReader reader)
    {
        // Fields are read in the order SaveState wrote them: mask, master inhibit, then the
        // frames.
        State.StateSection.Expect(reader, "CCTN");
        InhibitMask = reader.ReadUInt16();
        MasterInhibit = reader.ReadByte();
        _frames.RestoreState(reader);
    }

    private static byte[] Ack() => Reply([]);
    private static byte[] ReplyText(string value) => Reply(System.Text.Encoding.ASCII.GetBytes(value));
    /// <summary>
    /// Header 0 marks a reply to the host; the NAK arms use header 5.
    /// </summary>
    private static byte[] Reply(ReadOnlySpan<byte> data) => CcTalkCodec.Build(HostAddress, Address, AckHeader, data);

    public const string EquipmentCategory = "Bill Validator";
    private static readonly byte[] SerialNumber = [0x42, 0xE2, 0x01];
}
