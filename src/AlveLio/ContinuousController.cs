using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;

using NLog;

namespace AlveLio
{
    /// <summary>
    /// System that extracts softness data of pump and uses inputted outside pump information to control a pump
    /// continuous pump system.
    /// </summary>
    class ContinuousController
    {
        /// <summary>
        /// Logger object that creates the log file.
        /// </summary>
        private static Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Container object for move/dynamic data required for softness calculations and error checks.
        /// </summary>
        public class LookbackInfo
        {
            /// <summary>
            /// Timestamp of when move/data was recorded.
            /// </summary>
            public DateTime TimeStamp;

            /// <summary>
            /// Pressure at that time.
            /// </summary>
            public double Press;
            
            /// <summary>
            /// Time derivative of the pressure at that time.
            /// </summary>
            public double PressDeriv;

            /// <summary>
            /// State of the coarse pump at that time.
            /// </summary>
            public bool CoarseState;

            /// <summary>
            /// Speed of the plunger/drive freq. at that time.
            /// </summary>
            public double PlungerSpeed;

            /// <summary>
            /// Finger contact state at that time.
            /// </summary>
            public bool Contact;

            /// <summary>
            /// Last time the coarse pump turned off.
            /// </summary>
            public DateTime LastCoarseTurnOff;
            
            /// <summary>
            /// Container object for move/dynamic data required for softness calculations and error checks.
            /// </summary>
            /// <param name="timeStamp">Timestamp of when move/data was recorded.</param>
            /// <param name="press">Pressure at that time.</param>
            /// <param name="pressDeriv">Time derivative of the pressure at that time.</param>
            /// <param name="pumpState">state of the coarse pump at that time.</param>
            /// <param name="plungerSpeed">Speed of the plunger/drive freq. at that time.</param>
            public LookbackInfo(DateTime timeStamp, double press, double pressDeriv, bool pumpState, double plungerSpeed, bool contact, DateTime lastCoarseTurnOff)
            {
                TimeStamp = timeStamp;
                Press = press;
                PressDeriv = pressDeriv;
                CoarseState = pumpState;
                PlungerSpeed = plungerSpeed;
                Contact = contact;
                LastCoarseTurnOff = lastCoarseTurnOff;
            }
        }

        /// <summary>
        /// Ratio to setpoint of where to begin engaging the integral from base on pid controller.
        /// </summary>
        private double MinIntegralEngagementRange;

        /// <summary>
        /// Ratio to setpoint of setting integral to zero, where setpoint - reference > this
        /// </summary>
        private double MaxIntegralEngagementRange;

        /// <summary>
        /// Ratio of gain_P:gain_I... (<see cref="Pid"/>)
        /// </summary>
        private double GainPToGainIRatio;

        /// <summary>
        /// Multiplier of gain_I at low ranges.
        /// </summary>
        private double LowPressureGainIMultiplier;

        /// <summary>
        /// Pressure in which 'difficult. Pressures lower than this, while move, will cause inconsistencies
        /// due to small changes in noise.
        /// </summary>
        private double DifficultPressure;

        /// <summary>
        /// Pressure below which the 'low pressure control sequence' will be initiated.
        /// </summary>
        private double MinControlPressure;

        /// <summary>
        /// Error below which the 'low pressure control sequence' will be initiated.
        /// </summary>
        private double LowPressureControlError;

        /// <summary>
        /// After the 'low pressure control sequence' finishes, it causes the infuser to back up.
        /// This is the ratio of the multiplier of the the forward control rate for this backup command.
        /// </summary>
        private double LowPressureDrawbackMoveBackRatio;

        /// <summary>
        /// In the 'low pressure control sequence, the pumps forward at the rate to compensate for drawback.
        /// This sets this rate by multiplying control rate by this number.
        /// </summary>
        private double[] LowPressureDrawbackMoveMultiplierCoeffs;

        /// <summary>
        /// Multiplier of GainI if the plunger is decending
        /// </summary>
        private double DescendingGainIMultiplier;

        /// <summary>
        /// Gain_I mulitplier if the plunge is in tension/retracting
        /// </summary>
        private double TensionGainMultiplier;

        /// <summary>
        /// Error below which the 'low pressure control sequence' will be instantiated.
        /// Scaled by the "difficult pressure" of this particular pump.
        /// </summary>
        private double MinControlError;

        /// <summary>
        /// Minimum change in control rate to effect a change on the drive signal.
        /// </summary>
        private double SpeedRes;

        //flag if the pump is turning towards a direction, as to not keep it from
        //getting caught on the device.
        private int LastMoveDirection = 1;

        /// <summary>
        /// Current sequence of the low pressure control process.
        /// </summary>
        private LowPressureCreepReductionProcessState CurrentLowPressureCreepReductionProcessState
        {
            // Reads have no side effects; only the setter below stamps the change time.
            get
            {
                return _CurrentLowPressureCreepReductionProcessState;
            }

            set
            {
                // Stamped on every assignment, even when the state does not change. The resetI
                // branch in Control always assigns NotStarted, so it restarts the Retracted delay
                // timer.
                LastLowPressureCreepReductionProcessStateChangeTime = DateTime.Now;
                _CurrentLowPressureCreepReductionProcessState = value;
            }
        }

