/*
 * Contract for a flight plan writer: Write saves FplData to a named file and returns success plus
 * a message, and the properties describe file naming.
 */
using System.Collections.Generic;

namespace MelnoRix.Efb.Export.Interface
{
    public interface IFlightplanExporter
    {
        void Initialize(string efbVersion);
        bool Write(string filename, FplData fplData, out string message);

        string ExporterName { get; }
        List<FilenamePatternElements> FilenamePattern { get; }
        string FileExtension { get; }
        bool AutoIncrementFilenumber { get; }
    }
}
