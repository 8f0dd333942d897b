using System;
using System.Collections.Generic;


namespace Components
{
    /// <summary>
    /// Pressure sensor that works on the ProOpen platform, using an analog input.
    /// </summary>
    public class ProOpenPressureSensor : IPressureSensor
    {
        /// <summary>
        /// List of calibration constants for the pressure sensor.
        /// </summary>
        private List<double> Coefficients;

        /// <summary>
        /// Pro-Open module that the analog input is connected to.
        /// </summary>
        private int Module;

        /// <summary>
        /// Pro-Open pin number that the analog input is connected to.
        /// </summary>
        private int Pin;

        /// <summary>
        /// Pro-Open object that is the communication medium between this class and the physical sensor.
        /// </summary>
        private IOModules.ProOpen Connection;

        /// <summary>
        /// Every read queries the module; _Pressure only holds the last value read.
        /// </summary>
        public double Pressure 
        { 
            get 
            {
                _Pressure = GetPressure();
                return _Pressure;
            }
            private set
            {
                _Pressure = value;
            }
        }

        private double _Pressure = 0;

        /// <summary>
        /// Constructor for the pressure sensor class.
        /// </summary>
        /// <param name="connection">Pro-Open object that is the communication medium between this class and the physical sensor.</param>
        /// <param name="coeffs">Calibration coefficients. Ordered as such [constant, n^1, n^2...]</param>
        /// <param name="module">Module number that the analog input is connected to.</param>
        /// <param name="pin">Pin number that the analog input is connected to.</param>
        public ProOpenPressureSensor(object connection, List<double> coeffs, int module, int pin)
        {
            // Throws InvalidCastException unless connection is a ProOpen.
            Connection = (IOModules.ProOpen)connection;
            Coefficients=coeffs;
            Module = module;
            Pin = pin;
            // Pushes the calibration to the module at construction. The list is kept by reference,
            // so later changes to the caller's list change GetPressure until UpdateCalibration
            // replaces it.
            Connection.SetPressureSensorCal(Coefficients.ToArray());
        }

        /// <summary>
        /// Update calibration based on inputted second pressure and analog signal.
        /// </summary>
        /// <param name="zeroReading">Current running average of the analog in perceived as zero pressure.</param>
        /// <param name="secondPressure">Pressure that the user has calibrated the analog in against.</param>
        /// <param name="secondReading">Current running average of the analog in perceived as at the second pressure.</param>
        /// <returns>List of calibration coefficients. Ordered as such [constant, n^1, n^2...]</returns>
        /// <exception cref="ArgumentException"></exception>
        public List<double> UpdateCalibration(double zeroReading, double secondPressure,  double secondReading)
        {
            //New constant
            if (secondPressure <= 0) throw new ArgumentException();
            List<double> newCoeffs = new List<double>();
            // The readings are given in the old calibrated units and mapped back to raw input
            // through the old offset and slope. Terms beyond the slope are ignored.
            double zero = (zeroReading - Coefficients[0]) / Coefficients[1];
            double second = (secondReading - Coefficients[0]) / Coefficients[1];
            // A zero reading of 0 would divide by zero. Equal readings would make 1 - second/zero
            // equal 0.
            if (zero == 0 || second == zero) throw new ArgumentException();

            // This gives a line that is 0 at the zero reading and secondPressure at the second.
            // Example: raw readings 100 and 500 with pressure 400 give a = 400 / (1 - 5) = -100
            // and b = 1.
            newCoeffs.Add(secondPressure / (1 - (second / zero)));
            newCoeffs.Add(-newCoeffs[0] / zero);
            // The result always has exactly two coefficients, so any higher-order terms are
            // dropped.
            Coefficients = newCoeffs;
            Connection.SetPressureSensorCal(Coefficients.ToArray());
            return Coefficients;
        }