        /// <summary>
        /// Backing field for low pressure control sequence.
        /// </summary>
        private LowPressureCreepReductionProcessState _CurrentLowPressureCreepReductionProcessState = LowPressureCreepReductionProcessState.NotStarted;

        /// <summary>
        /// Last time the low pressure creep reduction process state changed.
        /// </summary>
        private DateTime LastLowPressureCreepReductionProcessStateChangeTime = DateTime.Now;
        
        /// <summary>
        /// Current Gain P of the pump.
        /// </summary>
        public double BaseGainP {get; set;}

        /// <summary>
        /// Current gain-P for the pump.
        /// </summary>
        public double GainP {get; private set;}

        /// <summary>
        /// Current gain-I for the pump.
        /// </summary>
        public double GainI {get; private set;} = 0;

        /// <summary>
        /// Current gain-D for the pump.
        /// </summary>
        public double GainD {get; private set;} = 0;
        
        /// <summary>
        /// Maximum allowed rate for the pump.
        /// </summary>
        public double MaxSpeed
        {
            get
            {
                return _MaxVel;
            }
            set
            {
                _MaxVel = value;
                // Keeps the Pid output ceiling in step with MaxSpeed. ControlLoop must already
                // exist, which the field initializer ensures before the constructor runs.
                ControlLoop.OutputMax = _MaxVel;
            }
        }

        /// <summary>
        /// Hidden object for max speed.
        /// </summary>
        public double _MaxVel;

        /// <summary>
        /// Minimum allowable move rate for the pump.
        /// </summary>
        public double MinSpeed
        {
            get
            {
                return _MinSpeed;
            }
            set
            {
                _MinSpeed = value;
                ControlLoop.OutputMin = _MinSpeed;
            }
        }

        /// <summary>
        /// Hidden object for min speed.
        /// </summary>
        public double _MinSpeed;

        /// <summary>
        /// Reference to the PID controller in this class.
        /// </summary>
        public Pid ControlLoop = new Pid(0, 0, 0, 0, 0);

        /// <summary>
        /// Last control rate of the pump.
        /// </summary>
        public double LastSpeed = 0;

        /// <summary>
        /// Counts Control cycles that got past the sample-count guard, and is reset only by resetI.
        /// It gates speed-resolution stepping (above 2) and integral engagement (above 15).
        /// </summary>
        public int PassCounter = 0;
        /// <summary>
        /// Initial BaseIntTerm. <see cref="Pid"/>
        /// </summary>
        public double BaseIntTerm = 0;

        /// <summary>
        /// Rewritten by UpdateTuning on every Control and EvaluteIfTooClose call, so a value set
        /// from outside lasts only until the next call.
        /// </summary>
        public double Softness;

        /// <summary>
        /// Safety margin applied to the smallest possible move when checking if the pressure is too close to the setpoint.
        /// </summary>
        readonly double SafetyFactor = 1.05;

        /// <summary>
        /// Time since setpoint changed, to wait and not overextend.
        /// </summary>
        readonly double NoContactCarefulOvershootTime = 1000;

        /// <summary>
        /// Last time this setpoint was changed.
        /// </summary>
        DateTime LastSetpointChangeOrContactTime = DateTime.MinValue;
        
        /// <summary>
        /// Divisor for the target pressure derivative in Control, so it must be nonzero. Zero gives
        /// an infinite target, or NaN when the error is also 0.
        /// </summary>
        private double HalfLife;
        /// <summary>
        /// How fast the controller can move.
        /// </summary>
        public double OvershootTampdown;
        private double DefaultSoftness;

        /// <summary>
        /// Action to setoutput.
        /// </summary>
        private Action<double> SetOutputAction;
        /// <summary>
        /// Defaults to null in the constructor. Invoking a null delegate throws
        /// NullReferenceException, so any setup that can reach the low pressure sequence must
        /// supply it.
        /// </summary>
        private Action<double> LowPressureRetractAction;

        /// <summary>
        /// Setpoint that the user wants to input.
        /// </summary>
        public double SetPoint 
        { 
            get
            {
                return _SetPoint;
            }
            set
            {
                // Only a changed value restarts the low pressure sequence. SetPointLast and the
                // timestamp update on every assignment, so assigning the same value again leaves
                // SetPointLast equal to the current setpoint.
                if (_SetPoint != value)
                {
                    CurrentLowPressureCreepReductionProcessState = LowPressureCreepReductionProcessState.NotStarted;

                }
                SetPointLast = _SetPoint;
                LastSetpointChangeOrContactTime = DateTime.Now;
                _SetPoint = value;
            }
        }

        /// <summary>
        /// Store last setpoint that was imputted into the controller.
        /// </summary>
        public double SetPointLast { get; private set;} = 0.0;

        /// <summary>
        /// Hidden setpoint.
        /// </summary>
        private double _SetPoint = 0;

        /// <summary>
        /// Setting this to true will clear the I term from the pid.
        /// </summary>
        public bool resetI {get; set;} = false;

