using System.Timers;
using Timer = System.Timers.Timer;
using NLog;

namespace AlveLio
{
    internal class PlungerResetter
    {
        //Class Log for the logger messages
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        public State CurrentState;
        private Timer StateTimer = new Timer();
        private double ResetPlungBeginPos;
        /// <summary>
        /// Plunger position when the retract was commanded
        /// </summary>
        private double RetractStartPos;
        /// <summary>
        /// Number to add to the jack pressure to predict loop pressure before pumping starts
        /// </summary>
        private double LoopPressureCorrection;
        /// <summary>
        /// Derivative for the stepper motor boxes to move at
        /// </summary>
        private double ControlJackStartDeriv;

        private Queue<LookbackData> LoopPressDerivLookback = new Queue<LookbackData>();
        private Queue<LookbackData> JackPressDerivLookback = new Queue<LookbackData>();

        /// <summary>
        /// APC Loop Maximum Pressure
        /// </summary>
        private const double MaxPressure = 5000;
        /// <summary>
        /// Maximum amount from reset position
        /// </summary>
        private const double MaxRetractPos = 0.25;
        /// <summary>
        /// Buffer kept below the maximum pressure while pumping
        /// </summary>
        private double MaxPressureBuffer = 500;
        private double IntermediatePressureBuffer = 5;

        private const double PumpSpeed = 0.333;

        /// <summary>
        /// Time amount to look back for a ratio of loop deriv to jack deriv
        /// </summary>
        private TimeSpan MaxLookbackTime = new TimeSpan(0, 0, 2);

        //Callback methods method names say what they do
        private Action<double> SetPumpSpeed;
        private Action TurnPumpOff;
        private Action<double> RetractPlunger;
        private Action OpenJackFillValve;
        private Action CloseJackFillValve;
        private Action OpenJackDrainValve;
        private Action CloseJackDrainValve;
        private Action OpenSysFastDrainValve;
        private Action OpenSysSlowDrainValve;
        private Action CloseSysDrainValves;
        private Action StopPlunger;
        private Action<double> SetPlungerSpeed;
        private Func<double> GetPlungerPos;

        /// <summary>
        /// PlungerResetter Class constructor - to determine the state of the pump at reset and pass that through our control cycle
        /// </summary>
        /// <param name="setPumpSpeed">Speed to pump at</param>
        /// <param name="turnPumpOff">Turn off pump function</param>
        /// <param name="retractPlunger">Retract plunger to a set position to reset the diff par</param>
        /// <param name="openJackFillValve">Open jack fill valve for monitoring pressure bursts (pump stuck on)</param>
        /// <param name="closeJackFillValve">Close the fill valve on the jack after the burst balances pressure</param>
        /// <param name="openJackDrainValve">Open the drain control valve for the jack</param>
        /// <param name="closeJackDrainValve">Close the drain control valve for the jack</param>
        /// <param name="openSysFastDrainValve">Open the system drains for a fast drain (Should be used with Drain control valves)</param>
        /// <param name="openSysSlowDrainValve">Open the system drains for a slow drain</param>
        /// <param name="closeSysDrainValves">Close the system drains</param>
        /// <param name="stopPlunger">Stop the stepper motor for the plunger</param>
        /// <param name="setPlungerSpeed">Set the plunger speed for the VFD</param>
        /// <param name="getPlungerPos">Get the position of the plunger</param>
        public PlungerResetter(
            Action<double> setPumpSpeed,
            Action turnPumpOff,
            Action<double> retractPlunger,
            Action openJackFillValve,
            Action closeJackFillValve,
            Action openJackDrainValve,
            Action closeJackDrainValve,
            Action openSysFastDrainValve,
            Action openSysSlowDrainValve,
            Action closeSysDrainValves,
            Action stopPlunger,
            Action<double> setPlungerSpeed,
            Func<double> getPlungerPos
        )
        {
            this.CurrentState = State.Idle;
            this.StateTimer.Elapsed += StateTimerEventHandler;
            this.SetPumpSpeed = setPumpSpeed;
            this.TurnPumpOff = turnPumpOff;
            this.RetractPlunger = retractPlunger;
            this.OpenJackFillValve = openJackFillValve;
            this.CloseJackFillValve = closeJackFillValve;
            this.OpenJackDrainValve = openJackDrainValve;
            this.CloseJackDrainValve = closeJackDrainValve;
            this.OpenSysFastDrainValve = openSysFastDrainValve;
            this.OpenSysSlowDrainValve = openSysSlowDrainValve;
            this.CloseSysDrainValves = closeSysDrainValves;
            this.StopPlunger = stopPlunger;
            this.SetPlungerSpeed = setPlungerSpeed;
            this.GetPlungerPos = getPlungerPos;
        }