        /// <summary>
        /// Calculates pressure from analog input.
        /// </summary>
        /// <returns>Pressure.</returns>
        private double GetPressure()
        {
            double analogValue = Connection.GetAnalogInput(Module, Pin);
            double pressure = 0;
            // The coefficients form a polynomial in the raw reading, and an empty list gives 0.
            // Example: [-100, 1] with a reading of 500 gives 400.
            for (int i=0; i<Coefficients.Count; i++)
            {
                //powMath is the ith coefficient times analogValue to the power of i
                //The sum of this across different values of i is equal to the polynomial with the coefficients.
                double powMath = Math.Pow(analogValue, i)*Coefficients[i];
                pressure += powMath;
            }
            return pressure;
        }
    }

    /// <summary>
    /// Pressure sensor that works on the Stepper 14 controller, using an analog input.
    /// </summary>
    public class StepperPressureSensor : IPressureSensor
    {
        /// <summary>
        /// List of calibration constants for the pressure sensor.
        /// </summary>
        private List<double> Coefficients;

        /// <summary>
        /// Stepper14 object that is the communication medium between this class and the physical sensor.
        /// </summary>
        private StepperDrivers.IStepperDriver Connection;

        public double Pressure 
        { 
            get 
            {
                _Pressure = GetPressure();
                return _Pressure;
            }
            private set
            {
                _Pressure = value;
            }
        }

        private double _Pressure = 0;

        /// <summary>
        /// Constructor for the pressure sensor class.
        /// </summary>
        /// <param name="connection">Stepper14 object that is the communication medium between this class and the physical sensor.</param>
        /// <param name="coeffs">Calibration coefficients. Ordered as such [constant, n^1, n^2...]</param>
        /// <param name="address">Not needed.</param>
        public StepperPressureSensor(object connection, List<double> coeffs, int address = 0)
        {
            // Throws InvalidCastException unless connection implements IStepperDriver.
            Connection = (StepperDrivers.IStepperDriver)connection;
            Coefficients=coeffs;
        }

        /// <summary>
        /// Update calibration based on inputted second pressure and analog signal.
        /// </summary>
        /// <param name="zeroReading">Current running average of the analog in perceived as zero pressure.</param>
        /// <param name="secondPressure">Pressure that the user has calibrated the analog in against.</param>
        /// <param name="secondReading">Current running average of the analog in perceived as at the second pressure.</param>
        /// <returns>List of calibration coefficients. Ordered as such [constant, n^1, n^2...]</returns>
        /// <exception cref="ArgumentException"></exception>
        public List<double> UpdateCalibration(double zeroReading, double secondPressure,  double secondReading)
        {
            //New constant
            if (secondPressure <= 0) throw new ArgumentException();
            List<double> newCoeffs = new List<double>();
            double zero = (zeroReading - Coefficients[0]) / Coefficients[1];
            double second = (secondReading - Coefficients[0]) / Coefficients[1];
            if (zero == 0 || second == zero) throw new ArgumentException();

            newCoeffs.Add(secondPressure / (1 - (second / zero)));
            // Unlike the ProOpen sensor, nothing is sent to the connection; the new coefficients
            // only affect GetPressure in this object.
            newCoeffs.Add(-newCoeffs[0] / zero);
            Coefficients = newCoeffs;
            return Coefficients;
        }

        /// <summary>
        /// Calculates pressure from analog input.
        /// </summary>
        /// <returns>Pressure.</returns>
        private double GetPressure()
        {
            //get analog value
            double analogValue = Connection.GetAnalog();
            double pressure = 0;
            // The coefficients are evaluated as a polynomial in the raw reading, and an empty list
            // gives 0.
            for (int i=0; i<Coefficients.Count; i++)
            {
                //powMath is the ith coefficient times analogValue to the power of i
                //The sum of this across different values of i is equal to the polynomial with the coefficients.
                double powMath = Math.Pow(analogValue, i)*Coefficients[i];
                pressure += powMath;
            }
            return pressure;
        }
    }
}