        /// <summary>
        /// Queue of LookbackData (see <see cref="LookbackInfo"/>) that the controlled uses to
        /// calculate the softness of the system.
        /// </summary>
        public Queue<LookbackInfo> TuningData = new Queue<LookbackInfo>();

        /// <summary>
        /// Time that the lookback data queues store move information.
        /// </summary>
        TimeSpan MaxLookBackTime = new TimeSpan(0,0,2); //Set to retain last two seconds of commands

        /// <summary>
        /// Queue of LookbackData (see <see cref="LookbackInfo"/>) that the controlled uses to
        /// evaluate the safety of the system.
        /// </summary>
        private Queue<LookbackInfo> SystemLookbackData = new Queue<LookbackInfo>();

        /// <summary>
        /// Constructor of the ContinousController class.
        /// </summary>
        /// <param name="minSpeed">Minimum allowable move rate for the pump.</param>
        /// <param name="maxSpeed">Maximum allowed rate for the pump.</param>
        /// <param name="speedRes">Minimum change in control rate to effect a change on the drive signal.</param>
        /// <param name="softness">Initial system softness.</param>
        /// <param name="halfLife">Time to cut to at least half in exponential decay of move rates.</param>
        /// <param name="setOutput"><see cref="pumpController.SetOutput(double deriv)"/></param>
        /// <param name="overshootTampdown">How fast the controller can move.</param>
        /// <param name="gainPToGainIRatio">Ratio of gain_P:gain_I... (<see cref="Pid"/>)</param>
        /// <param name="lowPressureGainIMultiplier">Multiplier of gain_I at low ranges. It is expected that this argument is less than one
        /// to reduce overshoot.</param>
        /// <param name="difficultPressure">Pressure in which 'difficult. Pressures lower than this, while move, will cause inconsistencies
        /// due to small changes in noise.</param>
        /// <param name="minControlPressure">Pressure below which the 'low pressure control sequence' will be initiated.</param>
        /// <param name="lowPressureDrawbackMoveBackRatio">After the 'low pressure control sequence' finishes, it causes the infuser to back up.
        /// This is the ratio of the multiplier of the the forward control rate for this backup command. Set this to one to back up the
        /// same amount as the pump pumped forwards in the low pressure control sequence.</param>
        /// <param name="lowPressureDrawbackMoveMultiplierCoeffs">In the 'low pressure control sequence, the pumps forward at the rate to compensate for drawback.
        /// This sets this rate by multiplying control rate by this number. See <see cref="LowPressureControl(double, double[], int, bool, double)"/> for more information.</param>
        /// <param name="descendingGainIMultiplier">Multiplier of GainI if the plunger is decending, to compensate for leak rate and reduce overshoots. Should be less than
        /// one to do so, see <see cref="LowPressureControl(double, double[], int, bool, double)"/></param>
        /// <param name="tensionGainMultiplier">Gain_I mulitplier if the plunge is in tension/retracting. It is expected that this argument is greater than one to compensate for leak
        /// rate when there is negative pressure, and keep the reagent in the cartridge.</param>
        /// <param name="lowPressureControlError">Error below which the 'low pressure control sequence' will be initiated.</param>
        /// <param name="minIntegralEngagementRange">Ratio to the setpoint of where to begin engaging the integral from base on pid controller.</param>
        /// <param name="maxIntegralEngagementRange">Ratio to the setpoint of setting integral to zero, where setpoint - reference > this</param>
        /// <param name="minControlError">Error below which the 'low pressure control sequence' will be instantiated.
        /// Scaled by the "difficult pressure" of this particular pump.</param>
        public ContinuousController(double minSpeed, double maxSpeed, double speedRes, double softness, double halfLife, Action<double> setOutput, double overshootTampdown,
        Action<double> lowPressureRetractAction = null, double gainPToGainIRatio = 0, double lowPressureGainIMultiplier = 0, double difficultPressure = 0, 
        double minControlPressure = 0, double lowPressureDrawbackMoveBackRatio = 1, double[] lowPressureDrawbackMoveMultiplierCoeffs = null, double descendingGainIMultiplier = 1, double tensionGainMultiplier = 1, double lowPressureControlError = 0, double minIntegralEngagementRange = 0, double maxIntegralEngagementRange = 0, double minControlError = 0)
        {            
            MaxSpeed = maxSpeed;
            MinSpeed = minSpeed;
            SpeedRes = speedRes;
            // GainP, GainI and GainD are still at their defaults of 0 here. The real gains are
            // written into the loop on each Control call.
            ControlLoop = new Pid(GainP, GainI, GainD, maxSpeed,-maxSpeed);
            // BaseIntTerm is still its field default of 0 at this point. Control returns the
            // integral to it after resetI and during the low pressure sequence.
            ControlLoop.IntegralTerm = BaseIntTerm;

            // Going through the setter sets SetPointLast to 0 and stamps the setpoint time. The
            // creep state stays NotStarted because the value does not change.
            SetPoint = 0;
            DefaultSoftness = softness;

            SetOutputAction = setOutput;

            LowPressureRetractAction = lowPressureRetractAction;

            HalfLife = halfLife; 
            OvershootTampdown = overshootTampdown;

            GainPToGainIRatio = gainPToGainIRatio;
            LowPressureGainIMultiplier = lowPressureGainIMultiplier;
            DifficultPressure = difficultPressure;
            MinControlPressure = minControlPressure;
            LowPressureDrawbackMoveBackRatio = lowPressureDrawbackMoveBackRatio;
            LowPressureDrawbackMoveMultiplierCoeffs = lowPressureDrawbackMoveMultiplierCoeffs;
            // A null coefficient array becomes three zeros. The low pressure move then evaluates
            // to 0, so every retract command it sends is 0.
            if (LowPressureDrawbackMoveMultiplierCoeffs == null) LowPressureDrawbackMoveMultiplierCoeffs = new double[3];

            DescendingGainIMultiplier = descendingGainIMultiplier;
            TensionGainMultiplier = tensionGainMultiplier;

            LowPressureControlError = lowPressureControlError;
            MinIntegralEngagementRange = minIntegralEngagementRange;
            MaxIntegralEngagementRange = maxIntegralEngagementRange;

            MinControlError = minControlError;
        }

