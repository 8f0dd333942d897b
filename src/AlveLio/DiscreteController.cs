using NLog;

namespace AlveLio
{
    /// <summary>
    /// Discrete controller for pump down of a chamber or troubleshooting of a loop transducer.
    /// 
    /// The discrete controller is the final algorithm that runs somewhat periodically determining if
    /// the pump is at risk of damage from wave/pressure conditions and needs to be stopped. Entering
    /// data will be the pressure of the jack tranducer and the speed of the box movement with various
    /// softness parameters for determining setpoints that are non-damaging, and the results of the
    /// evaluation, stop that part of the movement.
    /// </summary>
    internal class DiscreteController
    {
        /// <summary>
        /// Every Control call expects SystemLookbackData to hold at least one sample.
        /// UpdateLookbackInfo is always called first, so the ElementAt(Count - 1) reads that follow
        /// never see an empty queue.
        /// </summary>
        private static readonly Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        private DiscreteController.Actions _CurrentAction;
        public DiscreteController.Actions CurrentAction 
        {
            get { return this._CurrentAction; }
            private set {
                // LastAction is taken from the old value before the field is overwritten, so
                // LastAction always trails CurrentAction by one assignment. Setting the same
                // action twice leaves both holding the same value.
                LastAction = CurrentAction;
                this._CurrentAction = value;
            }
        }
        public State CurrentState { get; private set; }
        /// <summary>
        /// The pressure that is considered not at risk for damage
        /// </summary>
        private readonly double DifficultPressure = 100;
        /// <summary>
        /// These begin at DateTime.MinValue, so before the first switch the time since turn on or
        /// turn off is very large and every "past the transient" test already passes.
        /// </summary>
        public DateTime LastTurnOnTime = new DateTime();
        public DateTime LastTurnOffTime = new DateTime();
        public double LastTurnOffPressure = new double();
        /// <summary>
        /// Defines the amount of time we are looking back to calculatse our tuning
        /// </summary>
        private TimeSpan MaxLookBackTime = new TimeSpan(hours: 0, minutes: 0, seconds: 2);
        /// <summary>
        /// Running data of everything that gets sent to the controller
        /// </summary>
        private Queue<LookbackInfo> SystemLookbackData = new Queue<LookbackInfo>();
        /// <summary>
        /// Data that is being used to calculatse the softness parameter when the pump is on and the loop is in contact
        /// </summary>
        public Queue<LookbackInfo> OnLookbackDataContact = new Queue<LookbackInfo>();
        /// <summary>
        /// Data that is being used to calculatse the softness parameter when the pump is on and the loop is not yet in contact
        /// </summary>
        private Queue<LookbackInfo> OnLookbackDataNoContact = new Queue<LookbackInfo>();
        /// <summary>
        /// Data that is being used to calculatse the softness parameter specifically when the pump is bursting
        /// </summary>
        public Queue<BurstLookbackInfo> BurstingLookbackData = new Queue<BurstLookbackInfo>();
        /// <summary>
        /// Pressure the controller is working towards
        /// </summary>
        public double SetPoint;
        /// <summary>
        /// Default Default softness
        /// </summary>
        private double DefaultSoftness = new double();
        /// <summary>
        /// Default burst softness
        /// </summary>
        private double DefaultBurstSoftness = new double();
        /// <summary>
        /// The latest calculated softness to use for calcualtions
        /// </summary>
        public double Softness = new double();
        /// <summary>
        /// The last calculated deriv from softness that is used iteratively 
        /// </summary>
        private double Deriv = new double();
        /// <summary>
        /// The latest calculated burst softness to use for calculations
        /// </summary>
        private double BurstSoftness = new double();
        /// <summary>
        /// The last calculated deriv from burst softness that is used iteratively
        /// </summary>
        private double BurstChange = new double();
        /// <summary>
        /// Time for the pump to go from off to running 
        /// </summary>
        private TimeSpan TimeToTurnOn = new TimeSpan();
        /// <summary>
        /// The smallest amount of time the pump is allowed to be turn on for at a given time
        /// </summary>
        private TimeSpan MinOnTime = new TimeSpan();
        /// <summary>
        /// The maximum pressure indicated by the system
        /// </summary>
        /// <remarks> Does not include box transducer</remarks>
        private double MaxSysPress = new double();
        /// <summary>
        /// The action in the last iteration
        /// </summary>
        private DiscreteController.Actions LastAction;
        
