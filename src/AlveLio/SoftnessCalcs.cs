namespace AlveLio
{
    /// <summary>
    /// Method used for calculating the DiffChaser/Burst Tuning (Intelligence)
    /// </summary>
    public static class SoftnessCalcs
    {
        public class LookbackData
        {
            public double ControlVariable;
            public double Pressure;
            public double ProcessVariableDeriv;

            public LookbackData(double controlVariable, double pressure, double processVariableDeriv)
            {
                this.ControlVariable = controlVariable;
                this.Pressure = pressure;
                this.ProcessVariableDeriv = processVariableDeriv;
            }
        }

        /// <summary>
        /// Receives and determines the softness parameter the system uses for determining validity of moving the Jack's position to a new location with a certain speed.
        /// The speed will be a user controllable gain and not fixed.
        /// </summary>
        /// <param name="data">Speed, pressure and rate of change of pressure samples</param>
        /// <returns>The median of softness values at a given pressure from speed</returns>
        public static double GetSoftness(
            List<LookbackData> data
        )
        {
            List<double> softness;
            double medianSoftness;
            try
            {
                // softness = (control / dP/dt) * Log(p)^2. Samples with p ≤ 1 or a zero derivative
                // are skipped. Example: control 1, slope 2, p = 100 gives about 10.6.
                softness = data.Where(y => y.Pressure > 1 && y.ProcessVariableDeriv != 0).Select(x => (x.ControlVariable / x.ProcessVariableDeriv) * Math.Pow(Math.Log(x.Pressure), 2)).ToList();
                softness.Sort();

                //Make this a median instead of a mean
                medianSoftness = softness[Convert.ToInt32(Math.Floor(softness.Count / 2.0))];
            }
            catch (System.NullReferenceException e)
            {
                throw new ApplicationException(e.Message);
            }
            catch (System.ArgumentOutOfRangeException e)
            {
                throw new ApplicationException(e.Message);
            }

            return medianSoftness;
        }

        /// <summary>
        /// Returns the Deriv of the diffchaser/burst.
        /// </summary>
        /// <returns>SoftnessDerivRatio</returns>
        public static double GetControlDerivRatio(double softness, double pressure)
        {
            // This is the inverse of GetSoftness with control 1. Pressure must be above 1 or the
            // result is infinite or misleading, which is why callers clamp it to at least 100.
            return softness / Math.Pow(Math.Log(pressure), 2);
        }
    }
}