        /// <summary>
        /// Produces a control output based off of an input pressure and chosen setpoint.
        /// </summary>
        /// <param name="currentTime">Time of this control cycle.</param>
        /// <param name="timeSinceUpdate">Time since last control cycle.</param>
        /// <param name="derivArray">Array of time derivative values.</param>
        /// <param name="output">Current pressure recorded.</param>
        /// <param name="ascendingPolarity">Polarity if setpoint larger than pressure. If positive, move rate is positive.</param>
        /// <param name="coarseState">State of the coarse pump.</param>
        /// <param name="plungerSpeed">Speed of the plunger or drive signal.</param>
        /// <param name="contact">Finger Contact state.</param>
        /// <param name="lastCoarseTurnOff">Time that the coarse pump was last turned off.</param>
        /// <param name="referenceFSPressure">referenceFSPressure.</param>
        /// <param name="compression">Plunger is decending</param>
        public void Control(DateTime currentTime, TimeSpan timeSinceUpdate, double[] derivArray, double output, int ascendingPolarity, bool coarseState, double plungerSpeed, bool contact, DateTime lastCoarseTurnOff, double referenceFSPressure, bool compression) 
        {
            // With fewer than two derivative samples the whole cycle is skipped: no lookback
            // update, no output, and PassCounter does not advance. A null array throws here.
            if (derivArray.Length < 2) return; //I don't think the loop functions well enough unless there is two values.
            // Only the newest derivative sample is stored for tuning and overshoot checks.
            UpdateLookbackData(new LookbackInfo(currentTime,output,derivArray[derivArray.Length-1],coarseState, plungerSpeed, contact, lastCoarseTurnOff));
            // Runs before GainP is copied from BaseGainP, so this cycle's gains already include
            // the sample just added.
            UpdateTuning();

            GainP = BaseGainP;

            double PumpOutput = 0;
            // Positive error means the pressure is below the setpoint.
            double error = SetPoint - output;

            // This is a one-shot request and the flag is cleared here. GainI may be set again
            // below in the same cycle. The reset of PassCounter keeps the engagement test in
            // CheckToEngageIntegral failing for the next 16 cycles.
            if (resetI)
            {
                GainP = BaseGainP;
                GainI = 0;
                ControlLoop.IntegralTerm = BaseIntTerm;
                resetI = false;
                PassCounter = 0;
                CurrentLowPressureCreepReductionProcessState = LowPressureCreepReductionProcessState.NotStarted;

            }
            // While not compressing, GainP carries the tension boost. The descending integral
            // branch divides it back out, so only ascending moves keep it.
            if (!compression) GainP *= TensionGainMultiplier;

            // && binds tighter than ||. Once the integral term has moved off BaseIntTerm it stays
            // engaged while contact holds, and CheckToEngageIntegral is then not evaluated at all.
            if (contact && ControlLoop.IntegralTerm != BaseIntTerm || CheckToEngageIntegral(contact,derivArray, ascendingPolarity, plungerSpeed, error, referenceFSPressure))
            {
                // GainI is taken from GainP after the tension boost. Example: GainP 2 and ratio
                // 0.5 give GainI 1; below MinControlPressure while ascending, with a multiplier of
                // 0.2, that becomes 0.2.
                GainI = GainP * GainPToGainIRatio;
                if (SetPoint < MinControlPressure && ascendingPolarity == 1) GainI *= LowPressureGainIMultiplier;
                if (ascendingPolarity == -1) 
                {
                    GainI *= DescendingGainIMultiplier;
                    // Removes the boost from GainP only. GainI was already computed from the
                    // boosted value.
                    if (!compression) GainP /= TensionGainMultiplier;
                }
            
                Debug.WriteLine("Integral Term: " + ControlLoop.IntegralTerm.ToString());
            }
            else
            {
                GainI = 0;
            }
            // The integral term is floored at 0 before the loop runs.
            if (ControlLoop.IntegralTerm < 0) ControlLoop.IntegralTerm = 0;

            // Incremented after the engagement test, so that test sees the count from the previous
            // cycle.
            PassCounter++;
            if (!GainP.Equals(ControlLoop.GainProportional))
            {
                ControlLoop.GainProportional = GainP;
            }
            if (!GainI.Equals(ControlLoop.GainIntegral))
            {
                ControlLoop.GainIntegral = GainI;
            }
            if (!GainD.Equals(ControlLoop.GainDerivative))
            {
                ControlLoop.GainDerivative = GainD;
            }
            if (!MaxSpeed.Equals(ControlLoop.OutputMax))
            {
                ControlLoop.OutputMax = MaxSpeed;
            }

            // The Pid tracks a target pressure derivative rather than pressure, sized so the error
            // halves every HalfLife. Example: error 100 and HalfLife 1000 give 100 * 0.6931 / 1000
            // = 0.0693.
            ControlLoop.SetPoint = (error*Math.Log(2)/HalfLife); //Put deriv imputted in set point, proportional to error
            // The low pressure sequence replaces the Pid for this cycle. It runs only when
            // ascending, with the setpoint below MinControlPressure and the error inside
            // LowPressureControlError.
            if (ascendingPolarity == 1 && SetPoint < MinControlPressure && Math.Abs(error) < LowPressureControlError)
            {
                PumpOutput = LowPressureControl(error, derivArray, ascendingPolarity, compression, referenceFSPressure);
                // Holding the integral at its base value keeps it from building while the Pid is
                // bypassed. It also makes the contact-and-moved test fail on the next cycle.
                ControlLoop.IntegralTerm = BaseIntTerm;
            }
            else
            {
                //updates pid object with new values and defines the setpoint as the pressure deriv
                //needed as the setIterms method only gets called once-- now whenever we request more
                //controller output. The important thing to note is that the IRegister gets reset

                ControlLoop.ProcessVariable = Enumerable.TakeLast<double>(derivArray,1).Average();
                // The process variable is just the newest sample, because the average is taken
                // over a single value.
                PumpOutput = ControlLoop.ControlVariable(timeSinceUpdate);
                Logger.Trace($"GainP: {GainP}; GainI: {GainI}");
                Logger.Trace($"Pressure: {output}");
                Logger.Trace($"IntegralTerm: {ControlLoop.IntegralTerm}");

            }

            // Applies from the third counted cycle on. An output within one SpeedRes of the last
            // speed is pushed a full SpeedRes away from it. Example: last 1.0 with res 0.1 turns
            // 1.04 into 1.1 and 0.97 into 0.9. An output equal to the last speed goes up.
            if (PassCounter > 2)
            {
                // An output exactly equal to SpeedRes skips the stepping. A 0 returned by the low
                // pressure sequence can still be stepped to a nonzero value here.
                if (PumpOutput != SpeedRes) //fixed messing up at somepoint after Min control pressure msg said controller jammed in Min
                {
                    if (PumpOutput < LastSpeed+SpeedRes && PumpOutput > LastSpeed-SpeedRes)  //if system condtiion changed to start pushing out greater than threshold from .01 to .095 then should be okay
                    {
                        if (PumpOutput < LastSpeed)
                        {
                            PumpOutput = LastSpeed - SpeedRes;
                        }
                        else {PumpOutput = LastSpeed + SpeedRes;}
                    }    
                }
            }
            
            // Without contact, the Pid and stepping results are discarded. Example: setpoint 200
            // and BaseGainP 0.5 give 200 * 0.5 / 1000 = 0.1, which is then clamped like any other
            // output.
            if (!contact) //decomping... not needed if contact is true;
            {
                PumpOutput = SetPoint*BaseGainP/NoContactCarefulOvershootTime;
                LastSetpointChangeOrContactTime = DateTime.Now;
            }
            
            // Clamps the magnitude to the range MinSpeed..MaxSpeed and keeps the sign.
            // Math.Sign(0) is 0, so a zero output stays 0 even when MinSpeed is positive.
            if (Math.Abs(PumpOutput) > MaxSpeed) PumpOutput = MaxSpeed * Math.Sign(PumpOutput);
            else if (Math.Abs(PumpOutput) < MinSpeed) PumpOutput = MinSpeed * Math.Sign(PumpOutput);
            // Stores the clamped value, including 0; the next cycle's stepping compares against
            // this.
            LastSpeed = PumpOutput;

            try
            {
                // A zero output is never forwarded, so the drive keeps its previous command; Stop
                // sends 0 explicitly.
                if (!(PumpOutput == 0)) SetOutputAction.Invoke(PumpOutput);

            }
            catch (System.IO.IOException ex)
            {
                // Only the message is carried over; the inner exception and its stack trace are
                // not attached.
                throw new ApplicationException(ex.Message);
            }

        }
            