        /// <summary>
        /// The control cycles turn on function determined by pump type
        /// </summary>
        private Action TurnOnAction;
        /// <summary>
        /// The control cycles turn off function determined by pump type
        /// </summary>
        private Action TurnOffAction;

        /// <summary>
        /// A generic discrete controller object that can be used determine if a pump is at risk within the control cycle
        /// </summary>
        /// <param name="defaultSoftness">Default softness value for the pump</param>
        /// <param name="defaultBurstSoftness">Default burst softness value for the pump</param>
        /// <param name="maxSysPress">Max pressure to with all transducers read values</param>
        /// <param name="minOnTime">Time the pump on for at a maximum from a burst</param>
        /// <param name="timeToTurnOn">Time the pump takes to go from off to on</param>
        /// <param name="turnOn">Turn on function to be executed once in the controller</param>
        /// <param name="turnOff">Turn off function to be executed once in the controller</param>
        public DiscreteController(
            double defaultSoftness,
            double defaultBurstSoftness,
            double maxSysPress,
            TimeSpan minOnTime,
            TimeSpan timeToTurnOn,
            Action turnOn,
            Action turnOff
        )
        {
            // Starting values in constructor
            this.OnLookbackDataContact = new Queue<LookbackInfo>();
            this.OnLookbackDataNoContact = new Queue<LookbackInfo>();
            this.BurstingLookbackData = new Queue<BurstLookbackInfo>();
            // This goes through the property setter, so LastAction also starts at Idle (its
            // default value).
            this.CurrentAction = Actions.Idle;
            this.CurrentState = State.Idle;

            // passed in values
            this.Softness = defaultSoftness;
            this.DefaultSoftness = defaultSoftness;
            this.BurstSoftness = defaultBurstSoftness;
            this.DefaultBurstSoftness = defaultBurstSoftness;
            this.MaxSysPress = maxSysPress;
            this.MinOnTime = minOnTime;
            this.TimeToTurnOn = timeToTurnOn;
            this.TurnOnAction = turnOn;
            this.TurnOffAction = turnOff;
        }

        /// <summary>
        /// With the numbers here the careful cut-off is 4500 * 0.01 = 45 loop pressure. Above that,
        /// NoContactCareful ends the run.
        /// </summary>
        private double PercentPressureToStopWhenCareful = 1.0/100;
        private double MaxSystemPressureToUseForCarefulCalcs = 4500;
        /// <summary>
        /// A margin on the predicted pressure rise. For example, a predicted burst of 20 is treated
        /// as 22 when it is compared with the pressure still left to the setpoint.
        /// </summary>
        private double SafetyMultiplier = 1.1;
        /// <summary>
        /// A method used to determine the next action in terms of being at risk or not
        /// </summary>
        public void Control(DateTime timeStamp, double jackPress, double jackPressDeriv, double loopPress, double loopPressDeriv, bool controlState, bool contact)
        {
            // The order of steps matters. The sample is recorded first, then burst completion is
            // checked using the Deriv from the previous cycle, then tuning refreshes Deriv and
            // BurstChange, and state and action are decided from those.
            Logger.Trace("Beginning Action: " + this.CurrentAction.ToString());
            Logger.Trace("Beginning State: " + this.CurrentState.ToString());

            // For the process update next iteration's lookback information 
            UpdateLookbackInfo(new LookbackInfo(timeStamp, jackPress, jackPressDeriv, loopPress, loopPressDeriv, controlState, contact));

            // For the process determine burst status
            if(this.CurrentState == State.WaitingOnBurst && DetermineIfBurstComplete())
            {
                // A finished burst adds a sample to BurstingLookbackData. The state then drops to
                // Idle so that DetermineState will evaluate it again in this same call.
                BurstComplete();
                this.CurrentState = State.Idle;
                this.CurrentAction = Actions.Idle;
            }
            
            // For the process determine system softness
            UpdateTuning();

            // For the process determine the state
            DetermineState();

            // For the process determine the action
            DetermineAction();
            Logger.Trace("Ending Action: " + this.CurrentAction.ToString());
            Logger.Trace("Ending State: " + this.CurrentState.ToString());

            // For the process execute the correct response per action
            switch (this.CurrentAction)
            {
                // Let it rip, won't stop anything from doing what it does
                case Actions.Run:
                    // The pump is switched on only when it is reported off, so a running pump does
                    // not have its LastTurnOnTime refreshed on every cycle.
                    if(!controlState)
                    {
                        TurnOn();
                    }
                    break;

                // Close it up - stop the pump because it's at risk or the user has told us to
                case Actions.Complete:
                    // Complete turns the pump off on every cycle it remains Complete, whatever
                    // controlState says. LastTurnOffTime and LastTurnOffPressure are refreshed
                    // each time.
                    TurnOff();
                    break;

                // Wait - this pump is waiting till conditions are safe to restart
                case Actions.Wait:
                    if(controlState)
                    {
                        TurnOff();
                    }
                    break;

                // ERROR - shouldn't happen but if the action is not defined
                default:
                    // DetermineAction never assigns Idle, so this branch is only reached if it
                    // threw before any assignment.
                    throw new ApplicationException("Invalid pumping action");
            }
            Logger.Trace("New Coarse Action: " + this.CurrentAction.ToString());
            Logger.Trace("Last Action: " + this.LastAction.ToString());
        }

