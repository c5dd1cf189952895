/*
 * Kinds of navaid a waypoint can name; Undefined, the zero value, is the default.
 */
namespace MelnoRix.Efb.Export.Interface
{
    public enum NavaidTypes
    {
        Undefined,
        Vor,
        Ndb,
        Fix
    }
}
