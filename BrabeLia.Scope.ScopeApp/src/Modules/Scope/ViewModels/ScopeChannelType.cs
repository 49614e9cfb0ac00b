/*
 * Tells apart two channel kinds, Scope and Math; Scope is the default.
 */
namespace BrabeLia.Scope.ScopeApp.Modules.Scope.ViewModels
{
    public enum ScopeChannelType
    {
        Scope,
        Math
    }
}