        /// <summary>
        /// Resets the discrete controller to it's beginning state. This is where we should go if we re-start from a stopped/hung/paused process.
        /// </summary>
        public void Reset()
        {
            this.CurrentAction = Actions.Idle;
            this.CurrentState = State.Idle;
            // This always sends the turn off command and stamps LastTurnOffTime, even if the pump
            // is already off.
            TurnOff();
        }

        /// <summary>
        /// Method used to clear out the running lookback lists used to calculate softness
        /// </summary>
        public void ClearLookbackData()
        {
            this.BurstingLookbackData.Clear();
            this.OnLookbackDataContact.Clear();
            this.OnLookbackDataNoContact.Clear();
            // BurstSoftness is not reset here. It is recomputed from the emptied burst queue on
            // the next UpdateTuning call.
            this.Softness = this.DefaultSoftness;
        }

        /// <summary>
        /// Method updates the Softness and Burst Softness parameters as well as the Max System Pressure
        /// </summary>
        public void UpdateMachine(
            double defaultSoftness,
            double defaultBurstSoftness,
            double maxSysPress
        ) {
            this.Softness = defaultSoftness;
            this.DefaultSoftness = defaultSoftness;
            this.BurstSoftness = defaultBurstSoftness;
            this.DefaultBurstSoftness = defaultBurstSoftness;
            this.MaxSysPress = maxSysPress;
        }
        #region Helper Methods/Functions
        /// <summary>
        /// A method used to capture lookback data to be used to update the system tuning variables
        /// </summary>
        /// <param name="currentData"></param>
        private void UpdateLookbackInfo(LookbackInfo currentData)
        {
            SystemLookbackData.Enqueue(currentData);

            // Trim the data down to look back at the desired max system deriv lookback
            if(SystemLookbackData.ElementAt(SystemLookbackData.Count - 1).TimeStamp - SystemLookbackData.Peek().TimeStamp > MaxLookBackTime)
            {
                SystemLookbackData.Dequeue();
            }

            TimeSpan timeFromTurnOn = currentData.TimeStamp - this.LastTurnOnTime;
            // Samples taken with the pump off go only into the system window, never into the
            // tuning queues.
            if (!currentData.ControlState)
            {
            }
            else if (currentData.Contact)
            {
                // As long as we have passed the initial transient, save the data
                if (currentData.JackPressDeriv * Math.Sign(this.Deriv) > 0 && timeFromTurnOn > TimeToTurnOn)
                {
                    // This queue is never trimmed here. It grows until ClearLookbackData is
                    // called.
                    this.OnLookbackDataContact.Enqueue(currentData);
                }
            }
            else
            {
                this.OnLookbackDataNoContact.Enqueue(currentData);
                // Trimmed to the lookback window, as the system window is.
                while (currentData.TimeStamp - this.OnLookbackDataNoContact.Peek().TimeStamp > MaxLookBackTime)
                    this.OnLookbackDataNoContact.Dequeue();
            }
        }

        /// <summary>
        /// Method checks the status of the most recently lookback information to determine if the pump has finished it's burst
        /// </summary>
        /// <returns> BurstStatus - Indicates if pressure is rising and all new transients have finished</returns>
        private bool DetermineIfBurstComplete() {
            LookbackInfo lastLookbackInfo = SystemLookbackData.ElementAt(SystemLookbackData.Count - 1);
            // A burst is complete once TimeToTurnOn has passed since turn off and the jack slope,
            // taken in the Deriv direction, has fallen to 0.1% of |Deriv| or lower.
            if( lastLookbackInfo.TimeStamp - this.LastTurnOffTime > this.TimeToTurnOn
                && Math.Sign(this.Deriv) * lastLookbackInfo.JackPressDeriv <= Math.Sign(this.Deriv) * this.Deriv * 0.001)
              return true;
            else
              return false;
        }

