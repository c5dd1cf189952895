/*
 * Holds one flight plan's departure, destination, route, ICAO plan fields and times as public
 * settable properties, and is the data that IFlightplanExporter.Write receives. The constructor
 * only creates an empty waypoint list and minimum dates, so string properties start as null. Clear
 * resets an existing instance to empty strings, zero elevations and minimum dates.
 */
using System;
using System.Collections.Generic;

namespace MelnoRix.Efb.Export.Interface
{
    public class FplData
    {
        public string IcaoFrom { get; set; }
        public string NameFrom { get; set; }
        public int ElevationFromFeet { get; set; }

        public string IcaoTo { get; set; }
        public string NameTo { get; set; }
        public int ElevationToFeet { get; set; }

        public string Routing { get; set; }
        public int CruiseAltFeet { get; set; }
        public List<Waypoint> Waypoints { get; set; }

        public string IcaoFlightplan { get; set; }
        public string Callsign { get; set; }
        public string AircraftType { get; set; }
        public string WakeTurbulenceCategory { get; set; }
        public string Equipment { get; set; }
        public bool IsVfr { get; set; }

        public DateTime Etd { get; set; }
        public DateTime Ete { get; set; }
        public DateTime Eta { get; set; }
        public DateTime Fob { get; set; }

        public FplData()
        {
            Waypoints = new List<Waypoint>();
            // new DateTime() equals DateTime.MinValue, the same value that Clear assigns.
            Etd = new DateTime();
            Ete = new DateTime();
            Eta = new DateTime();
            Fob = new DateTime();
        }

        public void Clear()
        {
            IcaoFrom = "";
            NameFrom = "";
            ElevationFromFeet = 0;
            IcaoTo = "";
            NameTo = "";
            ElevationToFeet = 0;
            Routing = "";
            // Cruise altitude resets to Int32.MinValue rather than 0, although a new instance
            // starts at 0.
            CruiseAltFeet = Int32.MinValue;
            // Empties the existing list in place, so other code holding this list sees it emptied
            // too.
            Waypoints.Clear();
            IcaoFlightplan = "";
            Callsign = "";
            AircraftType = "";
            WakeTurbulenceCategory = "";
            Equipment = "";
            IsVfr = false;
            Etd = DateTime.MinValue;
            Ete = DateTime.MinValue;
            Eta = DateTime.MinValue;
            Fob = DateTime.MinValue;
        }
    }
}
