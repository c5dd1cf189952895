/*
 * One route point: the segment and airway it belongs to, its identifier and kind, navaid details,
 * coordinates and altitude. Until they are set, RouteSegment defaults to AirportFrom, Type to
 * NavaidOrFix and NavaidType to Undefined.
 */
namespace MelnoRix.Efb.Export.Interface
{
    public class Waypoint
    {
        public RouteSegments RouteSegment { get; set; }
        public string Airway { get; set; }
        public string Ident { get; set; }
        public WaypointTypes Type { get; set; }
        public NavaidTypes NavaidType { get; set; }
        public string NavaidRegion{ get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public int Altitude { get; set; }
    }
}