        /// <summary>
        /// Control process for the resetter - transitions the states and sends it to the control cycle
        /// </summary>
        /// <param name="ascending">Are we ascending or descending</param>
        /// <param name="readyForCoarse">Pressure Check</param>
        /// <param name="loopPressure">The Current Pressure in the chamber</param>
        /// <param name="loopPressDeriv">The Current Deriv in the chamber</param>
        /// <param name="jackPressure">The Current Pressure in the jack</param>
        /// <param name="jackPressDeriv">The Current Deriv in the jack</param>
        /// <param name="retractToPos">Location to retract the step motor</param>
        /// <param name="plungerMaxSpeed">Maximum Speed of the switching frequency to control plunger speed</param>
        public void Control(
            bool ascending,
            bool readyForCoarse,
            double loopPressure,
            double loopPressDeriv,
            double jackPressure,
            double jackPressDeriv,
            double retractToPos,
            double plungerMaxSpeed
        ) {
            if(CurrentState == State.Idle) {
                // Any Control call made while Idle starts the reset sequence right away.
                CurrentState = State.Draining;
                StateTimer.Stop();
            }

            // Both windows get DateTime.Now, so the caller's sample timing is not used here.
            UpdateLookback(new LookbackData(DateTime.Now, loopPressDeriv), new LookbackData(DateTime.Now, jackPressDeriv));

            switch (this.CurrentState) {
                case State.Draining:
                    Logger.Trace("Draining");
                    // The offset between loop and jack is captured before the drains open. It is
                    // overwritten in RetractDone.
                    this.LoopPressureCorrection = loopPressure - jackPressure;
                    this.CloseJackDrainValve();
                    this.CloseJackFillValve();
                    this.CurrentState = State.WaitingForDrain;
                    break;

                case State.WaitingForDrain:
                    Logger.Trace("Waiting for drain");
                    // StateTimer is never started in this class, so in practice this gate is
                    // always open.
                    if(!StateTimer.Enabled) {
                        this.OpenSysSlowDrainValve();
                        // Both drains stay open until loop pressure falls below 500, and then the
                        // plunger is retracted.
                        if(loopPressure < 500) {
                            this.OpenSysFastDrainValve();
                            this.CurrentState = State.Retract;
                        }
                    }
                    break;

                case State.Retract:
                    Logger.Trace("Retracting to " + retractToPos.ToString());
                    // The retract target is kept within [0.25, 0.75].
                    if(retractToPos > 0.75) {
                        retractToPos = 0.75;
                    } else if(retractToPos < MaxRetractPos) {
                        retractToPos = MaxRetractPos;
                    }
                    this.RetractStartPos = this.GetPlungerPos();
                    this.RetractPlunger(retractToPos);
                    this.ResetPlungBeginPos = this.GetPlungerPos();
                    this.CurrentState = State.WaitingForRetract;
                    break;

                case State.WaitingForRetract:
                    Logger.Trace("Waiting for retract");
                    // The retract counts as finished once the plunger has left the position it
                    // had when the retract was commanded and two cycles in a row read the same
                    // plunger position.
                    if(GetPlungerPos() == ResetPlungBeginPos && GetPlungerPos() != RetractStartPos) {
                        this.CurrentState = State.RetractDone;
                    }
                    ResetPlungBeginPos = GetPlungerPos();
                    break;

                case State.RetractDone:
                    Logger.Trace("Retract done");
                    this.StopPlunger();
                    this.CloseSysDrainValves();
                    // After draining, the correction becomes the absolute loop pressure, not a
                    // difference from the jack.
                    this.LoopPressureCorrection = loopPressure;
                    SetPumpSpeed(PumpSpeed);
                    if(readyForCoarse) {
                        if(ascending)
                            this.CurrentState = State.PumpingFillJack;
                        else {
                            this.CurrentState = State.Pumping;
                            this.CloseJackFillValve();
                        }
                        // Max() throws InvalidOperationException on an empty window. Here the
                        // window holds at least this cycle's sample.
                        this.ControlJackStartDeriv = this.JackPressDerivLookback.Select(x => Math.Abs(x.LoopDeriv)).Max();
                    } else
                        this.CurrentState = State.Pumping;
                    break;

                case State.Pumping:
                    Logger.Trace("Pumping");
                    double targetPressure = jackPressure + this.LoopPressureCorrection;
                    // The target is capped at 5000 - 500 = 4500.
                    if(targetPressure > MaxPressure - this.MaxPressureBuffer) {
                        targetPressure = MaxPressure - this.MaxPressureBuffer;
                    }
                    // The pump keeps running while the loop is under both the target and the
                    // absolute maximum. Reaching either one stops it.
                    if(loopPressure < targetPressure && loopPressure < MaxPressure) {
                        break;
                    }
                    this.TurnPumpOff();


                    if(!ascending) {
                        this.ControlJackStartDeriv = this.JackPressDerivLookback.Select(x => Math.Abs(x.LoopDeriv)).Max();
                        this.CurrentState = State.PressureEqualize;
                    } else {
                        // Clearing this leaves only the samples added after this point for the
                        // Max() in IntermediatePlungerControl.
                        this.JackPressDerivLookback.Clear();
                        this.CurrentState = State.IntermediatePlungerControl;
                    }
                    break;

                case State.IntermediatePlungerControl: {
                    // The loop is brought to 5 below jack plus correction. If that comes out
                    // negative, half the correction is used instead.
                    double targetPressure1 = jackPressure + this.LoopPressureCorrection - this.IntermediatePressureBuffer;
                    if(targetPressure1 < 0) {
                        targetPressure1 = jackPressure + this.LoopPressureCorrection*0.5;
                    }
                    if(loopPressure < targetPressure1) {
                        this.OpenJackFillValve();
                        this.ControlJackStartDeriv = this.JackPressDerivLookback.Select(x => Math.Abs(x.LoopDeriv)).Max();

                        this.CurrentState = State.PlungerControl;
                    }
                    // The plunger is driven in the negative direction on every cycle, including
                    // the cycle that switches to PlungerControl.
                    this.SetPlungerSpeed(-plungerMaxSpeed);
                    Logger.Trace(
                        $"targetPressure: {targetPressure1}\r" +
                        $"jackPressure: {jackPressure}\r" +
                        $"loopPressure: {loopPressure}\r" +
                        $"LoopPressureCorrection: {LoopPressureCorrection}\r" +
                        $"IntermediatePressureBuffer: {IntermediatePressureBuffer}\r" +
                        $"ControlJackStartDeriv: {ControlJackStartDeriv}");

                    System.Diagnostics.Debug.WriteLine(
                        $"targetPressure: {targetPressure1}\r" +
                        $"jackPressure: {jackPressure}\r" +
                        $"loopPressure: {loopPressure}\r" +
                        $"LoopPressureCorrection: {LoopPressureCorrection}\r" +
                        $"IntermediatePressureBuffer: {IntermediatePressureBuffer}\r" +
                        $"ControlJackStartDeriv: {ControlJackStartDeriv}");
                }
                    break;

                case State.PressureEqualize: {
                    Logger.Trace("Equalizing");
                    double targetPressure1 = jackPressure + this.LoopPressureCorrection;
                    this.SetPlungerSpeed(-plungerMaxSpeed);
                    // Equalizing continues while the loop stays above jack plus correction and
                    // below the maximum.
                    if(loopPressure > targetPressure1 && loopPressure < MaxPressure) {
                        break;
                    }
                    this.OpenJackDrainValve();

                    if(readyForCoarse)
                        this.CurrentState = State.DrainingFromJack;
                    else
                        this.CurrentState = State.PlungerControl;
                }
                    break;

                case State.PlungerControl: {
                        Logger.Trace("PlungerControl");
                        // The sequence ends when the jack slope in the travel direction is more
                        // than three times the largest slope seen at the start. This is taken as a
                        // sign that the circuits have balanced.
                        if ((ascending ? 1 : -1) * jackPressDeriv > Math.Abs(this.ControlJackStartDeriv) * 3) {
                            this.OpenJackDrainValve();
                            this.StopPlunger();
                            this.CurrentState = State.Complete;
                        }
                        // Until then the plunger is driven in the travel direction. Complete has
                        // no case, so later calls do nothing.
                        else if (ascending)
                            this.SetPlungerSpeed(plungerMaxSpeed);
                        else
                            this.SetPlungerSpeed(-plungerMaxSpeed);
                    }
                    break;

                case State.PumpingFillJack:
                    this.OpenJackFillValve();
                    Logger.Trace("Pumping fill jack");
                    if(Math.Abs(jackPressDeriv) > Math.Abs(this.ControlJackStartDeriv) * 3) {
                        this.OpenJackDrainValve();
                        this.TurnPumpOff();
                        this.CurrentState = State.Complete;
                    }
                    break;
                case State.DrainingFromJack:
                    this.OpenJackDrainValve();
                    Logger.Trace("Draining from jack");
                    if(Math.Abs(jackPressDeriv) > Math.Abs(this.ControlJackStartDeriv) * 3) {
                        this.OpenJackFillValve();
                        // The plunger still runs from PressureEqualize: it is stopped here.
                        this.StopPlunger();
                        this.CurrentState = State.Complete;
                    }
                    break;
            }
        }

