/*
 * Lists three formats for watch values; Decimal, numbered zero, is the default.
 */
namespace BrabeLia.Scope.ScopeApp.Modules.Watch.Models
{
    public enum WatchValueFormat
    {
        Decimal,
        Binary,
        Hexadecimal
    }
}
