/*
 * One CcTalkFrameAssembler per ccTalk port, so bytes arriving on different ports never mix into
 * one frame. SaveState writes each port's unfinished frame and RestoreState puts it back, so a
 * restore partway through a frame resumes at the same byte.
 */
using Dalvidex.Core.State;

namespace Dalvidex.Core.Devices;

public sealed class CcTalkPortFrames
{
    private readonly CcTalkFrameAssembler[] _ports =
        Enumerable.Range(0, CcTalkPort.Count).Select(_ => new CcTalkFrameAssembler()).ToArray();

    public byte[]? Accept(int port, byte value)
    {
        CcTalkPort.Validate(port);
        return _ports[port].Accept(value);
    }

    public void Reset()
    {
        foreach (var assembler in _ports)
            assembler.Reset();
    }

    internal void SaveState(BinaryWriter writer)
    {
        StateSection.Write(writer, "CCPF");
        foreach (var assembler in _ports)
        {
            writer.Write(assembler.Pending.Count);
            foreach (var value in assembler.Pending)
                writer.Write(value);
        }
    }

    internal void RestoreState(BinaryReader reader)
    {
        StateSection.Expect(reader, "CCPF");
        foreach (var assembler in _ports)
        {
            var count = reader.ReadInt32();
            if (count < 0)
                throw new StateFormatException($"Machine state carries a ccTalk frame of {count} bytes.");
            assembler.Restore(reader.ReadBytes(count));
        }
    }
}
