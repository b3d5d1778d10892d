/*
 * Declares a callback type that reports progress as an integer percentage.
 */
using System.IO.Ports;


namespace Brivetec.FRE.Common.Wire.VersacomTOP
{
    public delegate void UpdateProgress (int iPercentage);
}