        /// <summary>
        /// Resets the controller back to idle state
        /// </summary>
        public void Reset()
        {
            this.CurrentState = State.Idle;
            // Both windows are cleared, so the next sequence's Max() sees only its own samples.
            this.LoopPressDerivLookback.Clear();
            this.JackPressDerivLookback.Clear();
        }

        /// <summary>
        /// Controller calls this to update the lookback information of the deriv
        /// </summary>
        /// <param name="currentLoopDeriv">The Current Deriv in the chamber</param>
        /// <param name="currentJackDeriv">The Current Deriv in the jack</param>
        private void UpdateLookback(LookbackData currentLoopDeriv, LookbackData currentJackDeriv)
        {
            this.LoopPressDerivLookback.Enqueue(currentLoopDeriv);

            // Trim the data down to look back at the desired max deriv range
            while(this.LoopPressDerivLookback.ElementAt(this.LoopPressDerivLookback.Count - 1).TimeStamp - this.LoopPressDerivLookback.Peek().TimeStamp > this.MaxLookbackTime)
            {
                this.LoopPressDerivLookback.Dequeue();
            }

            this.JackPressDerivLookback.Enqueue(currentJackDeriv);

            // Trim the data down to look back at the desired max deriv range
            while(this.JackPressDerivLookback.ElementAt(this.JackPressDerivLookback.Count - 1).TimeStamp - this.JackPressDerivLookback.Peek().TimeStamp > this.MaxLookbackTime)
            {
                this.JackPressDerivLookback.Dequeue();
            }
        }

