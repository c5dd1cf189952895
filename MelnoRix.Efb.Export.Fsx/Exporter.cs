/*
 * Serializes a flight plan into an AceXML "SimBase.Document" XML file with a .pln extension. Write
 * rejects plans without waypoints, then CreateXmlHeader builds a fresh XmlDocument and keeps its
 * "FlightPlan.FlightPlan" node in fplNode. CreateWaypoints then appends one ATCWaypoint under that
 * node per supported waypoint, and the document is saved to the given file. Because xmlDoc and
 * fplNode are shared fields rebuilt on every Write, the header must be created before the
 * waypoints. GetPositionString turns decimal degrees into the hemisphere/degree/minute/second text
 * used for every position, and failures come back as a false result plus a message rather than a
 * thrown exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using MelnoRix.Efb.Export.Interface;

namespace MelnoRix.Efb.Export.Fsx
{
    public class Exporter : IFlightplanExporter
    {
        /// <summary>
        /// Set only by Initialize; if Initialize was never called this stays null, and the header's
        /// "Created by" description then ends after "EFB ".
        /// </summary>
        private string efbCurrentVersion;
        /// <summary>
        /// Replaced by a new document on each CreateXmlHeader call, so nothing from a previous
        /// Write carries over into the next file.
        /// </summary>
        private XmlDocument xmlDoc;
        /// <summary>
        /// The flight plan element that the header fields and all waypoint elements are appended
        /// to; FplNodeAppendChild and the waypoint creators depend on it being set first.
        /// </summary>
        private XmlNode fplNode;

        /// <summary>
        /// Fixed culture so the seconds value in positions always uses a period as its decimal
        /// separator, whatever the machine's culture is.
        /// </summary>
        private static readonly CultureInfo FormatProvider = new CultureInfo("en-US");

        #region Properties
        public string ExporterName { get; private set; }
        public List<FilenamePatternElements> FilenamePattern { get; private set; }
        public string FileExtension { get; private set; }
        public bool AutoIncrementFilenumber { get; private set; }
        #endregion 

        public Exporter()
        {
            ExporterName = "FSX/P3D"; 
            // Order of the parts used to build the output file name: departure ICAO, destination
            // ICAO, then the Zulu date.
            FilenamePattern = new List<FilenamePatternElements>
                                                    {
                                                        FilenamePatternElements.IcaoFrom,
                                                        FilenamePatternElements.IcaoTo,
                                                        FilenamePatternElements.DateZulu
                                                    };
            FileExtension = ".pln";
            AutoIncrementFilenumber = true;
        }
        
        /// <summary>
        /// Stores the version text that is written into the plan's description element.
        /// </summary>
        public void Initialize(string efbVersion)
        {
            efbCurrentVersion = efbVersion;
        }

        /// <summary>
        /// Returns true with an empty message on success; on an empty waypoint list or any
        /// exception it returns false with the reason in message.
        /// </summary>
        public bool Write(string filename, FplData fplData, out string message)
        {
            try
            {
                // Checked first because the header reads both the first and the last waypoint for
                // the departure and destination positions.
                if (fplData.Waypoints.Count == 0)
                {
                    message = "Flight plan does not contain any waypoints.";
                    return false;
                }

                // Create header
                CreateXmlHeader(fplData);

                // Add waypoint element for each waypoint in the flight plan.
                CreateWaypoints(fplData);

                // Delete if already exists.
                if (File.Exists(filename))
                    File.Delete(filename);

                // FileMode.Create would also truncate an existing file; the using block closes the
                // stream even if Save throws.
                using (var writer = new FileStream(filename, FileMode.Create, FileAccess.Write))
                {
                    xmlDoc.Save(writer);
                }

                // Looks like we are done, yay!
                message = "";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

        #region Xml creation

        /// <summary>
        /// Builds the XML declaration, the root element with its type attributes, and all
        /// plan-level fields in a fixed order.
        /// </summary>
        private void CreateXmlHeader(FplData fplData)
        {
            xmlDoc = new XmlDocument();
            xmlDoc.PrependChild(xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", ""));
            xmlDoc.AppendChild(xmlDoc.CreateElement("SimBase.Document"));
            var simBaseDocNode = xmlDoc.DocumentElement;

            // Stops before fplNode is assigned if no root element exists.
            if (simBaseDocNode == null) return;
            simBaseDocNode.SetAttribute("Type", "AceXML");
            simBaseDocNode.SetAttribute("version", "1,0");
            simBaseDocNode.AppendChild(xmlDoc.CreateElement("Descr")).InnerText = "AceXML Document";
            fplNode = simBaseDocNode.AppendChild(xmlDoc.CreateElement("FlightPlan.FlightPlan"));

            FplNodeAppendChild("Title").InnerText = string.Format("{0} to {1}", fplData.IcaoFrom, fplData.IcaoTo);

            FplNodeAppendChild("FPType").InnerText = fplData.IsVfr ? "VFR" : "IFR";

            // Threshold is inclusive: 18000 feet gives "HighAlt", 17999 gives "LowAlt".
            FplNodeAppendChild("RouteType").InnerText = fplData.CruiseAltFeet >= 18000 ? "HighAlt" : "LowAlt";
            FplNodeAppendChild("CruisingAlt").InnerText = string.Format("{0}", fplData.CruiseAltFeet);
                                    
            // Departure coordinates come from the first waypoint, but its elevation comes from the
            // plan's departure elevation field.
            var wpt = fplData.Waypoints[0];
            var positionString = GetPositionString(wpt.Latitude, wpt.Longitude);
            FplNodeAppendChild("DepartureID").InnerText = string.Format("{0}", fplData.IcaoFrom);
            // Example: waypoint at 47.5, 8.25 with elevation 1416 gives N47° 30' 0.00",E8° 15'
            // 0.00",+001416.00.
            FplNodeAppendChild("DepartureLLA").InnerText = string.Format("{0},{1}", 
                                                                           positionString,
                                                                           GetElevationValue(fplData.ElevationFromFeet));
            
            // Destination coordinates come from the last waypoint; with a single waypoint,
            // departure and destination share the same position.
            wpt = fplData.Waypoints[fplData.Waypoints.Count - 1];
            positionString = GetPositionString(wpt.Latitude, wpt.Longitude);
            FplNodeAppendChild("DestinationID").InnerText = string.Format("{0}", fplData.IcaoTo);
            FplNodeAppendChild("DestinationLLA").InnerText = string.Format("{0},{1}",
                                                                           positionString,
                                                                           GetElevationValue(fplData.ElevationToFeet));

            FplNodeAppendChild("Descr").InnerText = string.Format("Created by MelnoRix EFB {0}", efbCurrentVersion);
                                    

            // Left without content, so it is saved as an empty element.
            FplNodeAppendChild("DeparturePosition"); // self-closed
            FplNodeAppendChild("DepartureName").InnerText = fplData.NameFrom;
            FplNodeAppendChild("DestinationName").InnerText = fplData.NameTo;

            var prg = FplNodeAppendChild("AppVersion");
            prg.AppendChild(xmlDoc.CreateElement("AppVersionMajor")).InnerText = "10";
            prg.AppendChild(xmlDoc.CreateElement("AppVersionBuild")).InnerText = "61637"; // hardcoded (don't care)
        }

        /// <summary>
        /// Creates an element with the given name, appends it to fplNode and returns it so the
        /// caller can set its text.
        /// </summary>
        private XmlNode FplNodeAppendChild(string name)
        {
            return fplNode.AppendChild(xmlDoc.CreateElement(name));
        }


        #endregion 

        #region Waypoint creation
        /// <summary>
        /// Emits waypoints in list order; a type other than the three handled cases produces no
        /// element.
        /// </summary>
        private void CreateWaypoints(FplData fplData)
        {
            // Loop through waypoints
            foreach (var wpt in fplData.Waypoints)
            {
                switch (wpt.Type)
                {
                    case WaypointTypes.Airport:
                        CreateAirportWaypoint(wpt);
                        break;
                    case WaypointTypes.NavaidOrFix:
                        CreateNavaidWaypoint(wpt);
                        break;
                    case WaypointTypes.Position:
                        string fixname;
                        // A null or empty ident becomes an empty id and ICAO ident.
                        if (string.IsNullOrEmpty(wpt.Ident))
                            fixname = string.Empty;
                        else
                        {
                            // Removes asterisks only at the ends, so "*ABC*" becomes "ABC" while
                            // inner asterisks stay.
                            fixname = wpt.Ident.Trim(new[] {'*'});
                        }
                        CreatePositionWaypoint(fixname, wpt);
                        break;
                }
            }
        }

        /// <summary>
        /// Airport waypoints are written at elevation 0, giving "+000000.00", and have no region
        /// element.
        /// </summary>
        private void CreateAirportWaypoint(Waypoint waypoint)
        {
            var wptNode = xmlDoc.CreateElement("ATCWaypoint");
            wptNode.SetAttribute("id", waypoint.Ident);
            fplNode.AppendChild(wptNode);

            var positionString = GetPositionString(waypoint.Latitude, waypoint.Longitude);
            wptNode.AppendChild(xmlDoc.CreateElement("ATCWaypointType")).InnerText = "Airport";
            wptNode.AppendChild(xmlDoc.CreateElement("WorldPosition")).InnerText = string.Format("{0},{1}",
                                                    positionString,
                                                    GetElevationValue(0));
            var subnode = wptNode.AppendChild(xmlDoc.CreateElement("ICAO"));
            subnode.AppendChild(xmlDoc.CreateElement("ICAOIdent")).InnerText = waypoint.Ident;
        }

        private void CreateNavaidWaypoint(Waypoint waypoint)
        {
            var wptNode = xmlDoc.CreateElement("ATCWaypoint");
            wptNode.SetAttribute("id", waypoint.Ident);
            fplNode.AppendChild(wptNode);

            // A navaid type other than VOR, NDB or fix leaves the waypoint type element empty.
            string type = "";
            switch (waypoint.NavaidType)
            {
                case NavaidTypes.Vor:
                    type = "VOR";
                    break;
                case NavaidTypes.Ndb:
                    type = "NDB";
                    break;
                case NavaidTypes.Fix:
                    type = "Intersection";
                    break;
            }
            var positionString = GetPositionString(waypoint.Latitude, waypoint.Longitude);
            wptNode.AppendChild(xmlDoc.CreateElement("ATCWaypointType")).InnerText = type;
            wptNode.AppendChild(xmlDoc.CreateElement("WorldPosition")).InnerText = string.Format("{0},{1}",
                                                    positionString,
                                                    GetElevationValue(0));
            var subnode = wptNode.AppendChild(xmlDoc.CreateElement("ICAO"));
            // Navaids are the only waypoint kind that also write an ICAO region.
            subnode.AppendChild(xmlDoc.CreateElement("ICAORegion")).InnerText = waypoint.NavaidRegion;
            subnode.AppendChild(xmlDoc.CreateElement("ICAOIdent")).InnerText = waypoint.Ident;
        }

        /// <summary>
        /// The cleaned ident is used both as the id attribute and as the ICAO ident, and the point
        /// is always written as an intersection.
        /// </summary>
        private void CreatePositionWaypoint(string ident, Waypoint waypoint)
        {
            var wptNode = xmlDoc.CreateElement("ATCWaypoint");
            wptNode.SetAttribute("id", ident);
            fplNode.AppendChild(wptNode);

            var positionString = GetPositionString(waypoint.Latitude, waypoint.Longitude);
            wptNode.AppendChild(xmlDoc.CreateElement("ATCWaypointType")).InnerText = "Intersection";
            wptNode.AppendChild(xmlDoc.CreateElement("WorldPosition")).InnerText = string.Format("{0},{1}",
                                                    positionString,
                                                    GetElevationValue(0));
            var subnode = wptNode.AppendChild(xmlDoc.CreateElement("ICAO"));
            subnode.AppendChild(xmlDoc.CreateElement("ICAOIdent")).InnerText = ident;
        }

        /// <summary>
        /// Writes a sign, then the absolute value zero-padded to six digits, then ".00": 1416 gives
        /// "+001416.00", -35 gives "-000035.00", 0 gives "+000000.00". Casting to long first lets
        /// int.MinValue go through Math.Abs without overflowing.
        /// </summary>
        private static string GetElevationValue(int elevation)
        {
            return string.Format("{0}{1:000000}.00",
                                          elevation >= 0 ? "+" : "-",
                                          Math.Abs((long)elevation));
        }
        #endregion

        #region Geo coordinates
        /// <summary>
        /// Returns latitude then longitude, separated by a comma; each part is a hemisphere letter,
        /// degrees, whole minutes, and seconds.
        /// </summary>
        public static string GetPositionString(double lat, double lng)
        {
            // Longitude
            var degrees = (int)(Math.Floor(Math.Abs(lng)));
            // The fractional degrees become minutes, and the fraction of those minutes becomes
            // seconds.
            var minutesDecimal = (Math.Abs(lng) - degrees) * 60;
            // Seconds are rounded to one decimal but printed with two decimals, so the second
            // decimal is always 0. Example: 8.2541667 gives 15.25 minutes and 15.0 seconds, which
            // prints as E8° 15' 15.00".
            var secondsDecimal = Math.Round((minutesDecimal - Math.Floor(minutesDecimal)) * 60, 1);
            minutesDecimal = Math.Floor(minutesDecimal);

            // Check 60 seconds and 60 minutes
            if (Math.Abs(secondsDecimal - 60) < double.Epsilon)
            {
                // Rounding can push seconds up to 60.0, which is carried into minutes and possibly
                // into degrees. Example: 9.99999 gives 59 minutes and 59.964 seconds, which rounds
                // to 60.0 and becomes E10° 0' 0.00".
                secondsDecimal = 0;
                minutesDecimal++;
                if (Math.Abs(minutesDecimal - 60) < double.Epsilon)
                {
                    minutesDecimal = 0;
                    degrees++;
                }
            }
            // The hemisphere letter follows the sign of the input, so 0 is written as east;
            // minutes are not zero-padded.
            string strLongitude = string.Format("{0}{1:0}° {2}' {3}\"",
                                                lng < 0 ? "W" : "E",
                                                degrees, (int)minutesDecimal, secondsDecimal.ToString("F2", FormatProvider));

            // Latitude
            degrees = (int)(Math.Floor(Math.Abs(lat)));
            // Same conversion and carry steps as for longitude, applied to the latitude.
            minutesDecimal = (Math.Abs(lat) - degrees) * 60;
            secondsDecimal = Math.Round((minutesDecimal - Math.Floor(minutesDecimal)) * 60, 1);
            minutesDecimal = Math.Floor(minutesDecimal);

            // Check 60 seconds and 60 minutes
            if (Math.Abs(secondsDecimal - 60) < double.Epsilon)
            {
                secondsDecimal = 0;
                minutesDecimal++;
                if (Math.Abs(minutesDecimal - 60) < double.Epsilon)
                {
                    minutesDecimal = 0;
                    degrees++;
                }
            }
            // Negative latitudes are south; zero and positive latitudes are north.
            string strLattitude = string.Format("{0}{1:0}° {2}' {3}\"",
                                                    lat < 0 ? "S" : "N",
                                                    degrees, (int)minutesDecimal, secondsDecimal.ToString("F2", FormatProvider));
            return string.Format("{0},{1}", strLattitude, strLongitude);
        }
        #endregion
    }
}
