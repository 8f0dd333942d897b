using System;


namespace Components
{
    /// <summary>
    /// Class used to control and save state of a pump.
    /// Inputing the right polarity into this class is essenstial in order for this class to function.
    /// </summary>
    public class ProOpenPump : IPump
    {
        //for turning the pump on or off.
        private IOModules.ProOpen Connection;

        /// <summary>
        /// Tracks the state (on/off) of the pump. Note that this
        /// is an "electrical" state and doesn't neccessarily mean 
        /// fluid is flowing.
        /// </summary>
        /// <value>On</value>
        /// <value>Off</value>
        public bool State 
        { 
            // Holds the level last written to the pin: Polarity when on, !Polarity when off. It is
            // not read back from hardware.
            get;
            private set;
        }
        
        /// <summary>
        /// How the pump interprets the turn "off/on" commands. A true will mean that a "true" in the code is sent
        /// "true" to the driver to turn the pump on. However, a value of false will mean that 
        /// the "false" is sent to the driver to turn the pump in the "on" state.
        /// </summary>
        private bool Polarity;

        private int Module;
        private int Pin;

        /// <summary>
        /// Initializes the ProOpenPump object. Note that this
        /// turns the pump off very briefly at the start, but this
        /// is necessary in order to make sure things work correctly.
        /// </summary>
        /// <param name="connection">Pro-Open object that is connected to pump</param>
        /// <param name="address">Address of pump, in module,pin.</param>
        /// <param name="polarity">Polarity of pump. A true will mean that a "true" in the code is sent
        /// "true" to the driver to turn the pump on. This should usually be true.
        /// However, some drivers we use invert this, and thus have a value of false.</param>
        public ProOpenPump(object connection, string address, bool polarity)
        {
            Polarity = polarity;
            Connection = (IOModules.ProOpen)connection;

            // The address is "module,pin". A missing comma throws IndexOutOfRangeException, and
            // non-numeric parts throw FormatException.
            string[] split = address.Split(',');
            Module = Convert.ToInt32(split[0]);
            Pin = Convert.ToInt32(split[1]);

            //set pump to on and off very quickly to make pump work correctly.
            State = Polarity;
            // Presetting State to the on level makes the guard in TurnOff pass. Only the off level
            // is actually written here.
            TurnOff();
        }

        /// <summary>
        /// Turns on the pump.
        /// </summary>
        /// <returns>True, as IPump interface requires this.</returns>
        public bool TurnOn()
        {
            // Writes only when the tracked state differs, so repeated calls send nothing.
            if (State != Polarity)
            {
                Connection.SetOutput(Module, Pin, Polarity);
                State = Polarity;
            }
            return true; //return value needed in order to comply with interface.
        }

        /// <summary>
        /// Turns off the pump.
        /// </summary>
        /// <returns>True, as IPump interface requires this.</returns>
        public bool TurnOff()
        {
            // Drives the pin to !Polarity only if the tracked state is on.
            if (State == Polarity)
            {
                Connection.SetOutput(Module, Pin, !Polarity);
                State = !Polarity;
            }
            return true; //return value needed in order to comply with interface.
        }
    }

    /// <summary>
    /// Class that controls the stepper driver for switching the left and right valve manifolds.
    /// </summary>
    public class StepperPump : IPump
    {
        /// <summary>
        /// Class to communicate with the stepper IOModules.
        /// </summary>
        private StepperDrivers.IStepperDriver Connection;

        /// <summary>
        /// Polarity of the manifold. While a stepper driver can be told to be "true", that may not always mean the manifold is at the left
        /// valves. This polarity can be inputed into the stepperpumps object such that, if true is chosen and the stepperdriver is on, the
        /// state is true, and if it is off is state is false. However, if false is chosen for the polarity, if the driver is on, the state
        /// is false.
        /// </summary>
        private bool Polarity;

        /// <summary>
        /// Tracks the state of the pumps (which manifold they are o). 
        ///     On: Polarity
        ///     Off: !Polarity
        /// </summary>
        /// <value>OFf</value>
        /// <value>On</value>
        public bool State
        {
            get;
            private set;
        }

        /// <summary>
        /// Constructor for StepperPumps.
        /// </summary>
        /// <param name="connection">Object with stepper driver. In 3.0.0.0, it is a stepper14.</param>
        /// <param name="address">Not used, but is here to maintain interface compliancy.</param>
        /// <param name="polarity">Polarity of the manifold. While a stepper driver can be told to be "true", that may not always mean the manifold is at the left
        /// valves. This polarity can be inputed into the stepperpumps object such that, if true is chosen and the stepperdriver is on, the
        /// state is true, and if it is off is state is false. However, if false is chosen for the polarity, if the driver is on, the state
        /// is false.</param>
        public StepperPump(object connection, int address, bool polarity)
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
                    State = true; //..., then currently the left valves are on.
                }
                else //and the polarity is false.... 
                {
                    State = true; //then the right valves are on, which TurnOff writes as true.
                }
            }
            else //if it is false...
            {
                if (polarity) //and the polarity is true.
                {
                    State = false; //then the right valves are on.
                }
                else  //and the polarity is false.
                {
                    State = false; // then the left valves are on, which TurnOn writes as false.
                }
            }

        }

        /// <summary>
        /// "Turns on" the stepper pump, which refers to the flowpath switch valves (or IOModules) that get switched 
        /// to take the pump out of the reagent flowpath and put it in the water flowpath.
        /// </summary>
        public bool TurnOn()
        {
            // Compares that raw bit with Polarity. With polarity false and the output on, the
            // first TurnOn call writes.
            if (State != Polarity)
            {
                // This driver takes the level first and 0 second.
                Connection.SetOutput(Polarity, 0);
                State = Polarity;
            }
            return true; //return value needed in order to comply with interface.
        }

        /// <summary>
        /// "Turns off" the stepper pump, which refers to the flowpath switch valves (or IOModules) that get switched 
        /// to take the pump out of the water flowpath and put it in the reagent flowpath.
        /// </summary>
        public bool TurnOff()
        {
            if (State == Polarity)
            {
                Connection.SetOutput(!Polarity, 0);
                State = !Polarity;
            }
            return true; //return value needed in order to comply with interface.
        }

    }
}