        /// <summary>
        /// Update softness to new inputted valeu
        /// </summary>
        /// <param name="softness">New value for softness.</param>
        public void UpdateSoftness(double softness)
        {
            // Takes effect on the next UpdateTuning. It is both the fallback value and the centre
            // of the half-to-double clamp band.
            DefaultSoftness = softness;
        }

        /// <summary>
        /// Update max speed to new inputted value
        /// </summary>
        /// <param name="speed">New value for max speed.</param>
        public void UpdateMaxSpeed(double speed)
        {
            // Goes through the MaxSpeed setter, so the Pid ceiling changes at once.
            MaxSpeed = speed;
        }

        /// <summary>
        /// Clears the cached control data for this controller.
        /// </summary>
        public void ClearLookbackData()
        {
            // After clearing, Softness falls back to DefaultSoftness until more than 500 ms of
            // qualifying samples has built up again.
            SystemLookbackData.Clear();
            TuningData.Clear();
        }

        /// <summary>
        /// Puts a new, current LookbackInfo into the past moves queues, then removes the 
        /// oldest move if the time stored is greater than max lookbacktime.
        /// </summary>
        /// <param name="currentData">New move that the controller just completed.</param>
        private void UpdateLookbackData(LookbackInfo currentData)
        {
            SystemLookbackData.Enqueue(currentData);
            // Drops at most one entry per call, comparing the newest entry against the oldest.
            // After a long gap between calls, the queue can span more than MaxLookBackTime.
            if (SystemLookbackData.ElementAt(SystemLookbackData.Count-1).TimeStamp - SystemLookbackData.Peek().TimeStamp > MaxLookBackTime)
            {
                SystemLookbackData.Dequeue();
            }

            // A sample is kept for tuning only when all of these hold. The coarse pump is off and
            // has been off for over 1 s. The plunger moves faster than 5% of MaxSpeed. The
            // derivative is nonzero and has the same sign as the speed. Example: MaxSpeed 90
            // requires a speed magnitude above 4.5.
            if (currentData.PlungerSpeed != 0 && currentData.PressDeriv != 0 && !currentData.CoarseState
                && (currentData.TimeStamp - currentData.LastCoarseTurnOff > new TimeSpan(0,0,0,1))
                && Math.Abs(currentData.PlungerSpeed) > Math.Abs(MaxSpeed)*.05
                && (currentData.PlungerSpeed/currentData.PressDeriv) > 0)
            {
                TuningData.Enqueue(currentData);
                // The while loop keeps the tuning window within MaxLookBackTime, and the newest
                // sample always remains.
                while (TuningData.ElementAt(TuningData.Count-1).TimeStamp - TuningData.ElementAt(0).TimeStamp > MaxLookBackTime)
                {
                    TuningData.Dequeue();
                }
            }
        }

