/*
 * Runs a pressure-control loop for a jack rig, reaching all sensors and actuators through the
 * switchboard interface. A background thread repeats a scan: it reads load and loop pressure in
 * parallel, appends a sample with derivatives to a rolling time window, then either steps the
 * controllers toward the set point or resets the plunger, and finally raises NewDataAvailable and
 * sends a heartbeat. Control has two stages. Coarse control uses the pump when rising and the slow
 * drain valve when falling; fine control then trims with the plunger, and a set point change
 * routes back through coarse control. Construction drains the rig and zeros the plunger; after
 * that UpdateSetPoint sets the target, Start launches the loop, and StopLoopAsync sets Kill and
 * waits for the loop to drain the load and exit.
 */
using NLog;
using Parameters;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace AlveLio
{
    public class StateMachine
    {
        /// <summary>
        /// Every sensor read and actuator command in this class goes through this interface;
        /// Dispose disposes it.
        /// </summary>
        public Switchboard.ISwitchboard Switchboard;
        private MachineParameters Machine;
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Built by CreateControlWorkers and null until that succeeds; the controllers act on
        /// hardware only through the switchboard callbacks given to them there.
        /// </summary>
        private ContinuousController PlungerControl;
        private ContinuousController PumpControl;
        private DiscreteController ValveControl;
        private PlungerResetter PlungerResetControl;

        /// <summary>
        /// The setter copies the old value into PreviousAutomateState on every assignment, so
        /// DisengageManualControl returns to whatever was assigned just before the latest change.
        /// </summary>
        public AutomateState CurrentAutomateState
        {
            get { return _CurrentAutomateState; }
            set { PreviousAutomateState = _CurrentAutomateState; _CurrentAutomateState = value; }
        }
        private AutomateState _CurrentAutomateState = AutomateState.CoarseControl;
        private AutomateState PreviousAutomateState;
        /// <summary>
        /// True on entry to a stage, so that stage's one-time actions (valve layout, retract, pump
        /// off, plunger stop) run on the next Automate pass; each stage clears it after doing them.
        /// </summary>
        private bool NewControlState = true;
        /// <summary>
        /// Half-widths of the settle and reading bands around the set point, in pressure units.
        /// UpdateSettleRange derives them from the two fractions; they stay zero until a machine
        /// and a nonzero reference capacity are known.
        /// </summary>
        private double SettleRangePsi = 0.0;
        private double SettleRangeReadingPsi = 0.0;
        /// <summary>
        /// Chosen in UpdateSetPoint. Many comparisons multiply both sides by AscendingPolarity so
        /// one expression serves both directions.
        /// </summary>
        public bool Ascending { get; private set; } = true;
        public bool SystemSettled = false;
        public bool ReadingPossible = false;
        public bool ResettingPlung = false;
        /// <summary>
        /// Width of the time window kept in LookbackDataQueue, from oldest to newest sample.
        /// </summary>
        private TimeSpan LookbackTime;
        public bool Compression = false;

        /// <summary>
        /// Retract target restored by ResetSystem and used by the loop's exit sequence.
        /// </summary>
        const double MinStrokeForPoint = 0.125;
        public const double DefaultRetractPos = 0.125;
        public const double MaxDescRetractSpeed = 0.1;
        public double RetractToPos = 0.125;

        public DateTime CurrentScanTime;
        private DateTime LastScanTime;
        /// <summary>
        /// Offset that UpdatePressure subtracts from the raw loop pressure. Automate captures it
        /// when a set point is applied after a zero set point; ResetSystem clears it.
        /// </summary>
        private double LoopPressCorreciton = 0;

        public double StandardReadingLbs => Switchboard.CurrentTotalStandardReadingLbs;

        /// <summary>
        /// Rolling samples, oldest at the head. DataAnalysis appends one per scan and removes at
        /// most one from the head, so a window that has grown past LookbackTime shrinks by one
        /// sample per scan.
        /// </summary>
        public Queue<LookbackData> LookbackDataQueue = new Queue<LookbackData>();

        /// <summary>
        /// Latched when the plunger reaches a stroke sensor or passes its stroke limit. It keeps
        /// the loop in the Reset state until PlungerResetter reports Complete.
        /// </summary>
        bool PlungResetNeeded = false;
        DateTime StepBeginTime;
        public TimeSpan StepTime;
        /// <summary>
        /// Peak overshoot since the last set point change, as a percent of the set point;
        /// DataAnalysis updates it and set point changes zero it.
        /// </summary>
        public double Overshoot = 0.0;
        /// <summary>
        /// Looked up from the speed maps by UpdateSpeedMaps and pushed into the plunger and pump
        /// controllers.
        /// </summary>
        double PlungMaxSpeed;
        double PumpMinSpeed;
        /// <summary>
        /// While jack or loop pressure is above this, only the slow drain is opened; the fast drain
        /// waits until pressure is at or below it.
        /// </summary>
        const double MaxPressureOpenFastValve = 500;
        /// <summary>
        /// If either the old or the new set point is below this, the first plunger retract of a
        /// coarse stage uses the low-pressure retract speed.
        /// </summary>
        const double RetractSpeedLimitingPressure = 500;
        /// <summary>
        /// Pressure threshold for contact, set to MaxSysPress × ContactMinFraction; for example,
        /// MaxSysPress 10000 gives 1.
        /// </summary>
        double ContactMin;
        const double ContactMinFraction = 0.0001;


        public DateTime LastCoarseRun;
        /// <summary>
        /// Held in pressure units, because UpdateSetPoint divides the requested load by JackArea.
        /// The setter copies the old value into LastSetPoint, so LastSetPoint is always the value
        /// before the latest assignment.
        /// </summary>
        public double SetPoint
        {
            get { return _SetPoint; }
            private set { LastSetPoint = SetPoint;  _SetPoint = value; }
        }
        private double _SetPoint = 0;
        public double LastSetPoint { get; private set; }

        /// <summary>
        /// Raised by UpdateSetPoint only while Controlling is true, and consumed by the entry block
        /// at the top of Automate.
        /// </summary>
        private bool SetPointChanged = false;
        /// <summary>
        /// Each row is {pressure, value}. GetValueFromMap expects column 0 to rise from row to row.
        /// </summary>
        double[,] PlungMaxSpeedMap;
        double[,] PumpMinSpeedMap;
        /// <summary>
        /// Corrected loop pressure: the raw switchboard value minus LoopPressCorreciton, refreshed
        /// by UpdatePressure.
        /// </summary>
        public double LoopPress;

        /// <summary>
        /// Built from milliseconds in the constructor and passed to PumpControl.EvaluteIfTooClose.
        /// </summary>
        public TimeSpan PumpMinRunTime;

        /// <summary>
        /// These plunger tuning values are handed to the plunger controller only when
        /// CreateControlWorkers builds it, so assigning the scalar fields later does not reach an
        /// existing controller.
        /// </summary>
        public double PlungerGainPToGainIRatio;
        public double PlungerLowPressureGainIMultiplier;
        public double PlungerDifficultPressure;
        public double PlungerMinControlPressure;
        public double PlungerLowPressureDrawbackMoveBackRatio;
        public double[] PlungerLowPressureMoveNultiplierCoeffs;
        public double PlungerDescendingGainIMultiplier;
        public double PlungerTensionGainMultiplier;
        public double PlungerLowPressureControlError;
        public double PlungerMinIntegralEngagmentRange;
        public double PlungerMaxIntegralEngagmentRange;
        public double PlungerMinControlError;

        /// <summary>
        /// Setting either fraction recomputes both pressure bands at once through
        /// UpdateSettleRange.
        /// </summary>
        public double SettleRangeFraction
        {
            get
            {
                return _SettleRangeFraction;
            }
            set
            {
                _SettleRangeFraction = value;
                UpdateSettleRange();
            }
        }
        public double SettleRangeReadingFraction
        {
            get
            {
                return _SettleRangeReadingFraction;
            }
            set
            {
                _SettleRangeReadingFraction = value;
                UpdateSettleRange();
            }
        }
        private double _SettleRangeFraction = 0;
        private double _SettleRangeReadingFraction = 0;
        /// <summary>
        /// While false the loop still reads and analyses data, but it never enters Automate or
        /// Reset. ResetSystem clears it.
        /// </summary>
        public bool Controlling = false;

        /// <summary>
        /// Set by Start before the thread launches and cleared only after the loop's exit or
        /// failure handling. StopLoopAsync polls it; TurnPumpOff and UpdateSetPoint check it to
        /// decide whether they may touch hardware directly.
        /// </summary>
        bool MainLoopRunning = false;
        public bool Kill = false;


        /// <summary>
        /// Static, so it is shared by every instance; NewMessageRecieved forwards to it.
        /// </summary>
        public static event EventHandler<GeneralEventArg.GeneralEventArgs> NewMessage;

        /// <summary>
        /// Invoked directly on the loop thread once per completed cycle, so a subscriber must be
        /// attached before Start and a slow handler lengthens every scan.
        /// </summary>
        public event EventHandler NewDataAvailable;

        /// <summary>
        /// Invoked on a parallel worker alongside the load and pressure reads, so its handler runs
        /// concurrently with them.
        /// </summary>
        public event EventHandler ReferenceBeingRead;

        public event EventHandler<GeneralEventArg.GeneralEventArgs> FatalError;

        /// <summary>
        /// Derived on every read from the switchboard: total standard load divided by jack area.
        /// For example, 5000 lbs with JackArea 2 gives 2500.
        /// </summary>
        public double JackPress
        {
            get
            {
                return Switchboard.CurrentTotalStandardReadingLbs / Machine.JackArea;
            }
        }

        private double StandardLoad;
        /// <summary>
        /// Returns +1 when ascending and -1 when descending. Multiplying a comparison by it turns
        /// "above" into "below": with -1, JackPress 900 against SetPoint 1000 becomes -900 &gt;
        /// -1000, which is true, so it counts as overshoot while descending.
        /// </summary>
        int AscendingPolarity
        {
            get
            {
                if (Ascending)
                {
                    return 1;
                }
                else
                {
                    return -1;
                }
            }
        }
        public double PlungSpeed { get => Switchboard.PlungSpeed; }
        public double PumpSpeed { get => Switchboard.PumpSpeed; }
        public bool ValveState { get => Switchboard.SysSlowDrainValveState; }

        private string ConfigurationVersion;

        public double _OvershootTampdown;
        /// <summary>
        /// The setter also forwards the value to PlungerControl, so it can only be set after
        /// CreateControlWorkers has built the controllers.
        /// </summary>
        public double OvershootTampdown
        {
            get
            {
                return _OvershootTampdown;
            }
            set
            {
                _OvershootTampdown = value;
                PlungerControl.OvershootTampdown = value;
            }
        }

        /// <summary>
        /// The steps run in a fixed order. The configuration version is checked before any hardware
        /// is touched, the controllers are built next, and then the rig is brought to a known
        /// state: heartbeat reset, pump off, load drained by loop pressure without the load cell,
        /// plunger zeroed at RetractToPos, and standards tared.
        /// </summary>
        public StateMachine(MachineParameters machine,
                            Switchboard.ISwitchboard switchboard,
                            string configurationVersion,
                            TimeSpan lookbackTime,
                            double[,] plungerMaxSpeedMap,
                            double[,] pumpMinSpeedMap,
                            double settleRange,
                            int pumpMinRunTime,
                            double overshootTampdown,
                            double plungerGainPToGainIRatio,
                            double plungerLowPressureGainIMultiplier,
                            double plungerDifficultPressure,
                            double plungerMinControlPressure,
                            double plungerLowPressureDrawbackMoveBackRatio,
                            double[] plungerLowPressureMoveMultiplierCoeffs,
                            double plungerDescendingGainIMultiplier,
                            double plungerTensionGainMultiplier,
                            double plungerLowPressureControlError,
                            double plungerMinIntegralEngagmentRange,
                            double plungerMaxIntegralEngagmentRange,
                            double plungerMinControlError)
        {
            LookbackTime = lookbackTime;
            PlungMaxSpeedMap = plungerMaxSpeedMap;
            PumpMinSpeedMap = pumpMinSpeedMap;
            this.Switchboard = switchboard;
            Machine = machine;
            PumpMinRunTime = new TimeSpan(0, 0, 0, 0, pumpMinRunTime);
            PlungerGainPToGainIRatio = plungerGainPToGainIRatio;
            PlungerLowPressureGainIMultiplier = plungerLowPressureGainIMultiplier;
            PlungerDifficultPressure = plungerDifficultPressure;
            PlungerMinControlPressure = plungerMinControlPressure;
            PlungerLowPressureDrawbackMoveBackRatio = plungerLowPressureDrawbackMoveBackRatio;
            PlungerLowPressureMoveNultiplierCoeffs = plungerLowPressureMoveMultiplierCoeffs;
            PlungerDescendingGainIMultiplier = plungerDescendingGainIMultiplier;
            PlungerTensionGainMultiplier = plungerTensionGainMultiplier;
            PlungerLowPressureControlError = plungerLowPressureControlError;
            PlungerMinIntegralEngagmentRange = plungerMinIntegralEngagmentRange;
            PlungerMaxIntegralEngagmentRange = plungerMaxIntegralEngagmentRange;
            PlungerMinControlError = plungerMinControlError;
            _OvershootTampdown = overshootTampdown;
            // Validate configuration version
            var configurationVersions = typeof(ConfigruationVersions).GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(fi => fi.IsLiteral && !fi.IsInitOnly && fi.FieldType == typeof(string)).Select(x => (string)x.GetRawConstantValue()).ToList();
            // Valid versions are the public string constants of ConfigruationVersions, read by
            // reflection. IsLiteral with !IsInitOnly keeps only const fields, so adding a const
            // there makes another version acceptable.
            if (!configurationVersions.Contains(configurationVersion))
            {
                throw new ApplicationException("Invalid Congiguration Version");
            }

            ConfigurationVersion = configurationVersion;
            // A NullReferenceException here, as from a null machine, is swallowed and the
            // controllers stay null. RemoveLoad below then reaches ResetSystem, which rethrows a
            // null PumpControl as its own NullReferenceException, so construction still fails in
            // that case.
            try
            {
                CreateControlWorkers();
            }
            catch (NullReferenceException) { }

            try
            {
                LoopPress = Switchboard.LoopPress;
            }
            catch (NullReferenceException) { } // ignore for testing
            try
            {
                StandardLoad = Switchboard.GetCurrentTotalStandardReadingLbs();
            }
            catch (ApplicationException) { } // ignore for testing
            // Assigned through the property so UpdateSettleRange runs; with no machine or a zero
            // reference capacity the bands stay zero.
            SettleRangeFraction = settleRange;
            this.Switchboard.HeartbeatReset();
            this.TurnPumpOff();
            Logger.Trace("Pump Off");
            RemoveLoad(false);
            Logger.Trace("Load Removed");
            this.Switchboard.PlungZero(RetractToPos);
            Logger.Trace("Plunger Zeroed");
            this.Switchboard.TareStandards();
        }

        // Returns the current softness and raises an exception if there isn't enough data.
        // Use type to designate which softness to get.
        public double GetSoftness(SoftnessTypes type)
        {
            // Valve softness needs at least five contact samples. Burst softness is computed from
            // the single BurstingLookbackData entry returned by Peek: its start pressure and its
            // end-minus-start pressure change.
            if (type == SoftnessTypes.ValveSoftness || type == SoftnessTypes.ValveBurstSoftness) // Special case for valve
            {
                if (ValveControl == null)
                    throw new ApplicationException("Not enough data");
                if (type == SoftnessTypes.ValveSoftness)
                {
                    if (ValveControl.OnLookbackDataContact.Count < 5)
                        throw new ApplicationException("Not enough data");
                    return ValveControl.Softness;
                }
                else
                {
                    if (ValveControl.BurstingLookbackData.Count < 1)
                        throw new ApplicationException("Not enough data");
                    try
                    {
                        return SoftnessCalcs.GetSoftness(new List<SoftnessCalcs.LookbackData>()
                        {new SoftnessCalcs.LookbackData(1,
                            ValveControl.BurstingLookbackData.Peek().StartPressure,
                            (ValveControl.BurstingLookbackData.Peek().EndPressure-ValveControl.BurstingLookbackData.Peek().StartPressure) )});
                    }
                    catch (ApplicationException)
                    {
                        // A failed burst calculation is reported with the same message as missing
                        // data, so callers handle a single error case.
                        throw new ApplicationException("Not enough data");
                    }
                }

            }
            // if this is not a valve calculate using the straight forward approach.
            // first get the type of controller we need to work with
            var e = type switch
            {
                SoftnessTypes.PumpSoftness => PumpControl,
                SoftnessTypes.PlungerSoftness => PlungerControl,
                _ => null
            };
            // Now check if any data is there
            if (e == null)
                throw new ApplicationException("Not enough data");
            // Pump and plunger softness need at least five tuning samples. The two valve types
            // never reach this point, because both of them return or throw above.
            if (e.TuningData.Count < 5)
                throw new ApplicationException("Not enough data");
            // data is good
            return e.Softness;
        }

        public List<double> UpdatePressureSensorCalibration(double zeroReading, double secondPressure, double secondReading)
        {
            return Switchboard.UpdatePressureSensorCalibration(zeroReading, secondPressure, secondReading);
        }
        /// <summary>
        /// Runs on the thread started by Start, through SafeMainLoop. A scan goes UpdateData, then
        /// Automate or Reset, then FinishCycle. While Controlling is false, UpdateData leads back
        /// to itself, so readings and analysis continue but FinishCycle, with its event and
        /// heartbeat, is not reached.
        /// </summary>
        private void MainLoop()
        {
            if (!Switchboard.ReadyToRun)
            {
                throw new ApplicationException("No References Connected");
            }

            ProgramState CurrentState = ProgramState.UpdateData;

            // setup variables
            LastScanTime = DateTime.MinValue;
            StepBeginTime = DateTime.Now;
            Switchboard.TurnLightOff();


            // Scan Time Observation
            Stopwatch timer1 = new Stopwatch();
            timer1.Start();
            TimeSpan totalTime = new TimeSpan(0);
            TimeSpan avgScanTime = new TimeSpan(0);
            int num = 0;

            MainLoopRunning = true;

            // START MAIN LOOP
            while (!this.Kill)
            {
                switch (CurrentState)
                {
                    case ProgramState.UpdateData:
                        CurrentScanTime = DateTime.Now;
                        var a = DateTime.Now;
                        // The three reads run concurrently and all complete before DataAnalysis,
                        // so the analysis sees values from the same scan.
                        Parallel.Invoke(
                             () => UpdateCell(),
                             () => UpdatePressure(),
                             () => ReferenceBeingRead.Invoke(this, new EventArgs())
                            );
                        Debug.WriteLine("Readings: " + (a - DateTime.Now).TotalMilliseconds);
                        a = DateTime.Now;
                        DataAnalysis();
                        Debug.WriteLine("Data Analysis: " + (a - DateTime.Now).TotalMilliseconds);
                        a = DateTime.Now;
                        if (Controlling)
                        {
                            // The out-of-stroke flag latches. It stays set until the Reset state
                            // completes, so Reset runs on every scan even if the sensor clears in
                            // the meantime.
                            if (PlungResetNeeded || CheckForPlungerOutOfStroke())
                            {
                                PlungResetNeeded = true;
                            }

                            if (PlungResetNeeded || ResettingPlung)
                            {
                                CurrentState = ProgramState.Reset;
                            }
                            else
                            {
                                CurrentState = ProgramState.Automate;
                            }
                        }
                        Debug.WriteLine("Finish up update: " + (a - DateTime.Now).TotalMilliseconds);
                        break;

                    case ProgramState.Automate: // Opens valves to manipulate pressure to get to setpoint and closes valves when reached
                        var b = DateTime.Now;
                        // Automate reads the newest lookback entry, so it is skipped while the
                        // queue is empty.
                        if (Controlling && LookbackDataQueue.Any()) Automate();
                        CurrentState = ProgramState.FinishCycle;
                        Debug.WriteLine("automate: " + (b - DateTime.Now).TotalMilliseconds);
                        break;

                    case ProgramState.Reset:
                        // burstStatus is the negation of Automate's controlActivityDone for the
                        // same direction. The resetter also gets the newest sample's loop and jack
                        // derivatives and a plunger speed limit of one tenth of PlungMaxSpeed.
                        ResettingPlung = true;
                        bool burstStatus;
                        if (Ascending)
                        {
                            burstStatus = !PumpControl.EvaluteIfTooClose(SetPoint, JackPress, PumpMinRunTime, Contact);
                        }
                        else
                        {
                            burstStatus = ValveControl.EvaluateBurstStatus(JackPress, SetPoint);
                        }
                        PlungerResetControl.Control(Ascending,
                                                    burstStatus,
                                                    LoopPress,
                                                    LookbackDataQueue.ElementAt(LookbackDataQueue.Count -1).LoopPressureDeriv,
                                                    JackPress,
                                                    LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).JackPressureDeriv,
                                                    RetractToPos,
                                                    Switchboard.PlungMaxSpeed/10);
                        // On completion the system drains are closed and the jack drain and fill
                        // valves opened, as at coarse-control entry. Both reset flags are then
                        // cleared, so the next scan enters Automate; if Automate returned early
                        // for this reset, SetPointChanged is still true and its entry block runs
                        // again.
                        if (PlungerResetControl.CurrentState == PlungerResetter.State.Complete)
                        {
                            Switchboard.CloseSysSlowDrainValve();
                            Switchboard.CloseSysFastDrainValve();
                            Switchboard.OpenJackDrainValve();
                            Switchboard.OpenJackFillValve();
                            PlungerResetControl.Reset();
                            ResettingPlung = false;
                            PlungResetNeeded = false;
                        }
                        CurrentState = ProgramState.FinishCycle;
                        break;

                    case ProgramState.FinishCycle:
                        b = DateTime.Now;
                        NewDataAvailable.Invoke(this, new EventArgs());
                        Debug.WriteLine("Update UI: " + (b - DateTime.Now).TotalMilliseconds);
                        b = DateTime.Now;
                        try
                        {
                            // An IOException from the heartbeat is reported through FatalError,
                            // but the loop keeps running.
                            Switchboard.Heartbeat();
                        }
                        catch (System.IO.IOException e)
                        {
                            FatalError.Invoke(this, new GeneralEventArg.GeneralEventArgs(e.Source + ": " + e.Message, GeneralEventArg.GeneralEventArgs.ErrorLevel.Error));
                        }

                        // The controllers receive CurrentScanTime - LastScanTime as their elapsed
                        // time, so it spans one full cycle.
                        LastScanTime = CurrentScanTime;
                        CurrentState = ProgramState.UpdateData;
                        totalTime += timer1.Elapsed;
                        num++;
                        avgScanTime = totalTime / (double)num;
                        timer1.Restart();
                        Logger.Trace($"SetPoint: {SetPoint}, Jack: {JackPress}, Loop: {LoopPress}, Pounds: {StandardReadingLbs}");
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            // END MAIN LOOP

            Logger.Trace("Main Loop Exiting");
            // Normal exit after Kill: pump off, plunger stopped, load drained until the load cell
            // shows no contact, then the plunger retracted to MinStrokeForPoint. MainLoopRunning
            // is cleared last, so StopLoopAsync returns only after all of this has finished.
            Switchboard.TurnPumpOff();
            Switchboard.PlungStop();
            RemoveLoad(true);
            Switchboard.PlungRetract(MinStrokeForPoint, Switchboard.PlungMaxResetSpeed);
            MainLoopRunning = false;
            Logger.Trace("Main Loop Exited");
        }

        /// <summary>
        /// A pending set point change is handled first, then the current stage takes one step. A
        /// set point above MaxSysPress throws ApplicationException, which leaves MainLoop and is
        /// handled by SafeMainLoop.
        /// </summary>
        private void Automate() // the brains of the operation
        {
            // STATE ENTRY ACTIONS
            if (SetPointChanged)
            {
                if (SetPoint > Machine.MaxSysPress)
                {
                    throw new ApplicationException("SetPoint too high");
                }

                Overshoot = 0;
                // When the previous set point was zero, the current raw loop pressure becomes the
                // offset that UpdatePressure subtracts from then on.
                if (LastSetPoint == 0)
                {
                    LoopPressCorreciton = Switchboard.LoopPress;
                }

                // Leaving fine control first stops the plunger, which coarse control does not
                // drive, and checks the plunger stroke; if a reset is needed, SetPointChanged
                // stays true so this block runs again after the reset finishes.
                if (SetPoint != LastSetPoint && CurrentAutomateState != AutomateState.CoarseControl)
                {
                    if (CurrentAutomateState == AutomateState.FineControl)
                    {
                        PlungerControl.Stop();
                        PlungResetNeeded = CheckForPlungerResetNeeded();
                    }
                    CurrentAutomateState = AutomateState.CoarseControl;
                    NewControlState = true;
                    if (PlungResetNeeded) return;
                }
                SetPointChanged = false;
            }


            switch (CurrentAutomateState)
            {
                case AutomateState.CoarseControl:
                    #region Coarse Control
                    Logger.Trace("CoarseControl");
                    
                    // A zero set point means unload. The plunger is retracted once, skipped if it
                    // is already near RetractToPos or moving, and slowly while in contact.
                    // Draining uses the slow drain above MaxPressureOpenFastValve and the fast
                    // drain otherwise. This path never hands over to fine control.
                    if (SetPoint == 0)
                    {
                        if (!PlungerAlreadyRetractedOrMoving())
                        {
                            if (Contact)
                                Switchboard.PlungRetract(RetractToPos, Switchboard.PlungLowPressureRetractSpeed);
                            else
                                Switchboard.PlungRetract(RetractToPos, Switchboard.PlungMaxSpeed);
                        }
                    }
                    if (SetPoint == 0)
                    {
                        if (Switchboard.PumpSpeed != 0) Switchboard.TurnPumpOff();
                        if (JackPress > MaxPressureOpenFastValve)
                        {
                            Switchboard.OpenSysSlowDrainValve();
                        }
                        else
                        {
                            Switchboard.OpenSysFastDrainValve();
                        }
                    }
                    else
                    {
                        // controlActivityDone means the coarse actuator has nothing left to do.
                        // When ascending it is the result of PumpControl.EvaluteIfTooClose; when
                        // descending it is true if ValveControl.EvaluateBurstStatus returns false.
                        bool controlActivityDone;
                        if (Ascending)
                        {
                            controlActivityDone = PumpControl.EvaluteIfTooClose(SetPoint, JackPress, PumpMinRunTime, Contact);
                        }
                        else
                        {
                            controlActivityDone = !ValveControl.EvaluateBurstStatus(JackPress, SetPoint);
                        }

                        try
                        {
                            if (Ascending)
                            {
                                if (!controlActivityDone)
                                {
                                    PumpControl.SetPoint = SetPoint;
                                    // The pump controller receives the elapsed time since the last
                                    // scan, every jack derivative in the window, the direction,
                                    // the current pump speed, the contact flag, the reference
                                    // capacity converted to pressure, and the compression flag.
                                    PumpControl.Control(CurrentScanTime, CurrentScanTime - LastScanTime,
                                            LookbackDataQueue.Select(x => x.JackPressureDeriv).ToArray(), JackPress,
                                            AscendingPolarity, false, Switchboard.PumpSpeed, Contact, DateTime.MinValue,
                                            Switchboard.ReferenceCapacity / Machine.JackArea, Compression);
                                }
                            }
                            else // Descending
                            {
                                // Descent never runs the pump. The slow drain valve is driven by
                                // ValveControl through the open and close callbacks given to it in
                                // CreateControlWorkers.
                                if (Switchboard.PumpSpeed != 0) Switchboard.TurnPumpOff();

                                ValveControl.SetPoint = SetPoint;
                                ValveControl.Control(CurrentScanTime, JackPress,
                                                        LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).JackPressureDeriv,
                                                        LoopPress, LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).LoopPressureDeriv,
                                                        !Switchboard.SysSlowDrainValveState, Contact);
                            }
                        }
                        catch (ApplicationException e)
                        {
                            // A controller ApplicationException is reported and ends only this
                            // pass; the next scan retries from the same state.
                            FatalError.Invoke(this, new GeneralEventArg.GeneralEventArgs(e.Source + ": " + e.Message, GeneralEventArg.GeneralEventArgs.ErrorLevel.Error));
                            return;
                        }


                        // On the first coarse pass after a state change with a nonzero set point,
                        // the valve layout is set and the plunger may be pulled back toward
                        // RetractToPos.
                        if (NewControlState)
                        {
                            if (SetPoint != 0)
                            {
                                Switchboard.CloseSysSlowDrainValve();
                                Switchboard.CloseSysFastDrainValve();
                                Switchboard.OpenJackDrainValve();
                                Switchboard.OpenJackFillValve();
                                // With polarity 1 and RetractToPos 0.125, a plunger at 0.4 gives
                                // 0.125 < 0.4, so it retracts. With polarity -1 the test becomes
                                // -0.125 < -position, which is true only for positions below
                                // 0.125. No retract happens if coarse work is already done.
                                if (AscendingPolarity * RetractToPos <
                                    AscendingPolarity * Switchboard.PlungPos &&
                                    !controlActivityDone)
                                {
                                    // The speed is the low-pressure speed if either the old or the
                                    // new set point is under 500. Otherwise it is full speed when
                                    // ascending and one fifth of full speed when descending.
                                    if (LastSetPoint < RetractSpeedLimitingPressure ||
                                        SetPoint < RetractSpeedLimitingPressure)
                                        Switchboard.PlungRetract(RetractToPos,
                                            Switchboard.PlungLowPressureRetractSpeed);
                                    else if (Ascending)
                                        Switchboard.PlungRetract(RetractToPos, Switchboard.PlungMaxSpeed);
                                    else
                                        Switchboard.PlungRetract(RetractToPos, Switchboard.PlungMaxSpeed / 5);
                                }
                            }
                            NewControlState = false;
                        }

                        // Descending coarse control also ends when ValveControl reports its action
                        // as Complete.
                        if (!controlActivityDone && !Ascending && ValveControl.CurrentAction == DiscreteController.Actions.Complete) 
                            controlActivityDone = true;


                        if (controlActivityDone)
                        {
                            // Handover to fine control: the pump is stopped or the valve
                            // controller reset, the plunger controller is told to reset its
                            // integral term, and LastCoarseRun records the handover time that fine
                            // control passes to the plunger controller.
                            if (Ascending) PumpControl.Stop();
                            else ValveControl.Reset();
                            PlungerControl.resetI = true; // reset I from last fine control.
                            NewControlState = true;
                            CurrentAutomateState = AutomateState.FineControl;
                            LastCoarseRun = DateTime.Now;
                        }
                    }
                    break;

                #endregion Coarse Control


              case AutomateState.FineControl:
                    #region FineControl
                    Logger.Trace("FineControl");
                    // Fine control entry: the pump is turned off, the plunger controller gets the
                    // set point, and the plunger is stopped before the first step.
                    if (NewControlState)
                    {
                        Switchboard.TurnPumpOff();
                        PlungerControl.SetPoint = SetPoint;
                        Switchboard.PlungStop();
                        NewControlState = false;
                    }

                    if (SetPoint != 0)
                    {
                        // Besides the derivative window, the plunger controller is told whether
                        // the pump is still turning, the current plunger speed, and the time
                        // coarse control last finished.
                        PlungerControl.Control(CurrentScanTime, CurrentScanTime - LastScanTime,
                                                LookbackDataQueue.Select(x => x.JackPressureDeriv).ToArray(),
                                                JackPress, AscendingPolarity, (Switchboard.PumpSpeed > 0),
                                                Switchboard.PlungSpeed,
                                                Contact, LastCoarseRun, Switchboard.ReferenceCapacity / Machine.JackArea, Compression);
                    }

                    break;

                #endregion FineControl


                // Automate leaves the actuators alone in this state until DisengageManualControl
                // restores the earlier state.
                case AutomateState.ManualControl:
                    Logger.Trace("Manual Control");
                    break;

                default:
                    break;
            }
        }

        /// <summary>
        /// Updates SystemSettled, ReadingPossible, and the lookback data
        /// </summary>
        private void DataAnalysis()
        {
            // Contact is refreshed first, so the zero set point branch below uses this scan's
            // value.
            EvaluateContactFlag();
            StepTime = DateTime.Now - StepBeginTime;

            double pressureDeriv;
            double loopPressureDeriv;
            // if the queue is empty the derivatives are zero.
            if (LookbackDataQueue.Count == 0)
            {
                pressureDeriv = 0;
                loopPressureDeriv = 0;
            }
            else
            {
                // Per-millisecond slope against the newest stored sample. Both differences are
                // taken as last minus current, so the sign matches current minus last. For
                // example, 1000 followed by 1010 one hundred ms later gives (1000 - 1010) / (-100)
                // = 0.1.
                pressureDeriv = (LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).JackPressure - JackPress) / (LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).TimeStamp - CurrentScanTime).TotalMilliseconds;
                loopPressureDeriv = (LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).LoopPressure - LoopPress) / (LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).TimeStamp - CurrentScanTime).TotalMilliseconds;
            }
            

            // The new sample is added before trimming, so the queue always holds at least one
            // entry after this line.
            LookbackDataQueue.Enqueue(new LookbackData(CurrentScanTime, JackPress, LoopPress, pressureDeriv, loopPressureDeriv));

            if (LookbackDataQueue.Count > 0 && LookbackDataQueue.ElementAt(LookbackDataQueue.Count - 1).TimeStamp - LookbackDataQueue.Peek().TimeStamp > LookbackTime)
            {
                LookbackDataQueue.Dequeue();
            }

            if (SetPoint != 0)
            {
                // For example, with SetPoint 1000, SettleRangePsi 20 and SettleRangeReadingPsi 10,
                // a reading of 1015 is settled but does not set ReadingPossible. Inside the settle
                // band, ReadingPossible is only ever set true here, so a true value from an
                // earlier scan stays.
                if (JackPress > SetPoint + SettleRangePsi || JackPress < SetPoint - SettleRangePsi)
                {
                    SystemSettled = false;
                    ReadingPossible = false;
                }
                else
                {
                    SystemSettled = true;
                    if (JackPress <= SetPoint + SettleRangeReadingPsi && JackPress >= SetPoint - SettleRangeReadingPsi)
                    {
                        ReadingPossible = true;
                    }
                }
            }
            else // if setpoint is zero
            {
                // At zero set point without contact, the state counts as settled if it was already
                // settled or if any sample in the window is below ContactMin with a non-negative
                // slope. If no sample matches, both flags end false. In contact, only
                // SystemSettled is cleared.
                if (!Contact)
                {
                    foreach (LookbackData lookbackDataUnit in LookbackDataQueue)
                    {
                        // if below contact pressure and increasing pressure, or already settled (we don't care about stopping overshoot at zero)
                        if ((lookbackDataUnit.JackPressure < ContactMin && lookbackDataUnit.JackPressureDeriv >= 0) || SystemSettled)
                        {
                            ReadingPossible = SystemSettled = true;
                            break;
                        }
                        ReadingPossible = SystemSettled = false;
                    }
                }
                else
                {
                    SystemSettled = false; ;
                }

            }
            // Overshoot counts only past the set point in the direction of travel, and only the
            // peak percentage is kept. For example, SetPoint 1000 with JackPress 1030 while
            // ascending, or 970 while descending, gives 3. A zero set point forces 0, which avoids
            // dividing by zero.
            if (JackPress * AscendingPolarity > SetPoint * AscendingPolarity)
            {
                if (SetPoint == 0) Overshoot = 0; else
                    Overshoot = Math.Max(Overshoot, Math.Abs(JackPress - SetPoint) / SetPoint * 100);
            }

        }

        private void EvaluateContactFlag()
        {
            // Only a pressure strictly above ContactMin counts as contact; a pressure equal to it
            // does not.
            if (JackPress > ContactMin) { Contact = true; }
            else { Contact = false; }
        }

        public bool Contact = false;

        /// <summary>
        /// Returns the controller to idle. It clears the samples and flags, restores coarse control
        /// and RetractToPos, and stops the pump and plunger. Kill is cleared as well, so the loop
        /// can be started again.
        /// </summary>
        private void ResetSystem()
        {
            LookbackDataQueue.Clear();
            CurrentAutomateState = AutomateState.CoarseControl;
            SetPointChanged = false;
            Kill = false;
            Controlling = false;
            NewControlState = true;
            if (PlungerControl != null) PlungerControl.resetI = true;
            ResettingPlung = false;
            PlungResetNeeded = false;
            LoopPressCorreciton = 0;
            Overshoot = 0;
            RetractToPos = MinStrokeForPoint;
            Switchboard.TurnPumpOff();
            Switchboard.PlungStop();
            try
            {
                PumpControl.Stop();
            }
            catch (NullReferenceException)
            {
                // A null PumpControl means the controllers were never built, so it is rethrown
                // with a message about the machine file.
                throw new NullReferenceException("No Machine Selected/Invalid Machine File");
            }
        }

        /// <summary>
        /// Runs on a parallel worker during a scan. An IOException is reported through FatalError,
        /// and StandardLoad keeps its previous value.
        /// </summary>
        private void UpdateCell()
        {
            try
            {
                StandardLoad = Switchboard.GetCurrentTotalStandardReadingLbs();
            }
            catch (System.IO.IOException e)
            {
                FatalError.Invoke(this, new GeneralEventArg.GeneralEventArgs(e.Source + ": " + e.Message, GeneralEventArg.GeneralEventArgs.ErrorLevel.Error));
            }

        }

        private void UpdatePressure()
        {
            LoopPress = Switchboard.LoopPress - LoopPressCorreciton;

        }

        /// <summary>
        /// Out of stroke means the end sensor in the direction of travel: the close sensor when
        /// ascending, the open sensor when descending.
        /// </summary>
        private bool CheckForPlungerOutOfStroke()
        {
            if ((Switchboard.PlungCloseSensor && Ascending) || (Switchboard.PlungOpenSensor && !Ascending))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A reset is also needed when the plunger is past its stroke limit and the set point is
        /// nonzero. When ascending, a position of 0.9 exceeds 0.875; when descending, polarity -1
        /// turns the test into a position below 0.125.
        /// </summary>
        private bool CheckForPlungerResetNeeded()
        {
            double outOfStrokeLimit;
            if (Ascending)
                outOfStrokeLimit = 0.875;
            else
                outOfStrokeLimit = 0.125;

            if (CheckForPlungerOutOfStroke()) { return true; }

            if ((AscendingPolarity * Switchboard.PlungPos > AscendingPolarity * outOfStrokeLimit) && SetPoint != 0)
            {
                return true;
            }
            else return false;
        }
        private void NewMessageRecieved(object sender, GeneralEventArg.GeneralEventArgs e)
        {
            if (NewMessage != null)
            {
                NewMessage(sender, e);
            }
        }

        /// <summary>
        /// Without a machine or a ready switchboard, Start reports through FatalError and returns.
        /// If Kill is still set, it is only cleared and no thread starts, so a second call is
        /// needed to run the loop.
        /// </summary>
        public void Start()
        {
            if (MainLoopRunning) { Logger.Trace("Main Loop already Running"); return; }
            if (Machine == null)
            {
                FatalError.Invoke(this, new GeneralEventArg.GeneralEventArgs("No Machine Specified", GeneralEventArg.GeneralEventArgs.ErrorLevel.Error));
                return;
            }

            if (!Switchboard.ReadyToRun)
            {
                FatalError.Invoke(this, new GeneralEventArg.GeneralEventArgs("No Reference Cell Specified", GeneralEventArg.GeneralEventArgs.ErrorLevel.Error));
                return;
            }
            if (Kill)
            {
                Kill = false;
                Logger.Trace("Kill already set");
            }
            else
            {
                try
                {
                    Switchboard.HeartbeatReset();
                    // Marked running before the thread starts, so a second Start returns at once
                    // and only one loop thread drives the hardware.
                    MainLoopRunning = true;
                    System.Threading.Thread mainLoopThread = new System.Threading.Thread(() => SafeMainLoop());
                    mainLoopThread.Start();
                    
                }
                catch (System.IO.IOException e)
                {
                    FatalError.Invoke(this, new GeneralEventArg.GeneralEventArgs(e.Source + ": " + e.Message, GeneralEventArg.GeneralEventArgs.ErrorLevel.Error));
                }
            }
        }


        /// <summary>
        /// Any exception leaving MainLoop ends the loop here. MainLoopRunning is cleared before
        /// FatalError is raised, so handlers and StopLoopAsync see the loop as stopped.
        /// </summary>
        private void SafeMainLoop()
        {
            try
            {
                MainLoop();
            }
            catch (System.Exception e)
            {
                Controlling = false;
                // The rig is left as the loop's own exit leaves it: pump off, plunger stopped and
                // the load drained. A rig that fails again here does not hide the first error.
                try
                {
                    Switchboard.TurnPumpOff();
                    Switchboard.PlungStop();
                    RemoveLoad(true);
                }
                catch (System.Exception) { }
                MainLoopRunning = false;
                FatalError.Invoke(this, new GeneralEventArg.GeneralEventArgs(e.Source + ": " + e.Message, GeneralEventArg.GeneralEventArgs.ErrorLevel.Error));
            }
        }

        /// <summary>
        /// Polls every 100 ms until the loop thread clears MainLoopRunning, and returns at once if
        /// no loop is running. Kill is cleared afterwards so Start can launch a new loop.
        /// </summary>
        public async System.Threading.Tasks.Task StopLoopAsync()
        {
            this.Kill = true;
            while (MainLoopRunning)
            {
                await System.Threading.Tasks.Task.Delay(100);
            }
            Kill = false;

        }

        /// <summary>
        /// Blocks the calling thread, waiting 500 ms per step and sending a heartbeat in each wait
        /// loop. Draining has two stages: the slow drain until loop pressure is at most
        /// MaxPressureOpenFastValve, then the fast drain, then a wait until contact ends or loop
        /// pressure stops falling. It finishes with ResetSystem.
        /// </summary>
        public void RemoveLoad(bool useLoadCell)
        {

            Switchboard.HeartbeatReset();
            Switchboard.TurnPumpOff();
            this.Switchboard.OpenJackDrainValve();
            this.Switchboard.CloseJackFillValve();
            this.Switchboard.OpenSysSlowDrainValve();
            UpdatePressure();
            UpdatePressure();
            while (LoopPress > MaxPressureOpenFastValve)
            {
                Logger.Trace($"Draining, waiting on fast drain.  LoopPress: {LoopPress}, MaxPressureOpenFastValve: {MaxPressureOpenFastValve}");
                UpdatePressure();
                Switchboard.Heartbeat();
                Task.Delay(500).Wait();
            }

            this.Switchboard.OpenSysFastDrainValve();
            Task.Delay(500).Wait();
            Logger.Trace("Draining, fast drain open");
            // With the load cell, each pass runs DataAnalysis, which also adds lookback samples;
            // those samples are discarded when ResetSystem clears the queue.
            if (useLoadCell)
            {
                DataAnalysis();
                while (this.Contact)
                {
                    UpdateCell();
                    UpdatePressure();
                    DataAnalysis();
                    Switchboard.Heartbeat();
                    Task.Delay(500).Wait();
                }
            }
            else
            {
                var lastLoopPressure = double.PositiveInfinity;
                // Without the load cell, draining ends when loop pressure stops falling between
                // two readings 500 ms apart; the first comparison is made after the first wait.
                while (LoopPress - lastLoopPressure < 0)
                {
                    lastLoopPressure = LoopPress;
                    Switchboard.Heartbeat();
                    Task.Delay(500).Wait();
                    UpdatePressure();
                    Logger.Trace($"Draining, LoopPress: {LoopPress}, lastLoopPressure: {lastLoopPressure}");
                }
            }

            Logger.Trace("Draining complete");
            this.ResetSystem();
            Logger.Trace("Reset complete");
        }

        /// <summary>
        /// Acts only while the loop is not running; while it runs, the loop and its controllers set
        /// the pump.
        /// </summary>
        public void TurnPumpOff()
        {
            if (!MainLoopRunning)
            {
                Switchboard.TurnPumpOff();
            }
        }
        /// <summary>
        /// The argument is a load and is divided by JackArea; for example, 5000 with JackArea 2
        /// gives SetPoint 2500. Below contact the direction is always ascending; otherwise it is
        /// ascending only if the jack is below the new set point, so an equal pressure counts as
        /// descending.
        /// </summary>
        public void UpdateSetPoint(double setPoint, bool compression) // Change set pressure
        {
            Logger.Trace($"Updating Set point: {setPoint}.  MainLoopRunning: {MainLoopRunning}");
            if (!MainLoopRunning)
            {
                UpdateCell();
                UpdatePressure();
            }

            SetPoint = setPoint / Machine.JackArea;
            Compression = compression;
            if (JackPress < ContactMin)
            {
                Ascending = true;
            }
            else
            {
                if (JackPress < SetPoint)
                {
                    Ascending = true;
                }
                else
                {
                    Ascending = false;
                }
            }

            UpdateSpeedMaps();
            Overshoot = 0;
            StepBeginTime = DateTime.Now;

            if (Controlling)
            {
                SetPointChanged = true;
            }
        }
        /// <summary>
        /// When ascending the maps are read at the target pressure; when descending they are read
        /// at the current jack pressure. The controllers must already exist.
        /// </summary>
        private void UpdateSpeedMaps()
        {
            double referenceValue;
            if (Ascending) referenceValue = SetPoint;
            else referenceValue = JackPress;
            PlungMaxSpeed = GetValueFromMap(PlungMaxSpeedMap, referenceValue);
            PumpMinSpeed = GetValueFromMap(PumpMinSpeedMap, referenceValue);
            PlungerControl.MaxSpeed = PlungMaxSpeed;
            PumpControl.MinSpeed = PumpMinSpeed;
        }
        /// <summary>
        /// Returns the value from the map for the given pressure.  If the pressure falls between two values, linear interpolation will be used to calculate the output value.
        /// </summary>
        /// <param name="map">the multidimensional array that is used to determined max speed by pressure.</param>
        /// <param name="pressure">The pressure used to lookup speed in the chosen map.</param>
        /// <returns>Max speed to use based on the set point.</returns>
        public double GetValueFromMap(double[,] map, double pressure)
        {

            if (map[map.GetLength(0) - 1, 0] < pressure) // if pressure is larger than the max value
            {
                return map[map.GetLength(0) - 1, 1];
            }
            else
            {
                int i = 0;
                for (; i < map.GetLength(0) - 1; i++)
                {
                    if (map[i, 0] > pressure)
                    {
                        break;
                    }
                }
                if (i == 0) // if pressure is smaller than the smallest pressure specified in the config file
                {
                    return map[0, 1];
                }
                else
                {
                    return Interpolate(pressure, map[i - 1, 0], map[i, 0], map[i - 1, 1], map[i, 1]);
                }
            }
        }

        /// <summary>
        /// Value of the straight line through (dependent1, independent1) and (dependent2,
        /// independent2) at the given dependent value.
        /// </summary>
        private double Interpolate(double dependent, double dependent1, double dependent2, double independent1, double independent2)
        {
            double output = independent1 + (dependent - dependent1) * (independent2 - independent1) / (dependent2 - dependent1);
            return output;
        }

        public void UpdateReferenceCell()
        {
            UpdateSettleRange();
        }

        /// <summary>
        /// Replaces the machine and recomputes the bands. The controllers are rebuilt if any of
        /// them is null; otherwise the existing ones are updated in place with the new softness,
        /// speed and pressure values.
        /// </summary>
        public void UpdatedMachineParameters(MachineParameters paras)
        {
            Machine = paras;
            UpdateSettleRange();
            if (PlungerControl == null || PumpControl == null || ValveControl == null || PlungerResetControl == null) CreateControlWorkers();
            else
            {
                ContactMin = Machine.MaxSysPress * ContactMinFraction;
                PumpControl.UpdateSoftness(paras.PumpSoftness);
                PumpControl.UpdateMaxSpeed(paras.MaxPumpSpeed);
                Logger.Trace($"New Pump Max Speed: {PumpControl.MaxSpeed}");
                ValveControl.UpdateMachine(Machine.ValveSoftness, Machine.ValveBurstSoftness, Machine.MaxSysPress);
                PlungerControl.UpdateSoftness(paras.PlungerSoftness);
            }
        }

        /// <summary>
        /// Replaces all four controllers, each wired to the switchboard through delegates. The
        /// plunger's move callback targets the current position minus the given amount at full
        /// speed.
        /// </summary>
        public void CreateControlWorkers()
        {
            ContactMin = Machine.MaxSysPress * ContactMinFraction;
            PlungerControl = new ContinuousController(
                0, Switchboard.PlungMaxSpeed, Switchboard.PlungSpeedRes, Machine.PlungerSoftness, 1500,
                speed => Switchboard.PlungSetSpeed(speed),
                OvershootTampdown, setpoint => Switchboard.PlungMoveTo(Switchboard.PlungPos - setpoint, Switchboard.PlungMaxSpeed),
                PlungerGainPToGainIRatio, PlungerLowPressureGainIMultiplier, PlungerDifficultPressure,
                PlungerMinControlPressure, PlungerLowPressureDrawbackMoveBackRatio,
                PlungerLowPressureMoveNultiplierCoeffs, PlungerDescendingGainIMultiplier,
                PlungerTensionGainMultiplier, PlungerLowPressureControlError,
                PlungerMinIntegralEngagmentRange, PlungerMaxIntegralEngagmentRange,
                PlungerMinControlError);
            TimeSpan freezeIndicationTime = new TimeSpan(0, 0, 0, 0, 200);
            TimeSpan freezeTimeOutTime = new TimeSpan(0, 0, 0, 0, 500);
            if (ConfigurationVersion == "v1")
            {
                freezeIndicationTime = new TimeSpan(0, 0, 0, 0, 200);
                freezeTimeOutTime = new TimeSpan(0, 0, 0, 0, 500);
            }


            // The pump controller gets the switchboard's speed limits and resolution and sets the
            // pump speed through its callback.
            PumpControl = new ContinuousController(
                Switchboard.PumpMinSpeed, Switchboard.PumpMaxSpeed, Switchboard.PumpSpeedRes,
                Machine.PumpSoftness, 1500, speed => Switchboard.SetPumpSpeed(speed), 1
                , null);


            // The valve controller opens and closes only the system slow drain, and is given 50 ms
            // and 100 ms timings.
            ValveControl = new DiscreteController(
                Machine.ValveSoftness, Machine.ValveBurstSoftness, Machine.MaxSysPress, new TimeSpan(0, 0, 0, 0, 50), new TimeSpan(0, 0, 0, 0, 100),
                () => Switchboard.OpenSysSlowDrainValve(), () => Switchboard.CloseSysSlowDrainValve());

            // The resetter retracts at PlungMaxResetSpeed and reads the plunger position through
            // the last callback; its close-drains callback closes both system drains together.
            PlungerResetControl = new PlungerResetter(
                speed => Switchboard.SetPumpSpeed(speed), () => Switchboard.TurnPumpOff(),
                position => Switchboard.PlungRetract(position, Switchboard.PlungMaxResetSpeed), () => Switchboard.OpenJackFillValve(), () => Switchboard.CloseJackFillValve(),
                () => Switchboard.OpenJackDrainValve(), () => Switchboard.CloseJackDrainValve(), () => Switchboard.OpenSysFastDrainValve(),
                () => Switchboard.OpenSysSlowDrainValve(),
                () => { Switchboard.CloseSysSlowDrainValve(); Switchboard.CloseSysFastDrainValve(); },
                () => Switchboard.PlungStop(), speed => Switchboard.PlungSetSpeed(speed), () => Switchboard.PlungPos);
        }

        /// <summary>
        /// Band = min(MaxSysPress, ReferenceCapacity / JackArea) × fraction. For example,
        /// MaxSysPress 10000, capacity 10000, JackArea 2 and fraction 0.01 give min(10000, 5000) ×
        /// 0.01 = 50. With no machine or zero capacity the old bands are kept.
        /// </summary>
        public void UpdateSettleRange()
        {
            if (Machine != null && Switchboard.ReferenceCapacity != 0)
            {
                SettleRangePsi = Math.Min(Machine.MaxSysPress, Switchboard.ReferenceCapacity / Machine.JackArea) * SettleRangeFraction;
                SettleRangeReadingPsi = Math.Min(Machine.MaxSysPress, Switchboard.ReferenceCapacity / Machine.JackArea) * SettleRangeReadingFraction;
            }
        }
        public bool GetMovingStatus() => Switchboard.GetPlungerMovingStatus();
        public void Dispose()
        {
            if (Switchboard != null)
            {
                Switchboard.Dispose();
            }
        }

        /// <summary>
        /// Optionally applies a new machine first, then clears the lookback data held by the pump,
        /// plunger and valve controllers; the controllers must already exist.
        /// </summary>
        public void NewInstrument(MachineParameters newMachine = null)
        {
            if (newMachine != null) UpdatedMachineParameters(newMachine);
            PumpControl.ClearLookbackData();
            PlungerControl.ClearLookbackData();
            ValveControl.ClearLookbackData();
        }

        /// <summary>
        /// One scan's sample; both derivatives are per millisecond, as computed in DataAnalysis.
        /// </summary>
        public record LookbackData(DateTime TimeStamp, double JackPressure, double LoopPressure, double JackPressureDeriv, double LoopPressureDeriv) { }

        public enum AutomateState
        {
            CoarseControl,
            FineControl,
            ManualControl,
        }

        private enum ProgramState
        {
            UpdateData,
            Automate,
            Reset,
            FinishCycle,
        }

        public enum SoftnessTypes
        {
            PlungerSoftness,
            PumpSoftness,
            ValveSoftness,
            ValveBurstSoftness,
        }

        public void FlashLight()
        {
            Switchboard.FlashLight();
        }

        public void TurnLightOn()
        {
            Switchboard.HeartbeatReset();
            Switchboard.TurnLightOn();
        }
        public void TurnLightOff()
        {
            Switchboard.HeartbeatReset();
            Switchboard.TurnLightOff();
        }

        /// <summary>
        /// A position within 1% of RetractToPos counts as retracted; for 0.125 that is strictly
        /// between 0.12375 and 0.12625. A plunger in motion also counts.
        /// </summary>
        public bool PlungerAlreadyRetractedOrMoving()
        {
            double currentPos = Switchboard.PlungPos;
            double margin = 0.01;
            return (currentPos > RetractToPos * (1 - margin) && currentPos < RetractToPos * (1 + margin)) || Switchboard.GetPlungerMovingStatus();
        }
        /// <summary>
        /// The pump is turned off only if the loop is not running, per TurnPumpOff. The plunger
        /// controller is stopped, and Automate then idles in ManualControl.
        /// </summary>
        public void EngageManualControl()
        {
            TurnPumpOff();
            PlungerControl.Stop();
            CurrentAutomateState = AutomateState.ManualControl;
        }
        /// <summary>
        /// Restores the state assigned before the latest change; engaging manual control twice
        /// makes that ManualControl itself. NewControlState is left as it is, so entry actions run
        /// only if it was already true.
        /// </summary>
        public void DisengageManualControl()
        {
            TurnPumpOff();
            PlungerControl.Stop();
            CurrentAutomateState = PreviousAutomateState;
        }
    }
}