        /// <summary>
        /// Method updates the diffchaser softness and burst tuning variables
        /// </summary>
        private void UpdateTuning()
        {
            // System pressure is already updated
            LookbackInfo currentData = SystemLookbackData.ElementAt(SystemLookbackData.Count - 1);

            //Determine the tuning and till we have sufficient data
            if (this.OnLookbackDataContact.Any() && (this.OnLookbackDataContact.ElementAt(this.OnLookbackDataContact.Count - 1).TimeStamp - this.OnLookbackDataContact.Peek().TimeStamp).TotalSeconds > 2)
            {
                try
                {
                    this.Softness = SoftnessCalcs.GetSoftness(
                        this.OnLookbackDataContact.Select(x => new SoftnessCalcs.LookbackData(1, x.JackPress, x.JackPressDeriv)).ToList());
                }
                catch (ApplicationException)
                {
                    this.Softness = this.DefaultSoftness;
                }
            }
            else
            {
                this.Softness = this.DefaultSoftness;
            }

            // The result is clamped to between 0.8x and 3x of the default magnitude. It takes the
            // default's sign, so a learned value with the opposite sign but in range is kept as it
            // is.
            if(Math.Abs(this.Softness) > Math.Abs(this.DefaultSoftness) * 3)
            {
                this.Softness = this.DefaultSoftness * 3;
            }
            else if(Math.Abs(this.Softness) < Math.Abs(this.DefaultSoftness) * 0.8)
            {
                this.Softness = this.DefaultSoftness * 0.8;
            }

            // Deriv and BurstChange must be recomputed after Softness, because DetermineState and
            // DetermineAction read them in this cycle.
            this.Deriv = this.CalculateDeriv(currentData.JackPress);
            this.BurstSoftness = this.CalculateBurstSoftness(this.BurstingLookbackData, currentData.JackPress);
            this.BurstChange = this.CalculateBurstChange(this.BurstSoftness, currentData.JackPress);
        }

        /// <summary>
        /// Method to determine the state based on the jack pressure, loop contact and pump burst status
        /// </summary>
        private void DetermineState()
        {
            // A pending burst holds the state until Control sees the burst is complete. That stops
            // new pump decisions while pressure is still settling.
            if (this.CurrentState == State.WaitingOnBurst) return;

            LookbackInfo currentData = SystemLookbackData.ElementAt(SystemLookbackData.Count - 1);
            double remainingPressureToSetpoint = this.SetPoint - currentData.JackPress;
            if(currentData.Contact)
            {
                if(!EvaluateBurstStatus())
                {
                        // check to see if we're old off/transient
                        if(this.CurrentAction == Actions.Run || this.CurrentAction == Actions.Wait)
                        {
                            this.CurrentState = State.WaitingOnBurst;
                        }
                        else
                        {
                            this.CurrentState = State.TooCloseToTry;
                        }
                }
                else
                {
                    this.CurrentState = State.ContactAndOkToLeaveOn;
                }
            }
            else
            {
                //Determine when to go careful based on extrapolation
                if(Math.Sign(this.Deriv) * this.BurstChange * SafetyMultiplier > Math.Sign(this.Deriv) * remainingPressureToSetpoint)
                {
                    this.CurrentState = State.NoContactCareful;
                }
                else
                    this.CurrentState = State.NoContact;
            }
        }

        /// <summary>
        /// Method to determine the next action from setpoints determined from softness and current input data
        /// </summary>
        private void DetermineAction()
        {
            LookbackInfo lastLookbackInfo = SystemLookbackData.ElementAt(SystemLookbackData.Count - 1);
            switch (this.CurrentState)
            {
                case State.NoContact:
                    // A negative Deriv or a zero setpoint means there is nothing to pump toward,
                    // so the run ends.
                    if(Deriv < 0 || this.SetPoint == 0)
                    {
                        this.CurrentAction = Actions.Complete;
                    }
                    else
                        this.CurrentAction = Actions.Run;
                        break;
                    case State.NoContactCareful:
                        if(this.Deriv < 0 || this.SetPoint == 0) {
                            this.CurrentAction = Actions.Complete;
                        } else if(lastLookbackInfo.LoopPress > this.MaxSystemPressureToUseForCarefulCalcs * this.PercentPressureToStopWhenCareful) {
                            this.CurrentAction = Actions.Complete;
                        } else
                            this.CurrentAction = Actions.Run;
                        break;

                    case State.ContactAndOkToLeaveOn:
                        this.CurrentAction = Actions.Run;
                        break;

                    case State.TooCloseToTry:
                        this.CurrentAction = Actions.Complete;
                        break;

                    case State.WaitingOnBurst:
                        this.CurrentAction = Actions.Wait;
                        break;

                    // ERROR - shouldn't happen but if the state is not defined
                    default:
                    throw new ApplicationException("Invalid coarse state");
            }
        }