        /// <summary>
        /// Update softness based on current data in the tuning queue.
        /// </summary>
        private void UpdateTuning()
        {
            // Starts as NaN so that too little data, or a failed fit, falls through to
            // DefaultSoftness.
            Softness = double.NaN;
            if (TuningData.Count > 0)
            {
                // The span from the oldest to the newest tuning sample must be strictly over 500
                // ms.
                if (TuningData.ElementAt(TuningData.Count-1).TimeStamp - TuningData.ElementAt(0).TimeStamp > new TimeSpan(0,0,0,0,500)) //don't try to calculate until we have at least 500 ms in the queue
                {
                    try
                    {
                        // An ApplicationException leaves Softness NaN, so the default is used.
                        // Other exception types propagate out of Control.
                        Softness = SoftnessCalcs.GetSoftness(TuningData.Select(x => new SoftnessCalcs.LookbackData(x.PlungerSpeed,x.Press,x.PressDeriv)).ToList());
                    }
                    catch (ApplicationException) //no need to clear data here
                    {

                    }
                }
            }
            if (Double.IsNaN(Softness))
            {
                Softness = DefaultSoftness; //if no calc, then use the default
            }
            //Minimize effect of a big error
            if (Softness > DefaultSoftness*2.0)
            {
                // Holds Softness within half to double the default. Example: a default of 4 keeps
                // results between 2 and 8; values exactly on a bound are kept.
                Softness = DefaultSoftness*2.0;
            }
            //or tiny error
            else if (Softness < DefaultSoftness/2.0)
            {
                Softness = DefaultSoftness/2.0;
            }

            // Below DifficultPressure the gain is computed at DifficultPressure, so BaseGainP
            // stops following the setpoint there. Any value set through the public setter is
            // replaced here.
            if (_SetPoint < DifficultPressure) 
                //difficult pressures cause big control rates... it's easier on the stepper to just assume a difficult pressure value.
            {
                BaseGainP = SoftnessCalcs.GetControlDerivRatio(Softness,DifficultPressure);
            }
            else
            {
                BaseGainP = SoftnessCalcs.GetControlDerivRatio(Softness,_SetPoint);
            }
        }

