/*
 * Flight rules of a route; Undefined, the zero value, is the default.
 */
namespace MelnoRix.Efb.Export.Interface
{
    public enum RouteTypes
    {
        Undefined,
        Ifr,
        Vfr
    }
}
