// Stand-in for the SIPSorcery library, written from the project's call sites
// (003 ICallCodec.cs; 004 SoundFlowCallAudio.cs, VoicemailPlayer.cs). Not the real SIPSorcery code.
using NAudio.Codecs;
using SIPSorceryMedia.Abstractions;

namespace SIPSorcery.Media;

/// <summary>
/// Encodes and decodes 16-bit mono PCM: PCMU (G.711 mu-law) and G.722 through NAudio's codecs,
/// and L16 as little-endian 16-bit bytes. G.722 is stateful, so each instance keeps its own
/// encoder and decoder state and should carry one stream per direction.
/// </summary>
public sealed class AudioEncoder
{
    private const int G722BitRate = 64000;

    private readonly G722Codec _g722 = new();
    private readonly object _g722EncodeGate = new();
    private readonly object _g722DecodeGate = new();
    private G722CodecState? _g722EncodeState;
    private G722CodecState? _g722DecodeState;

    public AudioEncoder(bool includeLinearFormats = false, bool includeOpus = false)
    {
        if (includeOpus)
            throw new NotSupportedException("Opus is not provided by this audio encoder.");

        SupportedFormats =
        [
            new AudioFormat(SDPWellKnownMediaFormatsEnum.PCMU),
            new AudioFormat(SDPWellKnownMediaFormatsEnum.G722),
        ];
        if (includeLinearFormats)
            SupportedFormats.Add(new AudioFormat(AudioCodecsEnum.L16, 16000));
    }

    public List<AudioFormat> SupportedFormats { get; }

    public byte[] EncodeAudio(short[] pcm, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMU:
            {
                var encoded = new byte[pcm.Length];
                for (var i = 0; i < pcm.Length; i++)
                    encoded[i] = MuLawEncoder.LinearToMuLawSample(pcm[i]);
                return encoded;
            }
            case AudioCodecsEnum.G722:
            {
                // At 64 kbit/s each pair of 16 kHz samples becomes one byte.
                var encoded = new byte[(pcm.Length + 1) / 2];
                int length;
                lock (_g722EncodeGate)
                {
                    _g722EncodeState ??= new G722CodecState(G722BitRate, G722Flags.None);
                    length = _g722.Encode(_g722EncodeState, encoded, pcm, pcm.Length);
                }
                return length == encoded.Length ? encoded : encoded[..length];
            }
            case AudioCodecsEnum.L16:
            {
                var encoded = new byte[pcm.Length * 2];
                for (var i = 0; i < pcm.Length; i++)
                {
                    encoded[2 * i] = (byte)pcm[i];
                    encoded[2 * i + 1] = (byte)(pcm[i] >> 8);
                }
                return encoded;
            }
            default:
                throw new NotSupportedException($"Cannot encode {format.Codec}.");
        }
    }

    public short[] DecodeAudio(byte[] encoded, AudioFormat format)
    {
        switch (format.Codec)
        {
            case AudioCodecsEnum.PCMU:
            {
                var pcm = new short[encoded.Length];
                for (var i = 0; i < encoded.Length; i++)
                    pcm[i] = MuLawDecoder.MuLawToLinearSample(encoded[i]);
                return pcm;
            }
            case AudioCodecsEnum.G722:
            {
                // At 64 kbit/s each byte yields two 16 kHz samples.
                var pcm = new short[encoded.Length * 2];
                int count;
                lock (_g722DecodeGate)
                {
                    _g722DecodeState ??= new G722CodecState(G722BitRate, G722Flags.None);
                    count = _g722.Decode(_g722DecodeState, pcm, encoded, encoded.Length);
                }
                return count == pcm.Length ? pcm : pcm[..count];
            }
            case AudioCodecsEnum.L16:
            {
                // An odd trailing byte is ignored.
                var pcm = new short[encoded.Length / 2];
                for (var i = 0; i < pcm.Length; i++)
                    pcm[i] = (short)(encoded[2 * i] | encoded[2 * i + 1] << 8);
                return pcm;
            }
            default:
                throw new NotSupportedException($"Cannot decode {format.Codec}.");
        }
    }
}
