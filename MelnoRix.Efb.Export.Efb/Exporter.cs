using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Globalization;

using MelnoRix.Efb.Export.Interface;

namespace MelnoRix.Efb.Export.Efb
{
    /// <summary>
    /// DLL that exports flightplans in the same format as MelnoRix's EFB application.
    /// </summary>
    public class Exporter : IFlightplanExporter
    {
        /// <summary>
        /// The name of the exporter (used for dialogs).
        /// </summary>
        public string ExporterName { get; private set; }

        /// <summary>
        /// The default filename pattern.
        /// </summary>
        public List<FilenamePatternElements> FilenamePattern { get; private set; }

        /// <summary>
        /// File extension (used to add to filename and as filter in dialogs).
        /// </summary>
        public string FileExtension { get; private set; }

        /// <summary>
        /// Indicates if the filenumber should automatically be increased with the filenamepattern.
        /// </summary>
        public bool AutoIncrementFilenumber { get; private set; }
        
        /// <summary>
        /// Coordinates must use a period as the decimal separator whatever the machine culture is.
        /// Without a fixed culture, a German system would write 8,548611.
        /// </summary>
        private static readonly CultureInfo CultureUsingPeriod = new CultureInfo("en-US");

        string efbCurrentVersion;


        /// <summary>
        /// Constructor.
        /// </summary>
        public Exporter()
        {
            ExporterName = "MelnoRix EFB";

            // The default name is built from the departure airport, then the arrival airport, then
            // the file number.
            FilenamePattern = new List<FilenamePatternElements>() { FilenamePatternElements.AirportFrom, FilenamePatternElements.AirportTo, FilenamePatternElements.Num2 };
            FileExtension = ".efbr";
            AutoIncrementFilenumber = true;
        }



        /// <summary>
        /// Initializes the exporter by passing in the version of the EFB.
        /// </summary>
        /// <param name="efbVersion">efbCurrentVersion</param>
        public void Initialize(string efbVersion)
        {
            efbCurrentVersion = efbVersion;
        }



        /// <summary>
        /// Function that writes the specified flightplan with the specified filename.
        /// </summary>
        /// <param name="filename">Filename with path.</param>
        /// <param name="fplData">Fpl data</param>
        /// <param name="message">Error message, if the function returns false.</param>
        /// <returns>true on succes, false on failure (message will contain reason).</returns>
        public bool Write(string filename, FplData fplData, out string message)
        {
            // Every failure, including bad paths and IO errors, is returned through message
            // instead of thrown.
            try
            {
                // create file stream and streamwriter
                using (FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write))
                using (StreamWriter sw = new StreamWriter(fs, System.Text.Encoding.Default))
                {
                    sw.WriteLine("// MelnoRix EFB v2 Route - www.melnorix.com");
                    // If Initialize was never called, the version field is written empty. The date
                    // uses the current culture.
                    sw.WriteLine("// Created {0} {1}, EFB version: {2}", DateTime.Now.ToShortDateString(), DateTime.Now.ToShortTimeString(), efbCurrentVersion);

                    sw.WriteLine("Format=2");

                    // add icao string
                    string icaoStringToWrite = "";
                    // The ICAO plan is written on one line, so embedded CR and LF characters are
                    // removed. Otherwise the text after a line break would be read as a new key.
                    // Null or empty input writes an empty value.
                    if (!string.IsNullOrEmpty(fplData.IcaoFlightplan))
                    {
                        // first remove newlines in string, if present
                        icaoStringToWrite = fplData.IcaoFlightplan.Replace("\n", "");
                        icaoStringToWrite = icaoStringToWrite.Replace("\r", "");
                    }
                    sw.WriteLine("IcaoFpl = {0}", icaoStringToWrite);


                    sw.WriteLine("From={0}", fplData.IcaoFrom);
                    sw.WriteLine("To={0}", fplData.IcaoTo);
                    sw.WriteLine("Routing={0}", fplData.Routing);
                    sw.WriteLine("CruiseAltitude={0}", fplData.CruiseAltFeet);

                    for (int i = 0; i < fplData.Waypoints.Count; i++)
                    {
                        Waypoint wpt = fplData.Waypoints[i];

                        string wptType = "";
                        // Any other waypoint type leaves the type field empty.
                        switch (wpt.Type)
                        {
                            case WaypointTypes.NavaidOrFix: wptType = "N"; break;
                            case WaypointTypes.Position: wptType = "P"; break;
                            case WaypointTypes.Airport: wptType = "A"; break;
                        }

                        // Fields are joined with '|' and are not escaped, so the separator is not
                        // expected inside an ident or airway. The index is zero-based. An altitude
                        // of int.MinValue marks a missing value and is written as an empty field.
                        // Coordinates always have six decimals and a period, for example
                        // 47.458056.
                        sw.WriteLine("Wpt={0}|{1}|{2}|{3}|{4}|{5}|{6}", i, wptType, wpt.Ident, wpt.Latitude.ToString("F6", CultureUsingPeriod), wpt.Longitude.ToString("F6", CultureUsingPeriod), wpt.Altitude == int.MinValue ? "" : string.Format("{0}", wpt.Altitude), wpt.Airway);
                    }

                    sw.Flush();
                }

                message = "";
                return true;
            }
            catch (Exception ex)
            {
                message = ex.Message;
                return false;
            }
        }

    }
}