        /// <summary>
        /// Checks to see if the last move caused an overshoot, if so, do not move
        /// in what we believe to be the right direction.
        /// </summary>
        /// <param name="ascendingPolarity">Direction of move if the setpoint is greater than the pressure.</param>
        /// <returns>True if overshoot occured.</returns>
        private bool SystemOvershot(int ascendingPolarity)
        {
            // With fewer than two samples, no overshoot is reported. Only the newest sample is
            // compared.
            if (SystemLookbackData.Count < 2) return false;
            LookbackInfo currentInfo= SystemLookbackData.ElementAt(SystemLookbackData.Count-1);
            //negative ascendingPolarity means pumping down..., so if it is less than zero, then there os inverse here
            if (currentInfo.Press*ascendingPolarity > SetPoint*ascendingPolarity) return true; //use negative ascending polarity because if its less than zero, then pumping down 
            return false;

        }

        /// <summary>
        /// Cnnsider based on the time to stop and a current setpoint if the move the controller wants to make is too small to cause a move
        /// that is greater than the error.
        /// </summary>
        /// <param name="setPoint">Setpoint that the controller is trying to achieve.</param>
        /// <param name="output">Current state of pressure of the pump.</param>
        /// <param name="minRunTime">Minimum allowable move duration of the pump.</param>
        /// <param name="contact">Finger Contact state.</param>
        /// <returns>True if decision frame is too close to goal.</returns>
        public bool EvaluteIfTooClose(double setPoint, double output, TimeSpan minRunTime, bool contact)
        {
            //make sure softness in range
            UpdateTuning();
            // The same difficult-pressure floor as in UpdateTuning, but keyed on the setPoint
            // argument. The UpdateTuning call above also rewrites Softness and BaseGainP as a side
            // effect.
            double currControlDeriv;
            if (setPoint < DifficultPressure)
            {
                currControlDeriv = SoftnessCalcs.GetControlDerivRatio(Softness,DifficultPressure);
            }
            else
            {
                currControlDeriv = SoftnessCalcs.GetControlDerivRatio(Softness,setPoint);
            }

            //make sure the control deriv will make plunger move enough that damped oscillation will not propagate.
            //local variable for safety
            double movePressRate = Math.Abs(MinSpeed/currControlDeriv*minRunTime.TotalMilliseconds);

            // The smallest move is MinSpeed run for minRunTime, converted through the control
            // ratio, with a 5% margin. Example: MinSpeed 4, ratio 2 and 100 ms give 200, then 210,
            // so any error under 210 is too close.
            bool tooClose = movePressRate*SafetyFactor > Math.Abs(output-setPoint);
            // Without contact this always returns false, though tuning has already been updated.
            if (!contact) return false;
            if (tooClose) System.Diagnostics.Debug.WriteLine("Too Close");
            return tooClose;

        }

        /// <summary>
        /// Check to the right time to engage the integral term of the pid controller.
        /// </summary>
        /// <param name="contact">Finger Contact state.</param>
        /// <param name="derivArray">Array of pressure-time derivaties in the last control move.</param>
        /// <param name="ascendingPolarity">Polarity of the direction the pump is travelling.</param>
        /// <param name="plungerSpeed">Speed of the plunger\drive frequency.</param>
        /// <param name="error">Error between the pressure and the setpoint.</param>
        /// <param name="referenceFSPressure">referenceFSPressure.</param>
        /// <returns>True if enough conditions have been satisfied to engage.</returns>
        public bool CheckToEngageIntegral(bool contact, double[] derivArray, int ascendingPolarity, double plungerSpeed, double error, double referenceFSPressure)
        {
            //Pressure and softness of pump have different signs, and therefore the plunger
            //is moving in the right direction. Note that this seems reversed, but the deriv needs
            //to be multiplied by -1 to accurately capture the 
            bool spd_beq_set = derivArray[derivArray.Length-1]*Math.Sign(Softness)*ascendingPolarity < 0;
            //The plunger direction is in the right direction. 
            bool spd_meth = Math.Sign(plungerSpeed)*Math.Sign(Softness)==ascendingPolarity;
            //The error is small enough to engage.
            bool cond_gv = Math.Abs(error) < referenceFSPressure*MinIntegralEngagementRange;
            //Error is still not too big to engage.
            bool cond4 = Math.Abs(error) < referenceFSPressure*MaxIntegralEngagementRange;

            //Counter process to give time for algorithm to initialize
            return (contact && PassCounter > 15
                && (cond_gv && (SetPoint > MinControlPressure || ascendingPolarity == -1) || (spd_beq_set && spd_meth && cond4)));
                //If in the reactio range....        The direction of travel is an acceptable move direction, or going away from the setpoint (allow system to settle)
        }

        // This didn't work... microadjustment was not affected. The iterm would keep on increasing until eventually the pump would ram through. This was in the proportional region.
        /// <summary>
        /// Sets the integral term to the leak rate at the current control rate # UNTESTED FOR DISCRETE SYSTEM #
        /// </summary>
        /// <param name="error">Error</param>
        //ControlRate = IntConst* Kp... IntConst = 3.15448E-03 for 100ul syringe 3.15448E-03
        //Leak rate = 1.98025368278311 ul/s for 400 mbar pressure
        private void MoveLeakRateToIntegralTerm(double error)
        {
            ControlLoop.IntegralTerm = ControlLoop.SetPoint*GainP;
        }

