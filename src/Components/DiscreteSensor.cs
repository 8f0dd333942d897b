namespace Components
{
    /// <summary>
    /// Class to connect to and read sensors on the PRO-OPEN controller
    /// </summary>
    public class ProOpenSensor : ISensor
    {
        /// <summary>
        /// Module that the sensor is located on.
        /// </summary>
        private int Module;

        /// <summary>
        /// Pin that the sensor is located on.
        /// </summary>
        private int Pin;

        /// <summary>
        /// Communication medium between this class and the physical sensor.
        /// </summary>
        private IOModules.IIOModule Connection;

        /// <summary>
        /// Current state of the input that the sensor is connected to. If true, then the sensor
        /// is seeing something, else it is not.
        /// </summary>
        public bool State 
        { 
            get
            {
                // Reads the hardware on every access; nothing is cached.
                return GetState();
            }
        }

        /// <summary>
        /// Class to connect to and read sensors on the PRO-OPEN controller
        /// </summary>
        /// <param name="connection">
        /// Communication medium between this class and the physical sensor.
        /// </param>
        /// <param name="module">
        /// Module that the sensor is located on.
        /// </param>
        /// <param name="pin">
        /// Pin that the sensor is located on.
        /// </param>
        public ProOpenSensor(object connection, int module, int pin)
        {
            // Accepts any IIOModule, not only a ProOpen.
            Connection = (IOModules.IIOModule)connection;
            Module = module;
            Pin = pin;
        }

        /// <summary>
        /// Gets the state of the sensor.
        /// </summary>
        /// <returns>state</returns>
        private bool GetState()
        {
            double val = Connection.GetAnalogInput(Module, Pin);
            // Only a reading strictly above 4096 counts as on, so exactly 4096 reads as off.
            return (val > 4096);
        }
    }

    /// <summary>
    /// Class to connect to and read sensors on the Stepper controller.
    /// </summary>
    public class StepperSensor : ISensor
    {
        /// <summary>
        /// Input pin that the physical sensor is wired to.
        /// </summary>
        private int Pin;

        /// <summary>
        /// Communication medium between this class and the physical sensor.
        /// </summary>
        private StepperDrivers.IStepperDriver Connection;

        /// <summary>
        /// Current state of the input that the sensor is connected to. If true, then the sensor
        /// is seeing something, else it is not.
        /// </summary>
        public bool State 
        { 
            get
            {
                return GetState();
            }
        }

        /// <summary>
        /// Class to connect to and read sensors on the Stepper controller.
        /// </summary>
        /// <param name="connection">Communication medium between this class and the physical sensor.</param>
        /// <param name="sensor">Input pin that the physical sensor is wired to.</param>
        public StepperSensor(object connection, int sensor)
        {
            Connection = (StepperDrivers.IStepperDriver)connection;
            Pin = sensor;
        }

        /// <summary>
        /// Gets the state of the sensor.
        /// </summary>
        /// <returns>state</returns>
        private bool GetState()
        {
            // Reads the digital input on every access; nothing is cached.
            return Connection.GetInput(Pin);
        }
    }
}
