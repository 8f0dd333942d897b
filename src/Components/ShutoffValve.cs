using System;


namespace Components
{
    /// <summary>
    /// An implementation of the shutoff valve class specifically designed for the ProOpen driver.
    /// </summary>
    public class ProOpenShutoffValve : IShutoffValve
    {
        //ProOpen class to control the shutoff valves
        private IOModules.ProOpen Connection;

        /// <summary>
        /// Tracks commanded state of an individual shutoff valve. Note that this is
        /// an "electrical" state, and therefore doesn't always mean fluid is flowing
        /// through a valve.
        ///     True: is open
        ///     False: is closed
        /// </summary>
        /// <value>true</value>
        /// <value>false</value>
        public bool State { get; private set;}

        /// <summary>
        /// How the shutoff valve interprets the "open and close" commands. If this
        /// is true, if the controller wants the valve to be open, the pin will give a digital 1.
        /// However, if this is false, and the controller wants the valve to be open, the pin will
        /// give a digital 0 to open the valve. The reason a false is utilized for the polarity is
        /// because the driver will invert this, and because of this a false will allow for a digital 1
        /// to be on at the end of the driver.
        /// </summary>
        private bool Polarity;

        //used to point to the right line on the controller.
        private int Module;
        private int Pin;

        /// <summary>
        /// Initializes a Pro Open implementation of a generic shutoff valve.
        /// </summary>
        /// <param name="connection">Stores information gathered from .cfg file. Fundamentally this is the ProOpen driver class.</param>
        /// <param name="address">  
        /// Address of specific shutoff valve on controller. Format of this
        /// address should be "module, pin;" So, for example, "0,3" would represent module 0, and pin 3.
        /// </param>
        /// <param name="polarity">
        /// How the shutoff valve interprets the "open and close" commands. Typically this should be true.
        /// If this is true, if the controller wants the valve to be open, the pin will give a digital 1.
        /// However, if this is false, and the controller wants the valve to be open, the pin will
        /// give a digital 0 to open the valve. The reason a false is utilized for the polarity is
        /// because the driver will invert this, and because of this a false will allow for a digital 1
        /// to be on at the end of the driver.
        /// </param>
        public ProOpenShutoffValve(object connection, string address, bool polarity)
        {
            // Parsing runs before the cast, so a bad address fails first. A missing comma throws
            // IndexOutOfRangeException.
            string[] split = address.Split(',');
            Polarity = polarity;
            Module = Convert.ToInt32(split[0]);
            Pin = Convert.ToInt32(split[1]);
            Connection = (IOModules.ProOpen)connection;
        }

        /// <summary>
        /// Opens the shutoff valve (turns valve to flow).
        /// </summary>
        /// <returns>True. Needed to comply with interface.</returns>
        public bool Open()
        {
            // Always writes, even when State already matches, unlike the pump classes.
            Connection.SetOutput(Module,Pin, Polarity); //recognize that module and pin numbers are protected.
            // State records the level written, not open or closed. With Polarity false, an open
            // valve leaves State false.
            State = Polarity;
            return true; //needed to comply with interface.
        }

        /// <summary>
        /// Closes the shutoff valve (turns valve to not flow).
        /// </summary>
        /// <returns>True. Needed to comply with interface.</returns>
        public bool Close()
        {
            Connection.SetOutput(Module,Pin, !Polarity); //recognize that module and pin numbers are protected.
            // Mirrors Open: with Polarity false, a closed valve leaves State true.
            State = !Polarity;
            return true; //needed to comply with interface.
        }

    }

    
    /// <summary>
    /// An implementation of the shutoff valve class specifically designed for the Stepper14 driver.
    /// </summary>
    public class StepperShutoffValve : IShutoffValve
    {
        //Stepper class to control the shutoff valves
        private StepperDrivers.IStepperDriver Connection;

        /// <summary>
        /// Tracks bank of valves/ general state of the set of shutoff valves. Note that this is
        /// an "electrical" state, and therefore doesn't always mean fluid is flowing
        /// through a valve.
        ///     True: valves 1-3 are open
        ///     False: valves 1-3 are closed
        /// </summary>
        /// <value>true</value>
        /// <value>false</value>
        public bool State { get; private set;}
        //Tracks the state of the entire set of shutoff valves.
        //    true = Open
        //    false = Closed

        /// <summary>
        /// How the shutoff valve interprets the "open and close" commands. If this
        /// is true, if the controller wants the valves to be open, the pin will give a digital 1.
        /// However, if this is false, and the controller wants the valves to be open, the pin will
        /// give a digital 0 to open the valves. The reason a false is utilized for the polarity is
        /// because the driver will invert this, and because of this a false will allow for a digital 1
        /// to be on at the end of the driver.
        /// </summary>
        private bool Polarity;

        /// <summary>
        /// Initializes a Stepper implementation of a generic shutoff valve. Fundamentally, this class utilizes
        /// one of the digital inputs on the driver to dictate the state of all the valves (closed or open).
        /// </summary>
        /// <param name="connection">
        /// Stores information gathered from .cfg file. Fundamentally this is the Stepper driver class.
        /// </param>
        /// <param name="address">
        /// This argument is not used at the moment for the stepper, but is here to maintain consistency with the abstract class.
        /// </param>
        /// <param name="polarity">
        /// How the shutoff valve interprets the "open and close" commands. Typically this should be true.
        /// If this is true, if the controller wants the valves to be open, the pin will give a digital 1.
        /// However, if this is false, and the controller wants the valves to be open, the pin will
        /// give a digital 0 to open the valves. The reason a false is utilized for the polarity is
        /// because the driver will invert this, and because of this a false will allow for a digital 1
        /// to be on at the end of the driver.
        /// </param>
        public StepperShutoffValve(object connection, string address, bool polarity)
        {
            Polarity = polarity;
            Connection = (StepperDrivers.IStepperDriver)connection;
            // doesn't work at the moment:  based on the output, it realizes whether the right or left page should be on
            //maintain robustness... if a different driver is on right before the controller starts
            bool NowState = Connection.GetOutput(0x01);
            if (NowState) //if it is true...
            {
                if (polarity) //and the polarity is true
                {
                    State = true; //..., then currently the valves are on.
                }
                else //and the polarity is false.... 
                {
                    State = true; //then the valves our on.
                }
            }
            else //if it is false...
            {
                if (polarity) //and the polarity is true.
                {
                    State = false; //then valves are off.
                }
                else  //and the polarity is false.
                {
                    State = false; // then the valves are off.
                }
            }

        }

        /// <summary>
        /// Opens the shutoff valves (turns valves to flow).
        /// </summary>
        /// <returns>True. Needed to comply with interface.</returns>
        public bool Open()
        {
            // Always writes, even when State already matches. State records the level written, so
            // with Polarity false an open bank reads false.
            Connection.SetOutput(Polarity, 0);
            
            State = Polarity;
            return true; //needed to comply with interface.
        }

        /// <summary>
        /// Closes the shutoff valves (turns valves to not flow).
        /// </summary>
        /// <returns>True. Needed to comply with interface.</returns>
        public bool Close()
        {
            // Always writes the inverse of Polarity, whatever the current state.
            Connection.SetOutput(!Polarity, 0);
            State = !Polarity;
            return true; //needed to comply with interface.
        }
    }

}
