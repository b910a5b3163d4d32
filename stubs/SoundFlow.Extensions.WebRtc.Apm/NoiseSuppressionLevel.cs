// Stand-in for the SoundFlow.Extensions.WebRtc.Apm package, written from 004's call sites
// (SoundFlowCallAudio.cs). Not the real package code: it only names the setting the app passes;
// no audio processing is done anywhere.
namespace SoundFlow.Extensions.WebRtc.Apm;

/// <summary>How strongly WebRTC noise suppression would act.</summary>
public enum NoiseSuppressionLevel
{
    Low,
    Moderate,
    High,
    VeryHigh,
}
