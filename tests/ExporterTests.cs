/*
 * Each test gets its own folder under the temp path, created by the constructor and deleted with
 * its contents by Dispose. Plan builds a six-waypoint plan with each waypoint kind and one
 * position without altitude. Write initializes an exporter, writes into the folder and asserts
 * success with an empty message. WritePln loads that result as XML and returns its FlightPlan
 * element, on which the .pln tests check their values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml;
using MelnoRix.Efb.Export.Interface;
using Xunit;

namespace MelnoRix.Efb.Tests
{
    public class ExporterTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so the fresh GUID gives every test a folder
        /// of its own.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public ExporterTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        private static FplData Plan()
        {
            // The ICAO plan holds CR/LF line breaks, which the EFB route test expects to find
            // removed in its single IcaoFpl line.
            var plan = new FplData
            {
                IcaoFrom = "LSZH", NameFrom = "Zurich", ElevationFromFeet = 1416,
                IcaoTo = "EDDM", NameTo = "Munich", ElevationToFeet = 1487,
                Routing = "TRA UN871 KPT", CruiseAltFeet = 24000,
                IcaoFlightplan = "(FPL-SWR1-IS\r\n-A320/M-SDFGIRWY/S\r\n-LSZH0800)"
            };
            plan.Waypoints.Add(new Waypoint { Type = WaypointTypes.Airport, Ident = "LSZH", Latitude = 47.458056, Longitude = 8.548056, Altitude = 1416 });
            plan.Waypoints.Add(new Waypoint { Type = WaypointTypes.NavaidOrFix, NavaidType = NavaidTypes.Vor, Ident = "TRA", NavaidRegion = "LS", Latitude = 47.69, Longitude = 8.4375, Altitude = 24000, Airway = "UN871" });
            plan.Waypoints.Add(new Waypoint { Type = WaypointTypes.NavaidOrFix, NavaidType = NavaidTypes.Ndb, Ident = "KPT", NavaidRegion = "ED", Latitude = 47.75, Longitude = 10.35, Altitude = 24000 });
            plan.Waypoints.Add(new Waypoint { Type = WaypointTypes.NavaidOrFix, NavaidType = NavaidTypes.Fix, Ident = "BETOS", NavaidRegion = "ED", Latitude = 48.1, Longitude = 11.0, Altitude = 12000 });
            // The asterisks of '*N48E011*' are dropped in the .pln files, and int.MinValue is
            // written as an empty altitude in the EFB route.
            plan.Waypoints.Add(new Waypoint { Type = WaypointTypes.Position, Ident = "*N48E011*", Latitude = 48.2, Longitude = 11.5, Altitude = int.MinValue });
            plan.Waypoints.Add(new Waypoint { Type = WaypointTypes.Airport, Ident = "EDDM", Latitude = 48.353889, Longitude = 11.786111, Altitude = 1487 });
            return plan;
        }

        private string Write(IFlightplanExporter exporter, FplData plan)
        {
            exporter.Initialize("2.1.345");
            var file = Path.Combine(folder, "plan" + exporter.FileExtension);
            string message;
            // The message serves as the assert text, so a failed write shows why; on success it
            // has to be empty, not null.
            Assert.True(exporter.Write(file, plan, out message), message);
            Assert.Equal("", message);
            return file;
        }

        private XmlElement WritePln(IFlightplanExporter exporter, FplData plan)
        {
            var doc = new XmlDocument();
            doc.Load(Write(exporter, plan));
            // Both .pln exporters must mark the root with Type='AceXML'; the element indexers used
            // by the callers return null for a missing element, so its InnerText access throws and
            // the test fails.
            Assert.Equal("AceXML", doc.DocumentElement.GetAttribute("Type"));
            return (XmlElement)doc.SelectSingleNode("/SimBase.Document/FlightPlan.FlightPlan");
        }

        private static string[] WaypointTypesOf(XmlElement fpl)
        {
            return fpl.SelectNodes("ATCWaypoint/ATCWaypointType").Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        [Fact]
        public void EfbRouteIsWrittenWithHeaderAndOneLineAWaypoint()
        {
            var lines = File.ReadAllLines(Write(new Export.Efb.Exporter(), Plan()));

            // Only the start of the first header line and the end of the second are fixed; the
            // rest of those lines is free.
            Assert.StartsWith("// MelnoRix EFB v2 Route", lines[0]);
            Assert.EndsWith("EFB version: 2.1.345", lines[1]);
            // Each waypoint line is index|type letter|ident|latitude|longitude|altitude|airway.
            // Coordinates carry six decimals, the altitude is empty for int.MinValue and the
            // airway is empty where none is set.
            Assert.Equal(new[]
            {
                "Format=2",
                "IcaoFpl = (FPL-SWR1-IS-A320/M-SDFGIRWY/S-LSZH0800)",
                "From=LSZH", "To=EDDM", "Routing=TRA UN871 KPT", "CruiseAltitude=24000",
                "Wpt=0|A|LSZH|47.458056|8.548056|1416|",
                "Wpt=1|N|TRA|47.690000|8.437500|24000|UN871",
                "Wpt=2|N|KPT|47.750000|10.350000|24000|",
                "Wpt=3|N|BETOS|48.100000|11.000000|12000|",
                "Wpt=4|P|*N48E011*|48.200000|11.500000||",
                "Wpt=5|A|EDDM|48.353889|11.786111|1487|"
            }, lines.Skip(2));
        }

        [Fact]
        public void FsxPlanHoldsHeaderAndOneAtcWaypointAWaypoint()
        {
            var fpl = WritePln(new Export.Fsx.Exporter(), Plan());

            Assert.Equal("LSZH to EDDM", fpl["Title"].InnerText);
            Assert.Equal("IFR", fpl["FPType"].InnerText);
            Assert.Equal("24000", fpl["CruisingAlt"].InnerText);
            // 0.458056 × 60 = 27.48 minutes, and 0.48336 × 60 ≈ 29.00 seconds; the elevation 1416
            // is signed and padded to six digits with two decimals.
            Assert.Equal("N47° 27' 29.00\",E8° 32' 53.00\",+001416.00", fpl["DepartureLLA"].InnerText);
            Assert.Equal("EDDM", fpl["DestinationID"].InnerText);
            Assert.Equal("Created by MelnoRix EFB 2.1.345", fpl["Descr"].InnerText);
            Assert.Equal("Munich", fpl["DestinationName"].InnerText);
            Assert.Equal("10", fpl["AppVersion"]["AppVersionMajor"].InnerText);
            // The Position waypoint becomes an Intersection here, while the Mfs exporter writes it
            // as User.
            Assert.Equal(new[] { "Airport", "VOR", "NDB", "Intersection", "Intersection", "Airport" }, WaypointTypesOf(fpl));
            var position = (XmlElement)fpl.SelectNodes("ATCWaypoint")[4];
            Assert.Equal("N48E011", position.GetAttribute("id"));
            Assert.Equal("N48E011", position["ICAO"]["ICAOIdent"].InnerText);
            Assert.Equal("LS", fpl.SelectSingleNode("ATCWaypoint[@id='TRA']/ICAO/ICAORegion").InnerText);
        }

        [Fact]
        public void MsfsPlanWritesPositionsAsUserWaypoints()
        {
            var fpl = WritePln(new Export.Mfs.Exporter(), Plan());

            Assert.Equal("LSZH to EDDM", fpl["Title"].InnerText);
            Assert.Equal("N48° 21' 14.00\",E11° 47' 10.00\",+001487.00", fpl["DestinationLLA"].InnerText);
            Assert.Equal("Zurich", fpl["DepartureName"].InnerText);
            Assert.Equal("11", fpl["AppVersion"]["AppVersionMajor"].InnerText);
            Assert.Equal(new[] { "Airport", "VOR", "NDB", "Intersection", "User", "Airport" }, WaypointTypesOf(fpl));
            Assert.Equal("N48E011", ((XmlElement)fpl.SelectNodes("ATCWaypoint")[4]).GetAttribute("id"));
        }

        [Fact]
        public void ClearReadiesThePlanForTheNextExport()
        {
            var plan = Plan();
            plan.Clear();

            Assert.Empty(plan.Waypoints);
            Assert.Equal("", plan.IcaoFrom + plan.IcaoTo + plan.Routing + plan.IcaoFlightplan);
            // After Clear, strings are empty rather than null, and the unset altitude and time
            // take their MinValue.
            Assert.Equal(int.MinValue, plan.CruiseAltFeet);
            Assert.Equal(DateTime.MinValue, plan.Etd);
        }

        [Fact]
        public void CoordinatesUseAPeriodUnderACommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            // Under de-DE, 47.69 formatted with the current culture would read '47,69'; the
            // finally puts back the thread's culture so later tests are not affected.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                Assert.Contains("Wpt=1|N|TRA|47.690000|8.437500|24000|UN871", File.ReadAllLines(Write(new Export.Efb.Exporter(), Plan())));
                Assert.Equal("N47° 41' 24.00\",E8° 26' 15.00\"", Export.Fsx.Exporter.GetPositionString(47.69, 8.4375));
                // -33.9468333 gives 0.9468333 × 60 = 56.81 minutes and 0.81 × 60 = 48.60 seconds,
                // with the negative signs written as S and W.
                Assert.Equal("S33° 56' 48.60\",W151° 10' 38.40\"", Export.Mfs.Exporter.GetPositionString(-33.9468333, -151.1773333));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void SecondsRoundedToSixtyCarryIntoMinutesAndDegrees()
        {
            // 8.999999 gives 59.99994 minutes and 59.9964 seconds, which rounds to 60.00 at two
            // decimals and has to carry up to 9° 0' 0.00"; 8.516666 likewise carries 30' 60.00"
            // into 31'.
            Assert.Equal("N9° 0' 0.00\",E8° 31' 0.00\"", Export.Fsx.Exporter.GetPositionString(8.999999, 8.516666));
            Assert.Equal("S9° 0' 0.00\",W8° 31' 0.00\"", Export.Mfs.Exporter.GetPositionString(-8.999999, -8.516666));
        }

        [Fact]
        public void FailedWriteReturnsFalseWithTheMessage()
        {
            // The 'missing' folder is never created, so writing fails, and each exporter has to
            // report this with a message containing the folder name.
            var file = Path.Combine(folder, "missing", "plan");
            foreach (IFlightplanExporter exporter in new IFlightplanExporter[] { new Export.Efb.Exporter(), new Export.Fsx.Exporter(), new Export.Mfs.Exporter() })
            {
                string message;
                Assert.False(exporter.Write(file, Plan(), out message));
                Assert.Contains("missing", message);
            }
        }

        [Fact]
        public void PlnExportersRefuseAnEmptyWaypointList()
        {
            var plan = Plan();
            plan.Waypoints.Clear();
            foreach (IFlightplanExporter exporter in new IFlightplanExporter[] { new Export.Fsx.Exporter(), new Export.Mfs.Exporter() })
            {
                string message;
                Assert.False(exporter.Write(Path.Combine(folder, "empty.pln"), plan, out message));
                Assert.Equal("Flight plan does not contain any waypoints.", message);
                // Refusing the plan must not leave an empty or partial file behind.
                Assert.False(File.Exists(Path.Combine(folder, "empty.pln")));
            }
        }

        [Fact]
        public void PlnRulesForAltitudeNavaidTypeAndNegativeElevation()
        {
            foreach (IFlightplanExporter exporter in new IFlightplanExporter[] { new Export.Fsx.Exporter(), new Export.Mfs.Exporter() })
            {
                var plan = Plan();
                // A negative elevation and an Undefined navaid type on TRA are set for the checks
                // below.
                plan.ElevationFromFeet = -11;
                plan.Waypoints[1].NavaidType = NavaidTypes.Undefined;
                // 24000 feet gives HighAlt and 17999 gives LowAlt; the second write goes to the
                // same file, so the second load sees the changed altitude.
                Assert.Equal("HighAlt", WritePln(exporter, plan)["RouteType"].InnerText);

                plan.CruiseAltFeet = 17999;
                var fpl = WritePln(exporter, plan);
                Assert.Equal("LowAlt", fpl["RouteType"].InnerText);
                // The minus sign takes the place of '+', and the six-digit padding stays;
                // Undefined yields an empty ATCWaypointType.
                Assert.EndsWith(",-000011.00", fpl["DepartureLLA"].InnerText);
                Assert.Equal("", WaypointTypesOf(fpl)[1]);
            }
        }
    }
}
