// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 ICallCodec.cs; 004 SoundFlowCallAudio.cs, VoicemailPlayer.cs). Not the real SIPSorcery code.
namespace SIPSorceryMedia.Abstractions;

/// <summary>Static RTP payload types (RFC 3551).</summary>
public enum SDPWellKnownMediaFormatsEnum
{
    PCMU = 0,
    G722 = 9,
}

public enum AudioCodecsEnum
{
    PCMU,
    G722,
    L16,
}

/// <summary>An audio codec and the sampling rate of the PCM it carries.</summary>
public readonly struct AudioFormat
{
    public AudioCodecsEnum Codec { get; }

    /// <summary>
    /// PCM sampling rate in Hz. For G.722 this is 16000, the rate of the samples the codec
    /// takes and gives, not its 8000 RTP clock.
    /// </summary>
    public int ClockRate { get; }

    public AudioFormat(SDPWellKnownMediaFormatsEnum knownFormat)
        : this(knownFormat switch
        {
            SDPWellKnownMediaFormatsEnum.PCMU => AudioCodecsEnum.PCMU,
            SDPWellKnownMediaFormatsEnum.G722 => AudioCodecsEnum.G722,
            _ => throw new ArgumentOutOfRangeException(nameof(knownFormat), knownFormat, "No such well-known format."),
        }, knownFormat == SDPWellKnownMediaFormatsEnum.G722 ? 16000 : 8000)
    {
    }

    internal AudioFormat(AudioCodecsEnum codec, int clockRate)
    {
        Codec = codec;
        ClockRate = clockRate;
    }
}