        /// <summary>
        /// Method used within the controller to determine the diffchaser 
        /// </summary>
        /// <param name="pressure"> Pressure at which we are calculating deriv </param>
        /// <returns>The deriv based on a currently defined softness</returns>
        private double CalculateDeriv(double pressure)
        {
            // Pressures below DifficultPressure are evaluated at 100. This keeps Log(pressure)^2
            // away from zero (Log(1) = 0) and from negative logs.
            if(pressure < this.DifficultPressure)
                return 1.0 / SoftnessCalcs.GetControlDerivRatio(this.Softness, this.DifficultPressure);
            else
                return 1.0 / SoftnessCalcs.GetControlDerivRatio(this.Softness, pressure);
        }

        /// <summary>
        /// Set your deriv/softnes of the diff chaser and burst them
        /// </summary>
        /// <returns>The BurstChange with a pressure derived from the Burst Softess and the state of the burst parameter</returns>
        private double CalculateBurstChange(double softness, double pressure)
        {
            if (pressure < this.DifficultPressure)
            {
                return 1.0 / SoftnessCalcs.GetControlDerivRatio(softness, this.DifficultPressure);
            }
            else
            {
                return 1.0 / SoftnessCalcs.GetControlDerivRatio(softness, pressure);
            }
        }

        /// <summary>
        /// Method to determine the burst softness value from the lookback data - in lame ass terms This is the burst extrapolation tool
        /// </summary>
        /// <param name="lookbackData"></param>
        /// <returns>Burst Softness</returns>
        private double CalculateBurstSoftness(Queue<BurstLookbackInfo> lookbackData, double pressure)
        {
            double burstSoftness;
            if (lookbackData.Count > 0)
            {
                try
                {
                    // This uses the recorded burst whose start pressure is nearest the current
                    // jack pressure. On a tie the later element wins.
                    BurstLookbackInfo closestPair = lookbackData.Aggregate(
                        (x, y) => Math.Abs(x.StartPressure - pressure) < Math.Abs(y.StartPressure - pressure) ? x : y);
                    // Each burst becomes one sample with the pressure rise as its derivative and 1
                    // as the control value. A zero rise is filtered out, which then falls back to
                    // the default.
                    burstSoftness = SoftnessCalcs.GetSoftness(
                        new List<SoftnessCalcs.LookbackData>(){new SoftnessCalcs.LookbackData(1, closestPair.StartPressure, closestPair.EndPressure - closestPair.StartPressure)});
                }
                catch (ApplicationException)
                {
                    burstSoftness = this.DefaultBurstSoftness;
                }
            }
            else
            {
                burstSoftness = this.DefaultBurstSoftness;
            }

            if(Math.Abs(burstSoftness) > Math.Abs(this.DefaultBurstSoftness) * 3)
            {
                burstSoftness = this.DefaultBurstSoftness * 3;
            }
            else if(Math.Abs(burstSoftness) < Math.Abs(this.DefaultBurstSoftness) * 0.8)
            {
                burstSoftness = this.DefaultBurstSoftness * 0.8;
            }
            return burstSoftness;
        }

        /// <summary> 
        /// Method to determine the burst risk from the softness and deriv tuning. Diffchaser from action process.
        /// </summary>
        private bool EvaluateBurstStatus()
        {
            LookbackInfo currentData = SystemLookbackData.ElementAt(SystemLookbackData.Count - 1);
            TimeSpan runTime;
            if(this.CurrentAction == Actions.Run) {
                // While running, the pump is checked against five times the minimum on time (for
                // example, 200 ms becomes 1000 ms), so it is turned off sooner than a fresh start
                // would be.
                runTime = new TimeSpan(0, 0, 0, 0, (int)(this.MinOnTime.TotalMilliseconds * 5));
            }
            else {
                runTime = this.MinOnTime;
            }
            return EvaluateIfTooClose(this.Deriv, this.BurstChange, runTime, currentData.JackPress, this.SetPoint);
        }