        /// <summary>
        /// Stop the plunger.
        /// </summary>
        public void Stop()
        {
            // Sends 0 directly, which Control itself never forwards.
            SetOutputAction.Invoke(0);
        }

        /// <summary>
        /// Enumerator defining low pressure control sequence state.
        /// </summary>
        private enum LowPressureCreepReductionProcessState
        {
            NotStarted,
            Retracted,
            Inserted,
            Complete,
        }

        /// <summary>
        /// Sequence of the controller to ensure finger contact and contact without ringing at low pressures.
        /// </summary>
        /// <param name="error">Error between commanded and recorded pressure.</param>
        /// <param name="derivArray">Array of time derivaties in the last control move.</param>
        /// <param name="ascendingPolarity">Polarity of the direction the pump is travelling.</param>
        /// <returns>0</returns>
        public double LowPressureControl(double error, double[] derivArray, int ascendingPolarity, bool compression, double referenceFSPressure)
        {
            // The pump is stopped on every call, before any retract move. The returned 0 still
            // passes through Control's stepping and clamping.
            SetOutputAction.Invoke(0);//Turn off the pump


            // Evaluates the coefficients as a polynomial in the setpoint, then scales the result
            // by GainP. Example: coefficients [1, 0.5, 0] with setpoint 10 give 1 + 5 = 6.
            double move = 0;
            for (int i=0; i<LowPressureDrawbackMoveMultiplierCoeffs.Length; i++)
            {
                move += LowPressureDrawbackMoveMultiplierCoeffs[i]*Math.Pow(SetPoint, i);
            }

            // Within 0.05 of the setpoint while not compressing, the tension boost is divided out
            // of GainP before it scales the move. GainP was already written to the Pid this cycle,
            // and Control recomputes it next cycle.
            if (!compression && Math.Abs(error) < 0.05) GainP /= TensionGainMultiplier;
            move *= GainP;
            
            
            //Need to average lest we use a control ringing value
            double pressDeriv = Enumerable.TakeLast<double>(derivArray,10).Average();
            // pressDeriv is the mean of up to the last 10 samples, and an empty array makes
            // Average throw. The flags compare it with the Pid's target derivative.
            bool overshoot = Math.Sign(pressDeriv) == Math.Sign(error) && pressDeriv > ControlLoop.SetPoint;
            bool undershoot = Math.Sign(pressDeriv) == Math.Sign(error) && pressDeriv < ControlLoop.SetPoint;
            bool changingTooFast = Math.Sign(pressDeriv) != Math.Sign(error);
            int simpleMove = 1;
            // Both conditions are needed: a small error, and a slow trend where 3000 times the
            // averaged derivative stays under the error. Example: an error of 3 requires a
            // derivative magnitude strictly below 0.001.
            bool tooClose = Math.Abs(error) < Math.Abs(MinControlError*referenceFSPressure) && Math.Abs(pressDeriv*3000) < Math.Abs(error);
            // An overshoot whose newest sample is already past the setpoint holds still. One not
            // yet past moves with the sign of the error. Every other case moves against that sign.
            // tooClose then forces a hold regardless.
            if (overshoot) //is this causing an undershoot?
            {
                if (SystemOvershot(ascendingPolarity)) simpleMove = 0;
                else simpleMove  = Math.Sign(error);
                Debug.WriteLine("changing too fase");

            }
            else simpleMove = Math.Sign(-error);

            if (tooClose)
            {
                simpleMove = 0;
            }


            LastMoveDirection = simpleMove;
            Logger.Trace($"Move: {move*simpleMove}");

            // NotStarted sends the move and becomes Retracted. Retracted waits, then sends the
            // reverse move scaled by the back ratio and returns to NotStarted, so the cycle
            // repeats while the low pressure conditions hold.
            switch (CurrentLowPressureCreepReductionProcessState)
            {
                case LowPressureCreepReductionProcessState.NotStarted:
                    LowPressureRetractAction.Invoke(move*simpleMove);
                    CurrentLowPressureCreepReductionProcessState = LowPressureCreepReductionProcessState.Retracted;
                    Logger.Trace($"Pulling back: SP: {SetPoint}  move: {move}");
                    break;
                case LowPressureCreepReductionProcessState.Retracted:
                    int delayTime = 500;
                    // The wait runs from the last state change: 500 ms, or 1500 ms when the error
                    // is inside MinControlError times referenceFSPressure.
                    if (Math.Abs(error) < Math.Abs(MinControlError*referenceFSPressure)) delayTime += 1000;
                    if ((DateTime.Now - LastLowPressureCreepReductionProcessStateChangeTime).TotalMilliseconds > delayTime)
                    {
                        // This move is rebuilt from the current cycle's error and GainP. With a
                        // ratio of 1 it matches the earlier move only if move and simpleMove are
                        // unchanged.
                        LowPressureRetractAction.Invoke(-move*simpleMove*LowPressureDrawbackMoveBackRatio);
                        CurrentLowPressureCreepReductionProcessState = LowPressureCreepReductionProcessState.NotStarted; //Move into coarse control, softness tuning
                    }
                    break;
            }




            //Exists in for book
            return 0;
        }
    }
}
