/*
 * Speed controller that turns a pressure reading into a plunger speed command through a PID loop
 * whose gains are retuned on every scan. Each Control call adds the sample to two time-windowed
 * queues. The tuning queue feeds a softness estimate, and that estimate sets BaseGainP. Control
 * then engages or drops the integral, boosts gains after an overshoot, pushes the gains into the
 * Pid, and computes a speed. Finally it steps the speed by the resolution, forces full speed
 * without contact, and passes the result to the output callback. Callers can set resetI to clear
 * the integral state on the next pass.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace AlveLio
{
    public class ContinuousControllerNormalPID
    {
        /// <summary>
        /// One scan's sample. Press holds the controlled output value, PressDeriv the last element
        /// of the derivative array, and LastCoarseTurnOff the time the pump last turned off.
        /// </summary>
        public class LookbackInfo
        {
            public DateTime TimeStamp;
            public double Press;
            public double PressDeriv;
            public bool PumpState;
            public double PlungerSpeed;
            public bool Contact;
            public DateTime LastCoarseTurnOff;

            public LookbackInfo(DateTime timeStamp, double press, double pressDeriv, bool pumpState, double plungerSpeed, bool contact, DateTime lastCoarseTurnOff)
            {
                TimeStamp = timeStamp;
                Press = press;
                PressDeriv = pressDeriv;
                PumpState = pumpState;
                PlungerSpeed = plungerSpeed;
                Contact = contact;
                LastCoarseTurnOff = lastCoarseTurnOff;
            }
        }

        private double SpeedRes;
        private double DefaultSoftness;
        private Action<double> SetOutputAction;

        public double _MaxVel; // Maximum allowable plunger speed (positive and negative)
        /// <summary>
        /// Both this property and MaxVel write _MaxVel and the Pid's upper output limit together.
        /// </summary>
        public double MaxSpeed { get { return _MaxVel; } set { _MaxVel = value; ControlLoop.OutputMax = _MaxVel; } }
        public double GainP { get; private set; } // Controller proportional gain.

        public double BaseGainP { get; set; } = 0.0008;

        public double GainI { get; private set; } = 0;       // Controller integral gain.

        public double GainD { get; private set; } = 0;

        /// <summary>
        /// Replaced in the constructor; this initializer only lets the MaxVel setter reach a Pid
        /// before then.
        /// </summary>
        public Pid ControlLoop = new Pid(0, 0, 0, 0, 0);
        public int PassCounter = 0;
        public double LastSpeed = 0;
        /// <summary>
        /// The value the integral term is restored to on construction and when resetI is set.
        /// </summary>
        public double BaseIntTerm = 0;
        public double ITerm => ControlLoop.IntegralTerm;
        public double MaxVel { get => _MaxVel; set { _MaxVel = value; ControlLoop.OutputMax = _MaxVel; } }

        private readonly double MinIntegralEngagementRange = 0.0; // Ratio SetPoint.
        /// <summary>
        /// With SetPoint error measured against referenceFSPressure, 0.001 engages the integral
        /// within 0.1% of full scale, for example within 10 when full scale is 10000.
        /// </summary>
        private readonly double MaxIntegralEngagementRange = 0.001; // Ratio SetPoint.

        private readonly double GainIRatio = 2.5e-5;
        private readonly double GainIRatioOvershot = 2e-4;
        private double HalfLife = 1500;
        private readonly double DifficultPressure = 25;
        private readonly double IntegralSpeedLimit = .05;

        private double _SetPoint = 0;
        public double SetPoint
        {
            get
            {
                return _SetPoint;
            }
            set
            {
                // Every assignment, including an unchanged one, moves the previous value into
                // SetPointLast.
                SetPointLast = _SetPoint;
                _SetPoint = value;
            }
        }

        public double SetPointLast { get; private set; } = 0;

        public Queue<LookbackInfo> TuningData = new Queue<LookbackInfo>();
        /// <summary>
        /// Two-second window used by both lookback queues.
        /// </summary>
        private TimeSpan MaxLookBackTime = new TimeSpan(0, 0, 2);
        private Queue<LookbackInfo> SystemLookbackData = new Queue<LookbackInfo>();

        /// <summary>
        /// After UpdateTuning this holds the clamped estimate divided by 2500, not the raw
        /// softness.
        /// </summary>
        public double Softness;

        public bool resetI { get; set; } = false;

        public ContinuousControllerNormalPID(double maxSpeed, double speedRes, double softness, Action<double> setOutput)
        {
            MaxVel = maxSpeed;
            SpeedRes = speedRes;
            // GainP and GainI are still zero here, so the loop starts with no gain until Control
            // sets them.
            ControlLoop = new Pid(GainP, GainI, GainD, maxSpeed, -maxSpeed);
            ControlLoop.IntegralTerm = BaseIntTerm;
            SetPoint = 0;
            DefaultSoftness = softness;
            SetOutputAction = setOutput;
        }

        /// <summary>
        /// Runs one control scan and sends the resulting speed through SetOutputAction.
        /// ascendingPolarity is +1 or -1 and flips the overshoot test and the setpoint offset.
        /// derivArray must be non-empty because its last element is read.
        /// </summary>
        public void Control(DateTime currentTime, TimeSpan timeSinceUpdate, double[] derivArray, double output, int ascendingPolarity, bool pumpState,
            double plungerSpeed, bool contact, DateTime lastPumpTurnOff, double referenceFSPressure)
        {
            UpdateLookbackData(new LookbackInfo(currentTime, output, derivArray[derivArray.Length - 1], pumpState, plungerSpeed, contact, lastPumpTurnOff));
            UpdateTuning();

            GainP = BaseGainP;
            double speed = 0;

            double setPointError = SetPoint - output;

            if (resetI)
            {
                GainP = BaseGainP;
                GainI = 0;
                ControlLoop.IntegralTerm = BaseIntTerm;
                resetI = false;
                PassCounter = 0;
                LastSpeed = 0;
            }

            // With MinIntegralEngagementRange at zero the second clause can never hold, so only
            // the contact clause engages the integral.
            if ((contact && Math.Abs(setPointError) < referenceFSPressure * MaxIntegralEngagementRange) ||
                (Math.Abs(setPointError) < referenceFSPressure * MinIntegralEngagementRange && PassCounter > 15))
            {
                // With the default BaseGainP of 0.0008 this gives an integral gain of 4e-8.
                GainI = GainP * .1 / 2000;
            }
            else
            {
                // Outside the range the integral is disengaged, so the overshoot multiplier below
                // never compounds across scans.
                GainI = 0;
            }

            if (SystemOvershot(ascendingPolarity))
            {
                // After an overshoot the proportional gain goes to 20 times its value, for example
                // from 0.0008 to 0.016, for this scan only, since GainP is reset from BaseGainP at
                // the start of each call.
                GainP = GainP * 20;
                GainI = GainI * 2;
            }

            // The integral is kept non-negative.
            if (ControlLoop.IntegralTerm < 0) ControlLoop.IntegralTerm = 0;

            // Once the last commanded speed is above 5% of MaxVel (0.5 when MaxVel is 10), the
            // integral is cleared, so it only builds up during slow final approach.
            if (Math.Abs(LastSpeed) > MaxVel * IntegralSpeedLimit)
            {
                GainI = 0;
                ControlLoop.IntegralTerm = 0;
            }

            PassCounter++;


            // Assignments are skipped when the value already matches.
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
            if (!MaxVel.Equals(ControlLoop.OutputMax))
            {
                ControlLoop.OutputMax = MaxVel;
            }

            ControlLoop.SetPoint = SetPoint;


            double slugMultiplier = 0.0005;
            if (Math.Abs(setPointError) > slugMultiplier * referenceFSPressure && ascendingPolarity == -1)
            {
                // For descending moves with error above 0.05% of full scale, the target is raised
                // by 0.000495 of full scale. With a full scale of 10000 the threshold is 5 and the
                // loop aims 4.95 above SetPoint.
                ControlLoop.SetPoint = SetPoint - ((slugMultiplier * referenceFSPressure) * ascendingPolarity) * 0.99;
            }

            ControlLoop.ProcessVariable = output;
            speed = ControlLoop.ControlVariable(timeSinceUpdate);

            if (PassCounter > 2)
            {
                if (speed != SpeedRes)
                {
                    // A new speed within one SpeedRes of the last one is moved a full step away.
                    // With LastSpeed 1.0 and SpeedRes 0.1, 0.95 becomes 0.9, and 1.0 becomes 1.1
                    // because the equal case takes the else branch.
                    if (speed < (LastSpeed + SpeedRes) && speed > (LastSpeed - SpeedRes))
                    {
                        if (speed < LastSpeed)
                        {
                            speed = LastSpeed - SpeedRes;
                        }
                        else
                        {
                            speed = LastSpeed + SpeedRes;
                        }
                    }
                }

            }

            if (!contact)
            {
                // Without contact the computed speed is overridden with MaxVel.
                speed = MaxVel;
            }


            // Stored after the overrides, so the next scan's step rule and speed limit see the
            // speed actually sent.
            LastSpeed = speed;
            try
            {
                SetOutputAction(speed);
            }
            catch (System.IO.IOException e)
            {
                // Only the message is carried over; the original exception and its stack are not
                // attached.
                throw new ApplicationException(e.Message);
            }
        }

        public void UpdateSoftness(double softness)
        {
            DefaultSoftness = softness;
        }

        public void ClearLookbackData()
        {
            SystemLookbackData.Clear();
            TuningData.Clear();
        }

        private void UpdateLookbackData(LookbackInfo currentData)
        {
            // Add the new datapoint.
            SystemLookbackData.Enqueue(currentData);

            // At most one old entry is removed per call, so the queue spans about two seconds only
            // while samples arrive steadily.
            if (SystemLookbackData.ElementAt(SystemLookbackData.Count - 1).TimeStamp - SystemLookbackData.Peek().TimeStamp > MaxLookBackTime)
            {
                SystemLookbackData.Dequeue();
            }

            // A sample qualifies for tuning when the plunger moves faster than 5% of MaxVel, the
            // pump is off, more than two seconds have passed since it last turned off, and speed
            // and pressure derivative have the same sign.
            if (currentData.PlungerSpeed != 0 && currentData.PressDeriv != 0 && !currentData.PumpState &&
                    currentData.TimeStamp - currentData.LastCoarseTurnOff > new TimeSpan(0, 0, 2) && Math.Abs(currentData.PlungerSpeed) > Math.Abs(MaxVel) * 0.05 && currentData.PlungerSpeed / currentData.PressDeriv > 0)
            {
                TuningData.Enqueue(currentData);

                // Unlike the system queue, this loop trims every entry older than the two-second
                // window.
                while (TuningData.ElementAt(TuningData.Count - 1).TimeStamp - TuningData.ElementAt(0).TimeStamp > MaxLookBackTime)
                {
                    TuningData.Dequeue();
                }
            }

        }

        private void UpdateTuning()
        {

            Softness = double.NaN;

            if (TuningData.Count > 0)
            {
                // Softness is estimated only once the tuning samples span more than one second;
                // otherwise the default is used.
                if (TuningData.ElementAt(TuningData.Count - 1).TimeStamp - TuningData.ElementAt(0).TimeStamp > new TimeSpan(0, 0, 1))
                {
                    try
                    {
                        Softness = SoftnessCalcs.GetSoftness(TuningData.Select(x => new SoftnessCalcs.LookbackData(x.PlungerSpeed, x.Press, x.PressDeriv)).ToList());
                    }
                    catch (ApplicationException)
                    {
                        // A failed estimate leaves Softness as NaN, which the next check replaces
                        // with the default.
                        ;
                    }
                }
            }

            if (double.IsNaN(Softness))
            {
                Softness = DefaultSoftness;
            }

            // Clamped to 0.8 to 2 times the default; with a default of 5000 the range is 4000 to
            // 10000, which becomes 1.6 to 4 after dividing by 2500.
            if (Softness > DefaultSoftness * 2)
            {
                Softness = DefaultSoftness * 2;
            }
            else if (Softness < DefaultSoftness * 0.8)
            {
                Softness = DefaultSoftness * 0.8;
            }

            Softness /= 2500;

            // Setpoints below 25 are tuned as if they were 25.
            if (_SetPoint < DifficultPressure)
            {
                BaseGainP = SoftnessCalcs.GetControlDerivRatio(Softness, DifficultPressure);
                return;
            }

            BaseGainP = SoftnessCalcs.GetControlDerivRatio(Softness, _SetPoint);
        }

        private bool SystemOvershot(int ascendingPolarity)
        {
            // If we only have one point of lookback data return false.
            if (SystemLookbackData.Count < 2)
                return false;

            // Compare the latest pressure with the setpoint; the polarity flips the comparison for descending moves.
            LookbackInfo currentInfo = SystemLookbackData.ElementAt(SystemLookbackData.Count - 1);

            // With polarity +1 this is pressure above SetPoint; with -1 it is pressure below
            // SetPoint.
            if (currentInfo.Press * ascendingPolarity > SetPoint * ascendingPolarity)
                return true;

            return false;
        }
    }
}