        private bool EvaluateIfTooClose(double deriv, double burstChange, TimeSpan runTime, double jackPressure, double setpoint) {
            // This returns false (too close) when the predicted rise, meaning the burst plus Deriv
            // multiplied by run time in ms, times 1.1, goes past the remaining pressure in the
            // Deriv direction.
            if(Math.Sign(deriv) * (burstChange + deriv * runTime.TotalMilliseconds) * SafetyMultiplier > Math.Sign(deriv) * (setpoint - jackPressure))
            {
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// This public check always uses the default burst softness, because the queue it passes in
        /// is empty, and it uses MinOnTime. It does not touch controller state.
        /// </summary>
        public bool EvaluateBurstStatus(double jackPress, double setpoint) {
            double deriv;
            if(jackPress < this.DifficultPressure)
                deriv = 1.0 / SoftnessCalcs.GetControlDerivRatio(this.Softness, this.DifficultPressure);
            else
                deriv = 1.0 / SoftnessCalcs.GetControlDerivRatio(this.Softness, jackPress);
            
            var burstChange = this.CalculateBurstChange(this.CalculateBurstSoftness(new Queue<BurstLookbackInfo>(), jackPress), jackPress);

            return EvaluateIfTooClose(deriv, burstChange, this.MinOnTime, jackPress, setpoint);
        }

        /// <summary>
        /// Ping of success on the burst soft engine - Enqueues the burst lookback info queue. Diffchaser
        /// </summary>
        private void BurstComplete()
        {
            this.BurstingLookbackData.Enqueue(
                new BurstLookbackInfo(
                    SystemLookbackData.ElementAt(SystemLookbackData.Count - 1).TimeStamp - this.LastTurnOffTime,
                    this.LastTurnOffPressure,
                    SystemLookbackData.ElementAt(SystemLookbackData.Count - 1).JackPress));
        }
        
        /// <summary>
        /// The turn on method to drag onto the stack for this controller
        /// </summary>
        private void TurnOn()
        {
            TurnOnAction.Invoke();
            // The timestamp comes from the wall clock, while lookback samples use the caller's
            // timeStamp. Time comparisons between them assume both come from the same clock.
            LastTurnOnTime = DateTime.Now;
        }

        /// <summary>
        /// The turn off method to drag onto the stack for this controller
        /// </summary>
        private void TurnOff()
        {
            TurnOffAction.Invoke();
            LastTurnOffTime = DateTime.Now;
            if(this.SystemLookbackData.Count > 0)
                this.LastTurnOffPressure = this.SystemLookbackData.ElementAt(SystemLookbackData.Count - 1).JackPress;
            else
                this.LastTurnOffPressure = 0.0;
        }
        #endregion
        #region Enumerators and Lookback Container
        public class LookbackInfo
        {
            public DateTime TimeStamp;
            public double JackPress;
            public double JackPressDeriv;
            public double LoopPress;
            public double LoopPressDeriv;
            public bool ControlState;
            public bool Contact;

            public LookbackInfo(
                DateTime timeStamp,
                double jackPress,
                double jackPressDeriv,
                double loopPress,
                double loopPressDeriv,
                bool controlState,
                bool contact)
            {
                TimeStamp = timeStamp;
                JackPress = jackPress;
                JackPressDeriv = jackPressDeriv;
                LoopPress = loopPress;
                LoopPressDeriv = loopPressDeriv;
                ControlState = controlState;
                Contact = contact;
            }
        }

        public class BurstLookbackInfo
        {
            public TimeSpan OnTime;
            public double StartPressure;
            public double EndPressure;

            public BurstLookbackInfo(
                TimeSpan OnTime,
                double startPressure,
                double endPressure)
            {
                this.OnTime = OnTime;
                this.StartPressure = startPressure;
                this.EndPressure = endPressure;
            }
        }

        public enum Actions
        {
            Idle = 0,
            Run,
            Wait,
            Complete
        }

        public enum State
        {
            Idle = 0,
            NoContact,
            NoContactCareful,
            ContactAndOkToLeaveOn,
            TooCloseToTry,
            WaitingOnBurst
        }
        #endregion
    }
}
