/*
 * Drives a signal light through two digital outputs of a ProOpen IO module: one for a steady light
 * and one for a flashing light. The constructor parses the four-part address, casts the connection
 * and writes both outputs off. TurnOn, FlashLight and TurnOff then write the outputs and keep
 * State in step, with 0 for off, 1 for steady and 2 for flashing. Polarity sets which output level
 * means lit, so the same code serves both wirings.
 */
using GeneralEventArg;
using IOModules;
using System;

namespace Components
{
    public class ProOpenLight : ILight
    {
        private ProOpen Connection;

        /// <summary>
        /// This is the output level written to light a pin; its negation is written to darken it.
        /// </summary>
        private bool Polarity;

        public int State { get; private set; }

        public int ModuleSolid { get; private set; }
        public int PinSolid { get; private set; }
        public int ModuleFlash { get; private set; }
        public int PinFlash { get; private set; }

        /// <summary>
        /// address holds four comma-separated integers in this order: solid module, solid pin,
        /// flash module, flash pin. Fewer than four parts throw ArgumentException, and extra parts
        /// are ignored. A non-numeric part throws FormatException from Convert, which passes
        /// through unwrapped.
        /// </summary>
        public ProOpenLight(object connection, string address, bool polarity)
        {
            try
            {
                string[] splitAddress = address.Split(',');
                Polarity = polarity;

                ModuleSolid = Convert.ToInt32(splitAddress[0]);
                PinSolid = Convert.ToInt32(splitAddress[1]);
                ModuleFlash = Convert.ToInt32(splitAddress[2]);
                PinFlash = Convert.ToInt32(splitAddress[3]);


            }
            catch (IndexOutOfRangeException e)
            {
                throw new ArgumentException("Invalid address", e);
            }
            catch (ArgumentNullException e)
            {
                throw new ArgumentException("Invalid connection object", e);
            }
            Connection = (ProOpen)connection;
            try
            {
                // Both outputs are written off (!Polarity) at start-up, as TurnOff writes them.
                Connection.SetOutput(ModuleSolid, PinSolid, !Polarity);
                Connection.SetOutput(ModuleFlash, PinFlash, !Polarity);
                State = 0;

            }
            catch (System.IO.IOException e)
            {
                // The message carries this light's ToString and the caught exception's text, in
                // place of an InnerException.
                throw new System.IO.IOException("Light Initialize Fail: " + this + e);
            }

        }

        public void TurnOn()
        {
            if (State == 2)//It it is already flashing, it needs to stop flashing, then turn on.
            {
                TurnOff();
            }

            try
            {

                // Only the solid output is written here. Coming from state 0, the flash output is
                // already off, and coming from state 2, TurnOff has just cleared it.
                Connection.SetOutput(ModuleSolid, PinSolid, Polarity);
                State = 1;
            }
            catch (System.IO.IOException e)
            {
                throw new System.IO.IOException("Light Turn On Fail: " + this + e);
            }
        }

        public void FlashLight()
        {
            if (State == 1)//As above, but in reverse
            {
                TurnOff();
            }

            try
            {

                // Only the flash output is written here. Coming from state 1, TurnOff has already
                // cleared the solid output.
                Connection.SetOutput(ModuleFlash, PinFlash, Polarity);
                State = 2;
            }
            catch (System.IO.IOException e)
            {
                throw new System.IO.IOException("Light Flash Fail: " + this + e);
            }
        }

        public void TurnOff()
        {
            try
            {
                //There is no code to stop flashing. Because of that I turn both off just in case both were turned on
                Connection.SetOutput(ModuleSolid, PinSolid, !Polarity);
                Connection.SetOutput(ModuleFlash, PinFlash, !Polarity);
                // State becomes 0 only after both writes succeed. If either write throws, State
                // keeps its old value.
                State = 0;
            }
            catch (System.IO.IOException e)
            {
                throw new System.IO.IOException("Light Turn Off Fail: " + this + e);
            }
        }



    }
}
