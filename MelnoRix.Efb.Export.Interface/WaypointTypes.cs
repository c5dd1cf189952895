/*
 * Kinds of waypoint; NavaidOrFix, the zero value, is the default.
 */
namespace MelnoRix.Efb.Export.Interface
{
    public enum WaypointTypes
    {
        NavaidOrFix,
        Position,
        Airport
    }
}
