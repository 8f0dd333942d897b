/*
 * Converts a load cell's mV/V signal to lbf and back. Each direction evaluates one of the cell's
 * polynomials, with coefficients ordered by power from the constant, in the cell's own unit, and
 * LbfPerUnit scales between that unit and lbf.
 */
using System;

namespace Parameters
{
    /// <summary>
    /// Conversions between a load cell's mV/V signal and force in lbf.
    /// </summary>
    public static class ParameterCalculations
    {
        public static double ConvertToLbs(double mvv, LoadCellParameters cell)
        {
            // Example: a cell in N with coefficients [0, 1000] turns 2 mV/V into 2000 N, which
            // times 0.2248 is about 449.6 lbf.
            return Polynomial(cell.MVVToForceCoefficients, mvv) * LbfPerUnit(cell.Unit);
        }

        public static double ConvertToMVV(double lbs, LoadCellParameters cell)
        {
            return Polynomial(cell.ForceToMVVCoefficients, lbs / LbfPerUnit(cell.Unit));
        }

        private static double Polynomial(double[] coefficients, double x)
        {
            double sum = 0;
            for (int i = 0; i < coefficients.Length; i++)
            {
                sum += coefficients[i] * Math.Pow(x, i);
            }
            return sum;
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so any other unit, null included, throws
        /// ArgumentException.
        /// </summary>
        private static double LbfPerUnit(string unit) => unit switch
        {
            "lbf" => 1,
            "kgf" => 2.20462262185,
            "N" => 0.224808943871,
            "kN" => 224.808943871,
            _ => throw new ArgumentException("Unknown unit: " + unit),
        };
    }
}