        /// <summary>
        /// Timer for the plunger beginning control positon
        /// </summary>
        private void StateTimerEventHandler(object sender, EventArgs e)
        {
            if (this.StateTimer.Enabled)
            {
                this.StateTimer.Stop();
            }
        }

        /// <summary>
        /// Enumerator class of controller states
        /// </summary>
        public enum State
        {
            Idle,
            Draining,
            WaitingForDrain,
            Retract,
            WaitingForRetract,
            RetractDone,
            Pumping,
            IntermediatePlungerControl,
            PressureEqualize,
            PlungerControl,
            PumpingFillJack,
            DrainingFromJack,
            Complete
        }

        /// <summary>
        /// Lookback data class for looking back at the dervative - helper
        /// </summary>
        private class LookbackData
        {
            /// <summary>
            /// Time stamp for the recorded deriv
            /// </summary>
            public DateTime TimeStamp;
            /// <summary>
            /// Deriv to record
            /// </summary>
            public double LoopDeriv;

            /// <summary>
            /// PlungerResetter LookbackData class constructor
            /// </summary>
            /// <param name="timeStamp"></param>
            /// <param name="loopDeriv"></param>
            public LookbackData(DateTime timeStamp, double loopDeriv)
            {
                this.TimeStamp = timeStamp;
                this.LoopDeriv = loopDeriv;
            }
        }
    }
}
