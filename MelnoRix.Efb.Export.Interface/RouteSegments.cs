/*
 * Route phases a waypoint belongs to, in flight order from departure to destination airport.
 */
namespace MelnoRix.Efb.Export.Interface
{
    public enum RouteSegments
    {
        AirportFrom,
        Sid,
        Enroute,
        Star,
        Approach,
        AirportTo
    }
}
