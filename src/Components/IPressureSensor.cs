using System.Collections.Generic;

namespace Components
{
    /// <summary>
    /// Pressure sensor read through a calibration polynomial.
    /// </summary>
    public interface IPressureSensor
    {
        double Pressure { get; }
        List<double> UpdateCalibration(double zeroReading, double secondPressure, double secondReading);
    }
}
