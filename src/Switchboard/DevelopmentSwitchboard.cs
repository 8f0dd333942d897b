/*
 * Simulates switchboard hardware entirely in memory. Valve, pump, plunger and light commands only
 * set fields. A model loop, started by the constructor, reads those fields about every 30 ms and
 * integrates them into a loop pressure. That pressure is turned into a force total, which every
 * reading property and method reports through a DummyMeter. The commands and the model loop share
 * state only through these fields and the two drift timestamps.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Parameters;
using Meters;
using GeneralEventArg;

namespace Switchboard
{
    public class DevelopmentSwitchboard : ISwitchboard
    {
        #region Member Variables

        public List<double> ReferenceTares;

        public double PlungPos { get; private set; } = 0.5;
        public double PlungMaxOpen { get; } = 1;
        public double PlungMaxClose { get; } = 0;
        public double PlungSpeedRes { get; } = 0.0000072;
        public double PlungSpeed { get; private set; } = 0;
        public double PlungMaxSpeed { get; } = 10;
        public double PlungLowPressureRetractSpeed => 4;
        public double PlungMaxResetSpeed => 50;

        public double PumpSpeed { get; set; } = 0;
        public double PumpSpeedRes { get; set; } = 0.1;
        public double PumpMaxSpeed { get; set; } = 60;
        public double PumpMinSpeed { get; set; } = 10;

        /// <summary>
        /// Simulated loop pressure, rewritten each model step; multiplied by a fixed area it
        /// becomes CurrentTotalStandardReadingLbs.
        /// </summary>
        public double LoopPress { get; private set; } = 0.5;

        bool JackDrainValveState = false;
        bool JackFillValveState = false;
        /// <summary>
        /// For both system drain valves true means closed (the Close methods set true), the reverse
        /// of the jack valves; the model treats a drain as open only when its flag is false.
        /// </summary>
        public bool SysSlowDrainValveState { get; private set; } = true;
        private bool SysFastDrainValveState = true;

        public bool PlungCloseSensor { get; } = false;
        public bool PlungOpenSensor { get; } = false;

        public bool TankLowLevelState { get; } = true;

        public bool ReadyToRun { get; } = true;

        private int LightState = 0;

        /// <summary>
        /// Both default to DateTime.MinValue, so no drift applies until the pump is first turned
        /// off or the slow drain valve is first closed.
        /// </summary>
        private DateTime timeLastPumpTurnOff;
        private DateTime timeLastValveClose;

        /// <summary>
        /// The model loop runs until this is cancelled; once it ends it replaces the source with a
        /// fresh one.
        /// </summary>
        private CancellationTokenSource CancelTokenSource = new CancellationTokenSource();

        public List<string> Connections { get; private set; }

        public event EventHandler<GeneralEventArgs> FatalError;

        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion Member Variables

        #region Constructors
        /// <summary>
        /// Blocks the caller for two seconds, then starts the model. SystemModel runs synchronously
        /// up to its first Task.Delay(30), so one model step completes before Connections is
        /// assigned.
        /// </summary>
        public DevelopmentSwitchboard(List<double> pressSensCoeffs, List<string> connections)
        {
            Logger.Trace("Initializing Switchboard");

            // Setting states
            JackDrainValveState = false;
            JackFillValveState = false;
            SysSlowDrainValveState = true;
            SysFastDrainValveState = true;
            PumpSpeed = 0;

            Task.Delay(2000).Wait();

            SystemModel();

            Connections = connections;
        }

        #endregion Constructors

        double ISwitchboard.ReferenceCapacity { get => 100000; }
        public List<(IMeters, double, LoadCellParameters)> CurrentStandardReadings
        {
            get
            {
                // Scales the total by 4/100000, so 25000 lbf gives 1.0 and the startup total of
                // 0.5 × 23.75 = 11.875 gives 0.000475. A new DummyMeter is created on every get.
                var readings = new List<(IMeters, double, LoadCellParameters)> { (new DummyMeter(), CurrentTotalStandardReadingLbs / 100000 * 4, new LoadCellParameters("Demo", "Demo", "lbf", new double[] { 0, 40 / 1000000.0, 0, 0, 0, 0 }, new double[] { 0, 25000, 0, 0, 0, 0 }, 100000)) };

                return readings;
            }
        }
        public double CurrentTotalStandardReadingLbs { get; private set; }
        public List<(MeterChannel meter, double lbf)> CurrentReadingsForUUTsForSwitchboardToRead
        {
            get
            {
                // Always a single placeholder entry with a null channel and 0 lbf; the setter
                // below discards its value.
                return new List<(MeterChannel, double)> { { (null, 0) } };

            }
        }
        public List<(MeterChannel meter, string model)> UUTsForSwitchboardToRead
        {
            get
            {
                return new List<(MeterChannel, string)> { (null, "") };
            }
            set
            {

            }
        }

        /// <summary>
        /// The interface view returns a new empty list and ignores assignments; it is separate from
        /// the public ReferenceTares field.
        /// </summary>
        List<double> ISwitchboard.ReferenceTares { get { return new List<double>(); } set { } }
        public List<(IMeters, double)> CurrentStandardReadingsLbs
        {
            get
            {
                var l = new List<(IMeters, double)> { (new DummyMeter(), CurrentTotalStandardReadingLbs) };
                return l;
            }

        }
        public List<double> UpdatePressureSensorCalibration(double zeroReading, double secondPressure, double secondReading)
        {
            return new List<double> { };
        }


        public bool CloseJackDrainValve()
        {
            JackDrainValveState = false;
            return true;
        }

        public bool CloseJackFillValve()
        {
            JackFillValveState = false;
            return true;
        }

        public bool CloseSysFastDrainValve()
        {
            SysFastDrainValveState = true;
            return true;
        }

        /// <summary>
        /// Stamps the close time only on an actual open-to-closed change, so the model keeps
        /// draining for 200 ms afterwards. The fast drain valve records no such stamp.
        /// </summary>
        public bool CloseSysSlowDrainValve()
        {
            if (!SysSlowDrainValveState)
                timeLastValveClose = DateTime.Now;

            SysSlowDrainValveState = true;
            return true;
        }

        /// <summary>
        /// Cancels the model loop, then polls until IsCancellationRequested reads false, which
        /// happens once the loop has exited and swapped in a new token source.
        /// </summary>
        public void Dispose()
        {
            CancelTokenSource.Cancel();
            while (CancelTokenSource.IsCancellationRequested)
            {
                Task.Delay(10);
            }
        }

        public void Heartbeat()
        {
        }

        public void HeartbeatReset()
        {
        }

        public bool OpenJackDrainValve()
        {
            JackDrainValveState = true;
            return true;
        }

        public bool OpenJackFillValve()
        {
            JackFillValveState = true;
            return true;
        }

        public bool OpenSysFastDrainValve()
        {
            SysFastDrainValveState = false;
            return true;
        }

        public bool OpenSysSlowDrainValve()
        {
            SysSlowDrainValveState = false;
            return true;
        }

        /// <summary>
        /// Both moves jump straight to the target and ignore speed; only PlungSetSpeed changes the
        /// pressure model.
        /// </summary>
        public void PlungMoveTo(double position, double speed)
        {
            PlungPos = position;
        }

        public void PlungRetract(double position, double speed)
        {
            PlungPos = position;
        }

        public bool PlungSetSpeed(double speed)
        {
            PlungSpeed = speed;
            return true;
        }

        public bool GetPlungerMovingStatus()
        {
            return false;
        }

        public bool PlungStop()
        {
            PlungSpeed = 0;
            return true;
        }

        public bool PlungZero(double position)
        {
            PlungPos = position;
            return true;
        }

        public void SetLimitSwitch(double setpoint, double resetPoint)
        {
        }

        /// <summary>
        /// Zeroes the total only until the next model step, which sets it again from LoopPress.
        /// </summary>
        public void TareStandards()
        {
            CurrentTotalStandardReadingLbs = 0;
        }

        /// <summary>
        /// The timestamp keeps the pump term active for 200 ms after shutdown, even at zero speed.
        /// </summary>
        public void TurnPumpOff()
        {
            PumpSpeed = 0;
            timeLastPumpTurnOff = DateTime.Now;
        }

        public void SetPumpSpeed(double speed)
        {
            PumpSpeed = speed;
        }

        public void TurnLightOn()
        {
            LightState = 1;
        }

        public void TurnLightOff()
        {
            LightState = 0;
        }

        public void FlashLight()
        {
            LightState = 2;
        }


        /// <summary>
        /// Each step measures the elapsed time since the last step in milliseconds and adds pump,
        /// drain and plunger rates scaled by GetControlDerivRatio. It then stores pressure times
        /// area as the force total and waits 30 ms.
        /// </summary>
        private async Task SystemModel()
        {
            const double softness = 12000;
            const double fineSoftness = 20;
            const double valveSoftness = -153;
            const double minPressure = 0.01;
            TimeSpan coarseDriftingTime = new TimeSpan(0, 0, 0, 0, 200);

            const double area = 23.75;
            const double standardMVVLoadRatio = 0.00004202;

            var cancelToken = CancelTokenSource.Token;

            await Task.CompletedTask;

            DateTime currentTime = DateTime.Now;

            int stepDelay = 0;

            while (!cancelToken.IsCancellationRequested)
            {
                var pumpDrifting = (DateTime.Now - timeLastPumpTurnOff) < coarseDriftingTime;
                var valveDrifting = (DateTime.Now - timeLastValveClose) < coarseDriftingTime;
                double pressureForSoftness;

                // Keeps ln(pressure)² at or above ln(200)² ≈ 28.07, which bounds every rate at low
                // pressure.
                if (LoopPress < 200)
                {
                    pressureForSoftness = 200;
                }
                else
                {
                    pressureForSoftness = LoopPress;
                }

                var timeSinceLastModel = DateTime.Now - currentTime;
                currentTime = DateTime.Now;

                // With pressure ≤ 200 the ratio is 12000/28.07 ≈ 427.5, so a pump speed of 60 adds
                // about 0.14 per ms, or 4.2 per 30 ms step. A pressure below 5 is first lifted to
                // 5.
                if (PumpSpeed > 0 | pumpDrifting)
                {
                    if (LoopPress < 5)
                    {
                        LoopPress = 5;
                    }
                    LoopPress += PumpSpeed / GetControlDerivRatio(softness, pressureForSoftness) * timeSinceLastModel.TotalMilliseconds;
                }

                // The negative softness makes this a loss: 1/(−153/28.07) ≈ −0.18 per ms, about
                // −5.5 per 30 ms step, with the result floored at 0.01.
                if ((!SysFastDrainValveState || !SysSlowDrainValveState) | valveDrifting)
                {
                    LoopPress += 1 / GetControlDerivRatio(valveSoftness, pressureForSoftness) * timeSinceLastModel.TotalMilliseconds;
                    if (LoopPress < minPressure)
                        LoopPress = minPressure;
                }

                // Plunger speed 1 at low pressure adds 1/(20/28.07) ≈ 1.4 per ms. The fixed term
                // adds 0.006 per 30 ms. This term has no floor, so pressure can fall below 0.01.
                LoopPress += (PlungSpeed) / GetControlDerivRatio(fineSoftness, pressureForSoftness) * timeSinceLastModel.TotalMilliseconds + timeSinceLastModel.TotalMilliseconds / 5000;
                if (LoopPress > minPressure)
                {
                    // Adds 0.0002 per elapsed second only when the current clock millisecond is a
                    // multiple of 4.
                    if (DateTime.Now.Millisecond % 4 == 0)
                    {
                        LoopPress += 0.0002 * timeSinceLastModel.TotalSeconds;

                    }

                }
                CurrentTotalStandardReadingLbs = LoopPress * area;

                await Task.Delay(30);

            }
            // A fresh, uncancelled source lets Dispose's wait end.
            CancelTokenSource = new CancellationTokenSource();
        }
        /// <summary>
        /// softness / (ln pressure)²; for example 12000 at pressure 200 gives about 427.5. Pressure
        /// 1 gives a zero denominator.
        /// </summary>
        public static double GetControlDerivRatio(double softness, double pressure)
        {
            return softness / Math.Pow(Math.Log(pressure), 2);
        }

        void ISwitchboard.SetLimitSwitchs(double setpoint, double resetPoint, double jackArea)
        {
        }

        /// <summary>
        /// Completes synchronously. It pairs a newly built DummyMeter with the current total, plus
        /// the same null/0 UUT placeholder.
        /// </summary>
        async Task<(List<(IMeters, double)> StandardReadings, List<(MeterChannel, double)> UUTReadings)> ISwitchboard.GetStandardReadingsAsync()
        {
            return (new List<(IMeters, double)> { (CurrentStandardReadings[0].Item1, CurrentTotalStandardReadingLbs) }, new List<(MeterChannel, double)> { { (null, 0) } });
        }
        double ISwitchboard.GetCurrentTotalStandardReadingLbs() { return CurrentTotalStandardReadingLbs; }

        public void SetReferenceMeterForRun()
        {
        }

        public void RestoreReferenceMeterSettings()
        {

        }
    }
}
