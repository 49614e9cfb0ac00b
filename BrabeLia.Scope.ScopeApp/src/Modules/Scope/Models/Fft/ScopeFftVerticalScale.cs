/*
 * Lists two vertical scales for FFT results; Rms, numbered zero, is the default.
 */
namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft
{
    public enum ScopeFftVerticalScale
    {
        Rms,
        DecibelRms
    }
}
