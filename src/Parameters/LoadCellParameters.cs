namespace Parameters
{
    /// <summary>
    /// A load cell: the unit of its force, the polynomial coefficients [constant, x^1, x^2...]
    /// taking that force to mV/V and mV/V back to force, and its capacity.
    /// </summary>
    public record LoadCellParameters(string Model, string SerialNumber, string Unit, double[] ForceToMVVCoefficients, double[] MVVToForceCoefficients, double Capacity);
}
