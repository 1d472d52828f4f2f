using Dalvidex.Core;
using Dalvidex.Core.Devices;
using Dalvidex.Core.Programs.Mining;

namespace Dalvidex.Tests.Core;

public sealed class MiningCommunityTests
{
    internal const uint DuartChannelA = 0x2000_1173;
    private static readonly int[] ReplyLengths = [4, 5, 6, 4, 4, 5, 11, 10, 4, 4, 4, 5, 5, 6, 5];

    /// <summary>
    /// A station image: the seat list (bank 2 switches 1 and 2) pushed before a frame header sent on
    /// the given register, and a message table a lea loads.
    /// </summary>
    internal static MiningRom Station(uint transmit)
    {
        var rom = new MiningRom(0x400)
            .Put(0x300, 40, 41, 0xFFFF)
            .Put(0x100, 0x4879, MiningRom.At(0x300))
            .Put(0x110, 0x13FC, 0x001B, transmit, 0x13FC, 0x0013, transmit)
            .Put(0x180, 0x41F9, MiningRom.At(0x340));
        return rom.Raw(0x340, [.. ReplyLengths.Select(length => (byte)length), 0]);
    }

    [Fact]
    public void FitmentMinesTheLinkChannelTheSeatStrappingAndTheMessageTable()
    {
        var fitment = CommunityFitment.For(Station(DuartChannelA).ToS19(), onALink: true);

        Assert.True(fitment.CarriesCommunityCode);
        Assert.Equal((CommunityPort.FpgaPort, (byte)CommunityFitment.CommunityDuartChannelAIndex, MiningRom.At(0x110)),
            (fitment.Mined!.Port, fitment.Mined.ChannelIndex, fitment.Mined.SenderAddress));
        Assert.Equal(MiningRom.At(0x340), fitment.Messages?.TableAddress);
        Assert.Equal(11, fitment.Messages!.AsMap()[0x06]);
        Assert.Equal(CommunityMaster.HighestMessageId + 1, fitment.Messages.AsMap().Count);
        // Bank 2 switch 2 is the seat's second bit.
        var dils = new CabinetDilSwitches().With(2, 2, true).With(1, 1, true);
        Assert.Equal(2, CommunityFitment.SeatOnALink(fitment.Mined, dils.ToBits(), strappedTerminal: 9));
    }

    [Theory]
    [InlineData(0xF000_014Cu, CommunityPort.Uart1, 0)]
    [InlineData(0xF000_018Cu, CommunityPort.Uart2, 1)]
    [InlineData(0x2000_117Bu, CommunityPort.FpgaPort, 3)]
    public void TheTransmitRegisterNamesThePort(uint transmit, CommunityPort port, int channel)
    {
        var mined = new CommunityWiringMiner().Mine(Station(transmit).Bytes, MiningRom.Base);

        Assert.Equal((port, (byte)channel), (mined!.Port, mined.ChannelIndex));
    }

    [Fact]
    public void WiringIsNullWithoutAHeaderOrWithHeadersOnTwoChannels()
    {
        var unstrapped = Station(DuartChannelA).Put(0x300, 0x0010);
        Assert.False(new CommunityWiringMiner().Mine(unstrapped.Bytes, MiningRom.Base)!.SeatIsStrapped);
        Assert.Equal(9, CommunityFitment.SeatOnALink(
            new CommunityWiringMiner().Mine(unstrapped.Bytes, MiningRom.Base), 0xFFFF, strappedTerminal: 9));

        var twoChannels = Station(DuartChannelA).Put(0x200, 0x13FC, 0x001B, 0xF000_014C, 0x13FC, 0x0013, 0xF000_014C);
        Assert.Null(new CommunityWiringMiner().Mine(twoChannels.Bytes, MiningRom.Base));
        Assert.False(CommunityFitment.For(new MiningRom(0x100).ToS19(), onALink: false).CarriesCommunityCode);
    }

    [Fact]
    public void MessageTableNeedsEveryIdTheMasterKnowsWithinAFramesLength()
    {
        var rom = Station(DuartChannelA);
        Assert.NotNull(CommunityMessageTableMiner.Find(rom.Bytes, MiningRom.Base));
        // Fourteen ids are too few, and a length past a frame's bound is no table either.
        Assert.Null(CommunityMessageTableMiner.Find(new MiningRom(0x400).Raw(0, rom.Bytes).Raw(0x34E, 0).Bytes, MiningRom.Base));
        Assert.Null(CommunityMessageTableMiner.Find(rom.Raw(0x342, 0x40).Bytes, MiningRom.Base));
    }

    /// <summary>A master whose pool descriptor points at the rotation 2, 3, 4 and at the given bank cell.</summary>
    private static MiningRom Master(uint bank) =>
        new MiningRom(0x300).Raw(0x200, 0x21, 0x31, 0x41, 0x00).Long(0x100, MiningRom.At(0x200), bank);

    [Fact]
    public void SeatingCountsTheRotationOfAPoolThatNamesABank()
    {
        var seating = CommunitySeating.For(Master(0x6010_0800).Bytes, MiningRom.Base);

        Assert.Equal((3, 2, true), (seating.Stations, seating.ExtraStations, seating.Derived));
        Assert.Contains("0x60000200", seating.Authority);
        Assert.Contains("seats 2 to 4", seating.Authority);
        Assert.Equal(CommunitySeating.House, CommunitySeating.For(Master(0).Bytes, MiningRom.Base));
        Assert.Null(new CommunitySeatMiner().Mine(new byte[0x300], MiningRom.Base));
    }

    [Fact]
    public void SeatingReadsAProgramFileOrFallsBackToTheHousePattern()
    {
        var path = Path.Combine(Path.GetTempPath(), $"dalvidex-master-{Guid.NewGuid():N}.s19");
        File.WriteAllLines(path, Master(0x1000_0100).S19Lines());
        try
        {
            Assert.True(CommunitySeating.ForProgramFile(path).Derived);
        }
        finally
        {
            File.Delete(path);
        }

        var missing = CommunitySeating.ForProgramFile(path);
        Assert.Equal((CommunitySeating.HouseStations, false), (missing.Stations, missing.Derived));
        Assert.Contains("could not be read", missing.Authority);
    }
}
