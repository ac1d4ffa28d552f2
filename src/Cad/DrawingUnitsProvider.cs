/*
 * Reads the drawing's INSUNITS system variable and maps its code to a short bracketed unit label
 * for display text.
 */
using System;
using Gssoft.Gscad.DatabaseServices;
using SmartSlopeGenerator.Abstractions;
using SmartSlopeGenerator.Engine;

namespace SmartSlopeGenerator.Cad
{
    /// <summary>
    /// Host-editor unit detection. This lives in the Cad library rather than Abstractions
    /// because it needs the host's system variable API.
    /// </summary>
    internal sealed class DrawingUnitsProvider : IDrawingUnitsProvider
    {
        public int InsUnitsCode
        {
            get
            {
                // Any failure reading or converting the variable gives 0, which the label below
                // turns into "(units)".
                try
                {
                    return Convert.ToInt32(
                        Gssoft.Gscad.ApplicationServices.Core.Application.GetSystemVariable("INSUNITS"),
                        System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (Exception) { return 0; }
            }
        }

        public string UnitAbbreviation
        {
            get
            {
                // Only codes 1, 2, 4, 5 and 6 get a named label; every other code, including 0 and
                // 3, falls to the generic one.
                switch (InsUnitsCode)
                {
                    case 1: return "(in)";
                    case 2: return "(ft)";
                    case 4: return "(mm)";
                    case 5: return "(cm)";
                    case 6: return "(m)";
                    default: return "(units)";
                }
            }
        }
    }
}
