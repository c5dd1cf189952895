/*
 * Names the elements an exporter can list in its filename pattern. Each member carries a
 * System.ComponentModel Description text, for example "ICAO_FROM" for IcaoFrom or "<dash>" for
 * Dash.
 */
using System.ComponentModel;

namespace MelnoRix.Efb.Export.Interface
{
    public enum FilenamePatternElements
    {
        [Description("ICAO_FROM")]
        IcaoFrom,
        [Description("ICAO_TO")]
        IcaoTo,
        [Description("ARPT_FROM")]
        AirportFrom,
        [Description("ARPT_TO")]
        AirportTo,
        [Description("CITY_FROM")]
        CityFrom,
        [Description("CITY_TO")]
        CityTo,
        [Description("CNTRY_FROM")]
        CountryFrom,
        [Description("CNTRY_TO")]
        CountryTo,

        /// <summary>
        /// The Num members differ only in how many '#' characters their description holds: one, two
        /// or three.
        /// </summary>
        [Description("#")]
        Num1,
        [Description("##")]
        Num2,
        [Description("###")]
        Num3,

        /// <summary>
        /// These descriptions are angle-bracketed words for fixed separators, unlike the upper-case
        /// airport fields above.
        /// </summary>
        [Description("<to>")]
        To,
        [Description("<from>")]
        From,
        [Description("<dash>")]
        Dash,
        [Description("<bracket open>")]
        BracketOpen,
        [Description("<bracket close>")]
        BracketClose,
        [Description("<space>")]
        Space,

        [Description("<EFB>")]
        Efb,
        [Description("<VFR/IFR>")]
        PlanType,
        [Description("DATE_ZULU")]
        DateZulu
    }
}
