/*
 * Lists four FFT window functions with fixed numbers; Hann, being zero, is the default.
 */
namespace BrabeLia.Scope.ScopeApp.Modules.Scope.Models.Fft
{
    public enum ScopeFftWindowType
    {
        Hann = 0,
        Hamming = 1,
        Rectangular = 2,
        FlatTop = 3,
    }
}
