using System;

namespace AlveLio
{
    /// <summary>
    /// PID loop. Rates are per millisecond: the integral gathers error times elapsed
    /// milliseconds and the derivative is the change of the process variable per millisecond.
    /// The output is clamped to [OutputMin, OutputMax]; the integral term is not.
    /// </summary>
    public class Pid
    {
        public double GainProportional { get; set; }
        public double GainIntegral { get; set; }
        public double GainDerivative { get; set; }
        public double OutputMax { get; set; }
        public double OutputMin { get; set; }
        public double IntegralTerm { get; set; }
        public double SetPoint { get; set; }
        public double ProcessVariable { get; set; }

        private double LastProcessVariable;

        public Pid(double gainProportional, double gainIntegral, double gainDerivative, double outputMax, double outputMin)
        {
            GainProportional = gainProportional;
            GainIntegral = gainIntegral;
            GainDerivative = gainDerivative;
            OutputMax = outputMax;
            OutputMin = outputMin;
        }

        public double ControlVariable(TimeSpan sinceUpdate)
        {
            double error = SetPoint - ProcessVariable;
            double elapsed = sinceUpdate.TotalMilliseconds;
            IntegralTerm += GainIntegral * error * elapsed;
            double derivativeTerm = elapsed == 0 ? 0 : GainDerivative * (ProcessVariable - LastProcessVariable) / elapsed;
            LastProcessVariable = ProcessVariable;
            double output = GainProportional * error + IntegralTerm - derivativeTerm;
            return Math.Max(OutputMin, Math.Min(OutputMax, output));
        }
    }
}
