/*
 * Main checks its one argument, builds one sample plan with CreateFlightplan and hands it to every
 * exporter it finds. It finds them by scanning each DLL in the base directory for classes that
 * implement IFlightplanExporter. Each exporter is initialized before its properties are read or
 * Write is called. It then prints either the file it wrote or the message Write returned, so a
 * refused plan does not stop the exporters after it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using DevExpress.UserSkins;
using MelnoRix.Efb.Export.Interface;

namespace MelnoRix.Efb.Example
{
    /// <summary>
    /// Does the EFB application's part for the export plug-ins and the skins library: loads every
    /// plug-in in its own folder, writes one flight plan with each to the folder given, and prints
    /// the skin's name and description.
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            // Exactly one argument, the output folder, is accepted; anything else prints the usage
            // line and returns before any DLL is loaded.
            if (args.Length != 1)
            {
                Console.WriteLine("usage: mono MelnoRix.Efb.Example.exe <output folder>");
                return;
            }

            var fplData = CreateFlightplan();
            foreach (var file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                // IsClass drops interfaces, and Activator.CreateInstance below then needs a public
                // parameterless constructor on each class that passes.
                foreach (var type in Assembly.LoadFrom(file).GetExportedTypes().Where(t => t.IsClass && typeof(IFlightplanExporter).IsAssignableFrom(t)))
                {
                    var exporter = (IFlightplanExporter)Activator.CreateInstance(type);
                    // Initialize receives the application version before any other member is used,
                    // the same order the tests keep; the tests find this version again in the
                    // written files.
                    exporter.Initialize("2.1.345");
                    // Each FilenamePatternElements value is looked up by name as an enum field and
                    // replaced by that field's Description attribute text, so the pattern prints
                    // as readable tokens.
                    var tokens = exporter.FilenamePattern.Select(element => typeof(FilenamePatternElements).GetField(element.ToString()).GetCustomAttribute<DescriptionAttribute>().Description);
                    Console.WriteLine("{0}: extension {1}, file name pattern '{2}', auto-increment {3}", exporter.ExporterName, exporter.FileExtension, string.Join(" ", tokens), exporter.AutoIncrementFilenumber);

                    // Splitting on the invalid file-name characters and joining with '_' turns
                    // each such character into an underscore: an exporter named 'A/B' gives
                    // 'LSZH-EDDM A_B'.
                    var name = string.Join("_", string.Format("{0}-{1} {2}", fplData.IcaoFrom, fplData.IcaoTo, exporter.ExporterName).Split(Path.GetInvalidFileNameChars()));
                    var filename = Path.Combine(args[0], name + exporter.FileExtension);
                    string message;
                    Console.WriteLine(exporter.Write(filename, fplData, out message) ? "  wrote " + filename : "  not written: " + message);
                }
            }

            // SkinInfo1 is read as a pair: index 0 is printed as the name, index 1 as the
            // description.
            var skinInfo = new MelnoRixEfbSkins().SkinInfo1;
            Console.WriteLine("Skin: {0} ({1})", skinInfo[0], skinInfo[1]);
        }

        private static FplData CreateFlightplan()
        {
            // The Position waypoint's Altitude of int.MinValue marks it as having no altitude,
            // which the EFB route writes as an empty field, as the route test shows.
            return new FplData
            {
                IcaoFrom = "LSZH", NameFrom = "Zurich", ElevationFromFeet = 1416,
                IcaoTo = "EDDM", NameTo = "Munich", ElevationToFeet = 1487,
                Routing = "TRA UN871 KPT T104 BETOS", CruiseAltFeet = 24000,
                Waypoints = new List<Waypoint>
                {
                    new Waypoint { Type = WaypointTypes.Airport, Ident = "LSZH", Latitude = 47.458056, Longitude = 8.548056, Altitude = 1416 },
                    new Waypoint { Type = WaypointTypes.NavaidOrFix, NavaidType = NavaidTypes.Vor, Ident = "TRA", NavaidRegion = "LS", Latitude = 47.690278, Longitude = 8.4375, Altitude = 11000, Airway = "UN871" },
                    new Waypoint { Type = WaypointTypes.NavaidOrFix, NavaidType = NavaidTypes.Ndb, Ident = "KPT", NavaidRegion = "ED", Latitude = 47.746389, Longitude = 10.350556, Altitude = 24000, Airway = "UN871" },
                    new Waypoint { Type = WaypointTypes.NavaidOrFix, NavaidType = NavaidTypes.Fix, Ident = "BETOS", NavaidRegion = "ED", Latitude = 48.091667, Longitude = 11.043333, Altitude = 12000, Airway = "T104" },
                    new Waypoint { Type = WaypointTypes.Position, Ident = "*N4812E01130*", Latitude = 48.2, Longitude = 11.5, Altitude = int.MinValue },
                    new Waypoint { Type = WaypointTypes.Airport, Ident = "EDDM", Latitude = 48.353889, Longitude = 11.786111, Altitude = 1487 }
                }
            };
        }
    }
}
