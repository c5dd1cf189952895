/*
 * Turns a flight plan into an AceXML ".pln" document and saves it to a file. Write rejects a plan
 * with no waypoints, then CreateXmlHeader builds a new XmlDocument and keeps its
 * FlightPlan.FlightPlan node in fplNode. CreateWaypoints then appends one ATCWaypoint per
 * supported waypoint under that same node, so the header must always be built first. Coordinates
 * and elevations are written as text by GetPositionString and GetElevationValue. Any exception is
 * caught and returned as a false result with its message instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelnoRix.Efb.Export.Interface;
using System.Xml;

namespace MelnoRix.Efb.Export.Mfs
{
  public class Exporter : IFlightplanExporter
  {
    public string ExporterName { get; private set; }
    public List<FilenamePatternElements> FilenamePattern { get; private set; }
    public string FileExtension { get; private set; }
    public bool AutoIncrementFilenumber { get; private set; }

    /// <summary>
    /// Set by Initialize and added to the Descr text; if Initialize was never called it stays null,
    /// and the concatenation then adds nothing after the prefix.
    /// </summary>
    private string efbCurrentVersion;
    /// <summary>
    /// Used only for the seconds text, so the decimal separator is always a period whatever the
    /// machine's culture.
    /// </summary>
    private static readonly CultureInfo FormatProvider = new CultureInfo("en-US");
    /// <summary>
    /// A new document replaces this one on every Write; fplNode points into the current document.
    /// </summary>
    private XmlDocument xmlDoc;
    private XmlNode fplNode;

    public Exporter()
    {
      ExporterName = "MSFS";
      FilenamePattern = new List<FilenamePatternElements>() { FilenamePatternElements.IcaoFrom, FilenamePatternElements.IcaoTo, FilenamePatternElements.Num2 };
      FileExtension = ".pln";

      AutoIncrementFilenumber = true;
    }

    public void Initialize(string efbVersion)
    {
      this.efbCurrentVersion = efbVersion;
    }

    public bool Write(string filename, FplData fplData, out string message)
    {
      try
      {
        // This check must come before CreateXmlHeader, which reads Waypoints[0] and
        // Waypoints[Count - 1] for the departure and destination positions.
        if (fplData.Waypoints.Count == 0)
        {
          message = "Flight plan does not contain any waypoints.";
          return false;
        }

        this.CreateXmlHeader(fplData);
        this.CreateWaypoints(fplData);

        if (File.Exists(filename))
        {
          File.Delete(filename);
        }

        // FileMode.Create makes a new file or truncates an existing one before the document is
        // saved.
        using (FileStream stream = new FileStream(filename, FileMode.Create, FileAccess.Write))
        {
          this.xmlDoc.Save(stream);
        }

        message = "";
        return true;
      }
      catch (Exception ex)
      {
        // Failures while building the XML or writing the file end up here as a false result with
        // the exception text.
        message = ex.Message;
        return false;
      }
    }

    private void CreateXmlHeader(FplData fplData)
    {
      this.xmlDoc = new XmlDocument();
      // The empty standalone argument leaves the standalone attribute out of the declaration;
      // PrependChild puts the declaration before the root element.
      this.xmlDoc.PrependChild(xmlDoc.CreateXmlDeclaration("1.0", "UTF-8", ""));
      this.xmlDoc.AppendChild(xmlDoc.CreateElement("SimBase.Document"));
      var document = this.xmlDoc.DocumentElement;
      if (document == null)
      {
        return;
      }

      document.SetAttribute("Type", "AceXML");
      document.SetAttribute("version", "1,0");

      XmlNode description = document.AppendChild(xmlDoc.CreateElement("Descr"));
      description.InnerText = "AceXML Document";

      // FplNodeAppendChild and the three waypoint builders all append to this node, so it must be
      // set before they run.
      fplNode = document.AppendChild(xmlDoc.CreateElement("FlightPlan.FlightPlan"));

      FplNodeAppendChild("Title").InnerText = fplData.IcaoFrom + " to " + fplData.IcaoTo;
      FplNodeAppendChild("FPType").InnerText = fplData.IsVfr ? "VFR" : "IFR";
      // The boundary is inclusive: a cruise altitude of 18000 gives "HighAlt" and 17999 gives
      // "LowAlt".
      FplNodeAppendChild("RouteType").InnerText = fplData.CruiseAltFeet >= 18000 ? "HighAlt" : "LowAlt";
      FplNodeAppendChild("CruisingAlt").InnerText = string.Format("{0}", fplData.CruiseAltFeet);


      // The departure position comes from the first waypoint's coordinates, while its elevation
      // comes from ElevationFromFeet.
      Waypoint firstWaypoint = fplData.Waypoints[0];
      string firstLocation = GetPositionString(firstWaypoint.Latitude, firstWaypoint.Longitude);
      FplNodeAppendChild("DepartureID").InnerText = string.Format("{0}", fplData.IcaoFrom);
      FplNodeAppendChild("DepartureLLA").InnerText = firstLocation + "," + GetElevationValue(fplData.ElevationFromFeet);

      Waypoint lastWaypoint = fplData.Waypoints[fplData.Waypoints.Count - 1];
      string lastLocation = GetPositionString(lastWaypoint.Latitude, lastWaypoint.Longitude);
      FplNodeAppendChild("DestinationID").InnerText = string.Format("{0}", fplData.IcaoTo);
      FplNodeAppendChild("DestinationLLA").InnerText = lastLocation + "," + GetElevationValue(fplData.ElevationToFeet);

      FplNodeAppendChild("Descr").InnerText = "Created by MelnoRix EFB " + efbCurrentVersion;
      // Added with no content.
      FplNodeAppendChild("DeparturePosition");
      FplNodeAppendChild("DepartureName").InnerText = fplData.NameFrom;
      FplNodeAppendChild("DestinationName").InnerText = fplData.NameTo;

      var appVersion = FplNodeAppendChild("AppVersion");
      XmlNode appVersionMajor = appVersion.AppendChild(xmlDoc.CreateElement("AppVersionMajor"));
      appVersionMajor.InnerText = "11";
    }

    /// <summary>
    /// Appends an empty element with the given name under fplNode and returns it, so the caller can
    /// set its text.
    /// </summary>
    private XmlNode FplNodeAppendChild(string name)
    {
      return this.fplNode.AppendChild(this.xmlDoc.CreateElement(name));
    }

    private void CreateWaypoints(FplData fplData)
    {
      // Waypoint elements follow the header elements in list order; a waypoint type not matched by
      // a case below adds no element.
      foreach (Waypoint waypoint in fplData.Waypoints)
      {
        switch (waypoint.Type)
        {
          case WaypointTypes.Airport:
            this.CreateAirportWaypoint(waypoint);
            break;

          case WaypointTypes.NavaidOrFix:
            this.CreateNavaidWaypoint(waypoint);
            break;

          case WaypointTypes.Position:
            // Asterisks are removed from both ends of the ident; a null or empty ident becomes "",
            // which is then written as the id and the ICAOIdent.
            string ident = (!string.IsNullOrEmpty(waypoint.Ident)) ? waypoint.Ident.Trim(new char[] { '*' }) : "";

            this.CreatePositionWaypoint(ident, waypoint);
            break;
        }
      }
    }


    private void CreateAirportWaypoint(Waypoint waypoint)
    {
      XmlElement atcWaypointElement = this.xmlDoc.CreateElement("ATCWaypoint");
      atcWaypointElement.SetAttribute("id", waypoint.Ident);
      this.fplNode.AppendChild(atcWaypointElement);

      string position = GetPositionString(waypoint.Latitude, waypoint.Longitude);

      XmlNode atcWaypointType = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("ATCWaypointType"));
      atcWaypointType.InnerText = "Airport";

      XmlNode worldPosition = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("WorldPosition"));
      // Elevation is always 0 here, so the text ends in ",+000000.00".
      worldPosition.InnerText = position + "," + GetElevationValue(0);

      XmlNode icao = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("ICAO"));
      XmlNode icaoIdent = icao.AppendChild(this.xmlDoc.CreateElement("ICAOIdent"));
      icaoIdent.InnerText = waypoint.Ident;
    }

    private void CreateNavaidWaypoint(Waypoint waypoint)
    {
      XmlElement atcWaypointElement = this.xmlDoc.CreateElement("ATCWaypoint");
      atcWaypointElement.SetAttribute("id", waypoint.Ident);
      this.fplNode.AppendChild(atcWaypointElement);

      // A navaid type other than Vor, Ndb or Fix leaves the ATCWaypointType element with empty
      // text.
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

        default:
          break;
      }

      string position = GetPositionString(waypoint.Latitude, waypoint.Longitude);

      XmlNode atcWaypointType = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("ATCWaypointType"));
      atcWaypointType.InnerText = type;

      XmlNode worldPosition = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("WorldPosition"));
      worldPosition.InnerText = position + "," + GetElevationValue(0);

      XmlNode icao = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("ICAO"));
      XmlNode icaoIdent = icao.AppendChild(this.xmlDoc.CreateElement("ICAOIdent"));
      icaoIdent.InnerText = waypoint.Ident;
    }

    /// <summary>
    /// The ident is passed in already trimmed and is used for both the id attribute and ICAOIdent.
    /// </summary>
    private void CreatePositionWaypoint(string ident, Waypoint waypoint)
    {
      XmlElement atcWaypointElement = this.xmlDoc.CreateElement("ATCWaypoint");
      atcWaypointElement.SetAttribute("id", ident);
      this.fplNode.AppendChild(atcWaypointElement);

      string position = GetPositionString(waypoint.Latitude, waypoint.Longitude);

      XmlNode atcWaypointType = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("ATCWaypointType"));
      atcWaypointType.InnerText = "User";

      XmlNode worldPosition = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("WorldPosition"));
      worldPosition.InnerText = position + "," + GetElevationValue(0);

      XmlNode icao = atcWaypointElement.AppendChild(this.xmlDoc.CreateElement("ICAO"));
      XmlNode icaoIdent = icao.AppendChild(this.xmlDoc.CreateElement("ICAOIdent"));
      icaoIdent.InnerText = ident;
    }

    private static string GetElevationValue(int elevation)
    {
      // Writes a sign followed by the absolute value padded to six digits and a literal ".00":
      // 1500 gives "+001500.00" and -20 gives "-000020.00". The cast to long keeps Math.Abs from
      // throwing on int.MinValue.
      return string.Format("{0}{1:000000}.00", (elevation >= 0) ? "+" : "-", Math.Abs((long)elevation));
    }

    public static string GetPositionString(double lat, double lng)
    {
      // Splits the longitude into degrees, minutes and seconds: -122.375 gives 122 degrees and
      // 22.5 minutes, then seconds 0.5 * 60 = 30.0 and minutes 22, written as W122° 22' 30.00".
      int deg = (int)Math.Floor(Math.Abs(lng));
      double minutes = (Math.Abs(lng) - deg) * 60;
      double seconds = Math.Round((minutes - Math.Floor(minutes)) * 60, 1);
      minutes = Math.Floor(minutes);
      // Rounding to one decimal can turn seconds into 60.0, for example a minute fraction of
      // 0.9995 gives 59.97, which rounds to 60.0. The carry then moves to minutes, and to degrees
      // when minutes reach 60.
      if (Math.Abs(seconds - 60) < double.Epsilon)
      {
        seconds = 0;
        minutes++;
        if (Math.Abs(minutes - 60) < double.Epsilon)
        {
          minutes = 0;
          deg++;
        }
      }

      // The hemisphere letter comes from the sign of the original value. Seconds always have two
      // decimals and no zero padding, so zero seconds are written as 0.00.
      string longString = string.Format("{0}{1:0}° {2}' {3}\"", (lng < 0.0) ? "W" : "E", deg, (int)minutes, seconds.ToString("F2", FormatProvider));

      // Latitude goes through the same steps, including the carry from 60 seconds.
      deg = (int)Math.Floor(Math.Abs(lat));
      minutes = (Math.Abs(lat) - deg) * 60;
      seconds = Math.Round((minutes - Math.Floor(minutes)) * 60, 1);
      minutes = Math.Floor(minutes);
      if (Math.Abs(seconds - 60) < double.Epsilon)
      {
        seconds = 0;
        minutes++;
        if (Math.Abs(minutes - 60) < double.Epsilon)
        {
          minutes = 0;
          deg++;
        }
      }

      // Latitude comes first and longitude second, joined by a comma; callers add ",elevation"
      // after it to complete the LLA text.
      return string.Format("{0}{1:0}° {2}' {3}\"", (lat < 0.0) ? "S" : "N", deg, (int)minutes, seconds.ToString("F2", FormatProvider)) + "," + longString;
    }

  }
}
