using Dalvidex.Core.Audio;

namespace Dalvidex.Tests.Core;

public class MachineSoundMixerTests
{
    [Fact]
    public void Mix_AddsADecodedHsfSoundToBothChannelsUntilItEnds()
    {
        // One sector: the header, then 508 mu-law bytes of a quiet two-level wave.
        var file = new byte[HsfSoundFile.SectorSize];
        file[3] = 1;
        for (var index = 4; index < file.Length; index++)
            file[index] = (byte)(index % 2 == 0 ? 0xE0 : 0x60);
        var hsf = HsfSoundFile.Parse(file);
        var pcm = WavPcm.Load(new MemoryStream(hsf.ToWav()), HsfSoundFile.DefaultSampleRateHz);
        Assert.True(hsf.SizeMatchesHeader);
        Assert.Equal(hsf.Pcm16, pcm);

        var mixer = new MachineSoundMixer { Volume = 1f };
        mixer.PlayOneShot(pcm);
        var frames = new short[2 * (pcm.Length + 10)];
        Array.Fill(frames, (short)100);
        mixer.Mix(frames);

        for (var frame = 0; frame < pcm.Length; frame++)
            Assert.Equal((pcm[frame] + 100, pcm[frame] + 100), (frames[2 * frame], frames[2 * frame + 1]));
        Assert.All(frames[(2 * pcm.Length)..], sample => Assert.Equal(100, sample));
        Assert.Equal((1L, 0), (mixer.BuffersMixed, mixer.ActiveVoiceCount));

        mixer.Mix(frames);
        Assert.Equal(1L, mixer.BuffersMixed);
    }

    [Fact]
    public void Mix_SoftLimitsALoudSumAndFadesAStoppedLoopToSilence()
    {
        var loud = Enumerable.Repeat((short)30_000, 64).ToArray();
        var key = new object();
        var mixer = new MachineSoundMixer { Volume = 1f };
        mixer.StartLoop(key, loud);
        mixer.StartLoop(new object(), loud);

        var frames = new short[2 * 200];
        mixer.Mix(frames);
        Assert.All(frames, sample => Assert.InRange(sample, 24_577, short.MaxValue - 1));

        mixer.StopAll();
        var quiet = Enumerable.Repeat((short)20_000, 64).ToArray();
        mixer.StartLoop(key, quiet);
        mixer.StopLoop(key);
        frames = new short[2 * 200];
        mixer.Mix(frames);
        Assert.Equal(20_000, frames[0]);
        Assert.Equal(20_000 * 28 / 128, frames[2 * 100]);
        Assert.Equal(0, frames[2 * 128]);
        Assert.Equal(0, mixer.ActiveVoiceCount);
    }
}
