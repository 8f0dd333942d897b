/*
 * Builds and owns the hardware of one test rig from three connection strings: a stepper driver, a
 * ProOpen IO module and a Fuji VFD. These are wrapped into a plunger, a loop pressure sensor, a
 * pump, position and tank sensors, and four shutoff valves. Reference load-cell meters come from
 * an observable collection held with the caller; each change re-validates meter types, rebuilds
 * Connections and re-subscribes FatalError, which the IO module, stepper driver and meters all
 * feed into one event. GetStandardReadingsAsync reads references and UUT channels one physical
 * meter at a time, and the tare and pound properties work on those cached readings.
 * SetLimitSwitchs spreads a force setpoint over the meters and sets a map-corrected pressure trip.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

using GeneralEventArg;

using VFDs;

using IOModules;
using StepperDrivers;
using Components;
using Meters;

using NLog;
using System.Threading.Tasks;
using System.Linq;
using Parameters;

namespace Switchboard
{
    public class Switchboardv2 : ISwitchboard
    {
        /// <summary>
        /// Rows of (pressure, correction) pairs with column 0 ascending, read by GetValueFromMap
        /// when the pressure trip is set.
        /// </summary>
        private double[,] PressureTripMap;

        #region static
        static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        #endregion
        #region Components
        readonly IPlunger Plunger;
        readonly IPressureSensor LoopPressSensor;
        readonly IPumpContinuous Pump;
        readonly ISensor PlungerCloseSensor;
        readonly ISensor PlungerOpenSensor;
        readonly IShutoffValve JackDrainValve;
        readonly IShutoffValve JackFillValve;
        readonly IShutoffValve SysSlowDrainValve;
        readonly IShutoffValve SysFastDrainValve;

        readonly IStepperDriver StepperDriver1;
        readonly IIOModule IOModule1;
        readonly IVFD VFD1;

        readonly ISensor TankLevelLowSensor;
        #endregion

        #region Component Addresses


        /// <summary>
        /// Each address is "module,pin" on IOModule1. The pump enable pin and the heartbeat lists
        /// are parsed from these same strings.
        /// </summary>
        readonly string PumpEnableAddress = "1,5";
        readonly string JackDrainValveAddress = "1,4";
        readonly string JackFillValveAddress = "1,3";
        readonly string SysSlowDrainValveAddress = "1,2";
        readonly string SysFastDrainValveAddress = "1,1";


        /// <summary>
        /// Both lists are handed as they are to IOModule1.HeartbeatReset. The on-list stays empty.
        /// The constructor fills the off-list with the pump enable and three valve pins; the fast
        /// drain valve is not among them.
        /// </summary>
        readonly List<int[]> PinsTurnedOnByHeartbeat = new List<int[]>();
        readonly List<int[]> PinsTurnedOffByHeartbeat = new List<int[]>();
        #endregion


        #region ISwitchboard Interface Implementation

        #region Properties

        #region Computed Values
        /// <summary>
        /// True once at least one reference is attached and both the stepper driver and the IO
        /// module exist.
        /// </summary>
        public bool ReadyToRun
        {
            get
            {
                if (References.Count != 0 && StepperDriver1 != null && IOModule1 != null)
                    return true;
                else
                    return false;
            }
        }

        /// <summary>
        /// Each entry pairs a meter with its load-cell parameters; the meter may be one channel
        /// (MeterChannel) of a shared multi-channel meter. The list order sets the order of
        /// readings and tares.
        /// </summary>
        private ObservableCollection<(IMeters, LoadCellParameters)> References;
        public double ReferenceCapacity { get => References.Select(x => x.Item2.Capacity).Sum(); }

        #endregion

        #region Plunger
        public double PlungPos { get => Plunger.Position; }

        public double PlungSpeedRes { get => Plunger.SpeedRes; }

        public double PlungSpeed { get => Plunger.Speed; }

        public double PlungMaxSpeed { get => Plunger.MaxSpeed; }

        public double PlungLowPressureRetractSpeed { get => Plunger.MaxLowPressureRetractSpeed; }
        #endregion

        #region Pump
        public double PumpSpeed { get => Pump.Speed; }

        public double PlungMaxResetSpeed { get => Plunger.ResetSpeed; }

        private List<double> _ReferenceTares = new List<double>();
        /// <summary>
        /// Set by callers. CurrentStandardReadingsLbs subtracts entry x from reading x, so its
        /// order must match References.
        /// </summary>
        public List<double> ReferenceTares { get { return _ReferenceTares; } set { _ReferenceTares = value; } }
        #endregion

        #region Pressure Sensor
        public double PumpSpeedRes { get => Pump.SpeedRes; }

        public double PumpMaxSpeed { get => Pump.MaxSpeed; }

        public double PumpMinSpeed { get => Pump.MinSpeed; }
        #endregion

        #region Meters

        public double LoopPress { get => LoopPressSensor.Pressure; }

        public double CurrentTotalStandardReadingLbs
        {
            // Sums the tared pound values, so it throws, as CurrentStandardReadings does, when no
            // reference is attached.
            get { return CurrentStandardReadingsLbs.Select(x => x.Item2).ToList().Sum(); }
        }

        public List<(IMeters, double)> CurrentStandardReadingsLbs
        {
            get
            {
                List<(IMeters, double)> holdList = new List<(IMeters, double)>();
                for (int x = 0; x < CurrentStandardReadings.Count; x++)
                {
                    // Reading x minus tare x is converted with that cell's own parameters; for
                    // example, reading 1.2 with tare 0.2 converts 1.0. This works on the readings
                    // cached by the last GetStandardReadingsAsync, not on fresh ones.
                    holdList.Add((CurrentStandardReadings[x].Item1, ParameterCalculations.ConvertToLbs(CurrentStandardReadings[x].Item2 - ReferenceTares[x], CurrentStandardReadings[x].Item3)));
                }
                return holdList;
            }
        }

        private List<(IMeters, double, LoadCellParameters)> _CurrentStandardReadings = new List<(IMeters, double, LoadCellParameters)>();
        public List<(IMeters, double, LoadCellParameters)> CurrentStandardReadings
        {
            get
            {
                if (References.Count == 0)
                    throw new ApplicationException("No References Attached");
                return _CurrentStandardReadings;
            }
            private set { _CurrentStandardReadings = value; }
        }

        /// <summary>
        /// Replaced on each GetStandardReadingsAsync call with one (channel, value) per UUT read.
        /// </summary>
        public List<(MeterChannel, double)> CurrentReadingsForUUTsForSwitchboardToRead { get; set; }
        #endregion

        #region Switches

        /// <summary>
        /// returns the current output high state of plunger close sensor
        /// </summary>
        public bool PlungCloseSensor { get => PlungerCloseSensor.State; }

        /// <summary>
        /// returns the current state of the plunger open sensor
        /// </summary>
        public bool PlungOpenSensor { get => PlungerOpenSensor.State; }

        /// <summary>
        /// Inverted: true when the sensor's State is false.
        /// </summary>
        public bool TankLowLevelState { get => !TankLevelLowSensor.State; }
        #endregion

        #region Valves/Lights
        public bool SysSlowDrainValveState { get => SysSlowDrainValve.State; }
        #endregion

        /// <summary>
        /// UUT channels with the unit each is read in. A UUT is read only when some reference
        /// channel shares its physical meter, because reads are made per reference meter.
        /// </summary>
        public List<(MeterChannel, string)> UUTsForSwitchboardToRead { get; set; } = new List<(MeterChannel, string)>();

        /// <summary>
        /// Holds the stepper, IO module and VFD names first, then one name per reference, as
        /// UpdateReferences keeps it.
        /// </summary>
        public List<string> Connections { get; private set; }


        #endregion

        #region Methods

        /// <summary>
        /// Reads every reference once per call, grouping channels on the same physical meter into a
        /// single request. It then caches the results for the tare and pound properties.
        /// </summary>
        public async Task<(List<(IMeters, double)> StandardReadings, List<(MeterChannel, double)> UUTReadings)> GetStandardReadingsAsync()
        {
            if (References.Count == 0)
                throw new ApplicationException("No References Attached");

            List<(IMeters, double)> standardReadings = new List<(IMeters, double)>();
            List<(IMeters, double, LoadCellParameters)> standardReadingsCells = new List<(IMeters, double, LoadCellParameters)>();
            List<(MeterChannel, double)> uutReadings = new List<(MeterChannel, double)>();

            // Indices already covered by a shared-meter read, so the outer loop skips them.
            List<int> referencesRead = new List<int>();

            for (int i = 0; i < References.Count; i++)
            {
                if (referencesRead.Contains(i))
                {
                    continue;
                }
                List<(IMeters, double)> standardReadingTempList = new List<(IMeters, double)>();
                List<(IMeters, double, LoadCellParameters)> standardReadingsCellsTempList = new List<(IMeters, double, LoadCellParameters)>();
                List<(MeterChannel, double)> uutReadingsTempList = new List<(MeterChannel, double)>();

                // A reference that is not a MeterChannel is read alone. Otherwise, every reference
                // and UUT on its meter is read together.
                if (References[i].Item1.GetType() != typeof(MeterChannel))
                {
                    try
                    {
                        // A standalone meter gets one empty unit and channel 0, and the first
                        // value is used. A meter that gives no reading fails the pass.
                        double reading = (await References[i].Item1.ReadNetValueAsync(new List<string> { "" }, new List<int> { 0 }))[0];
                        standardReadingTempList.Add((References[i].Item1, reading));
                        standardReadingsCellsTempList.Add((References[i].Item1, reading, References[i].Item2));
                        referencesRead.Add(i);

                    }
                    catch (NullReferenceException e)
                    {
                        throw new System.IO.IOException("No reading from reference meter " + References[i].Item1.ConnectionName, e);
                    }
                }
                else
                {
                    List<int> referencesToRead = new List<int>();
                    List<int> uutsToRead = new List<int>();
                    for (int j = 0; j < References.Count; j++)
                    {
                        // Matches by the underlying meter object. A non-channel reference gives
                        // null through ?. and never matches. Index i matches itself, so it is
                        // recorded as read too.
                        if ((References[i].Item1 as MeterChannel).meter == (References[j].Item1 as MeterChannel)?.meter)
                        {
                            referencesRead.Add(j);
                            referencesToRead.Add(j);
                        }
                    }
                    for (int j = 0; j < UUTsForSwitchboardToRead.Count; j++)
                    {
                        if ((References[i].Item1 as MeterChannel).meter == (UUTsForSwitchboardToRead[j].Item1 as MeterChannel).meter)
                        {
                            uutsToRead.Add(j);
                        }
                    }

                    // Units and channels are built in the same order, references first and then
                    // UUTs. For example, references on channels 1 and 3 and a UUT on channel 2
                    // read in "lbf" give units ["", "", "lbf"] and channels [1, 3, 2].
                    List<string> units = new List<string>();
                    foreach (int reference in referencesToRead)
                        units.Add("");
                    foreach (int uut in uutsToRead)
                        units.Add(UUTsForSwitchboardToRead[uut].Item2);

                    List<int> channels = new List<int>();
                    foreach (int reference in referencesToRead)
                        channels.Add((References[reference].Item1 as MeterChannel).Channel);
                    foreach (int uut in uutsToRead)
                        channels.Add((UUTsForSwitchboardToRead[uut].Item1 as MeterChannel).Channel);

                    List<double> readings = await (References[i].Item1 as MeterChannel).meter.ReadNetValueAsync(units, channels);

                    // Results come back in request order. The first referencesToRead.Count values
                    // belong to references, and the rest, offset by that count, belong to UUTs; in
                    // the example above, readings[2] is the UUT.
                    for (int j = 0; j < referencesToRead.Count; j++)
                    {
                        standardReadingTempList.Add((References[referencesToRead[j]].Item1, readings[j]));
                        standardReadingsCellsTempList.Add((References[referencesToRead[j]].Item1, readings[j], References[referencesToRead[j]].Item2));
                    }

                    for (int j = referencesToRead.Count; j < readings.Count; j++)
                    {
                        uutReadingsTempList.Add((UUTsForSwitchboardToRead[uutsToRead[j - referencesToRead.Count]].Item1, readings[j]));
                    }
                }

                // Pads tares with zero to one per reference, without dropping existing tares, so
                // CurrentStandardReadingsLbs has a tare for every reading of this pass.
                while (ReferenceTares.Count < References.Count)
                    ReferenceTares.Add(0.0);

                standardReadingTempList.ForEach(x => standardReadings.Add(x));
                standardReadingsCellsTempList.ForEach(x => standardReadingsCells.Add(x));
                uutReadingsTempList.ForEach(x => uutReadings.Add(x));
            }

            // Readings are put in reference order, so each lines up with its tare.
            List<IMeters> referenceMeters = References.Select(x => x.Item1).ToList();
            standardReadings = standardReadings.OrderBy(x => referenceMeters.IndexOf(x.Item1)).ToList();
            standardReadingsCells = standardReadingsCells.OrderBy(x => referenceMeters.IndexOf(x.Item1)).ToList();
            // The cached lists are replaced only here, after every meter has been read, so an
            // exception earlier leaves the previous readings in place.
            CurrentReadingsForUUTsForSwitchboardToRead = uutReadings;
            CurrentStandardReadings = standardReadingsCells;

            return (standardReadings, uutReadings);

        }

        /// <summary>
        /// Gets the current reading from the standards. Also updates the local list of readings to use.
        /// </summary>
        /// <returns></returns>
        public double GetCurrentTotalStandardReadingLbs()
        {
            try
            {
                // Runs the async read on the thread pool and blocks until it ends, so its awaits
                // do not need the blocked caller's synchronization context. The AggregateException
                // is unwrapped, so callers see the inner exception.
                Task.Run(() => GetStandardReadingsAsync()).Wait();

            }
            catch (AggregateException e)
            {
                throw e.InnerException;
            }
            return CurrentTotalStandardReadingLbs;

        }

        public void UpdateReferences(object sender, NotifyCollectionChangedEventArgs e)
        {
            //This method reconfigure the switchboard connection list and adds event handles to the references
            //It also verifies that no invalid reference types are attempted to be added. This should never be the case,
            //since the accepted reference types should be determined in the references settings file in the program.

            foreach ((IMeters, LoadCellParameters) item in References)
            {
                // A MeterChannel is checked by the type of the meter behind it.
                Type referenceType = item.Item1.GetType();
                if (referenceType == typeof(MeterChannel))
                    referenceType = (item.Item1 as MeterChannel).meter.GetType();
                // Single throws InvalidOperationException if the meter type has no entry, or more
                // than one, in MeterTypes.TypeList. An Item3 of false rejects the type as a
                // reference.
                if (!MeterTypes.TypeList.Single(y => y.Item1 == referenceType).Item3)
                {
                    //This is just a sanity check and should not ever throw a program failure if the meters are configured properly
                    throw new ArgumentException("Invalid Reference Meter");
                }
            }
            // Keeps only the first three connection names (stepper, IO module and VFD) before adding
            // the references again, so repeated changes don't pile up duplicate names.
            while (Connections.Count > 3)
                Connections.RemoveAt(Connections.Count - 1);
            // Each meter is subscribed once, and a removed meter no longer.
            if (e.OldItems != null)
                foreach ((IMeters, LoadCellParameters) meter in e.OldItems)
                    meter.Item1.FatalError -= FatalErrorHandle;
            foreach ((IMeters, LoadCellParameters) meter in References)
            {
                meter.Item1.FatalError -= FatalErrorHandle;
                meter.Item1.FatalError += FatalErrorHandle;
                Connections.Add(meter.Item1.ConnectionName);
            }


        }
        #region Events

        public event EventHandler<GeneralEventArgs> FatalError;

        #endregion
        
        public List<double> UpdatePressureSensorCalibration(double zeroReading, double secondPressure, double secondReading)
        {
            return LoopPressSensor.UpdateCalibration(zeroReading, secondPressure, secondReading);
        }

        #endregion

        #region Event Handler
        /// <summary>
        /// Re-raises the event with the original sender, so listeners can tell which device failed.
        /// </summary>
        private void FatalErrorHandle(object sender, GeneralEventArgs e)
        {
            if (FatalError != null)
                FatalError(sender, e);
        }

        #endregion


        #endregion

        #region Constructors
        /// <summary>
        /// The connections list must hold, in order: stepper, IO module, VFD. If any step fails,
        /// the stepper, IO module and VFD created so far are disposed, and the failure is rethrown as an
        /// ApplicationException carrying only the message.
        /// </summary>
        public Switchboardv2(List<double> pressSensCoeffs, double[,] pressureTripCorrectionMap, double stepperRatio, double plungerRange, double pumpRatio, ref ObservableCollection<(IMeters, LoadCellParameters)> refs, List<string> connections = null)
        {
            try
            {
                // With the default null connections list, indexing throws at once and surfaces as
                // the catch's ApplicationException.
                List<string> connectionNames = new List<string>();

                StepperDriver1 = new ADStepper("", connections[0]);
                connectionNames.Add(StepperDriver1.ConnectionName);


                IOModule1 = new ProOpen(connections[1]);
                connectionNames.Add(IOModule1.ConnectionName);

                VFD1 = new VFDs.FujiMiniVFD(connections[2]);
                connectionNames.Add(VFD1.ConnectionName);

                // The plunger, sensors and valves share the three devices, so the devices must be
                // built first. StepperPlunger, for one, stops the driver and loads its motion
                // settings here.
                Plunger = new StepperPlunger(StepperDriver1, 1, stepperRatio, plungerRange);
                LoopPressSensor = new ProOpenPressureSensor(IOModule1, pressSensCoeffs, 2, 1);
                // The pump gets both the VFD and the IO module, plus the enable pin parsed from
                // PumpEnableAddress; for example, "1,5" becomes {1, 5}.
                Pump = new FujiVFDPump(new object[] { VFD1, IOModule1 }, pumpRatio, new int[] { Convert.ToInt32(PumpEnableAddress.Split(',')[0]), Convert.ToInt32(PumpEnableAddress.Split(',')[1]) });
                PlungerCloseSensor = new StepperSensor(StepperDriver1, 2);
                PlungerOpenSensor = new StepperSensor(StepperDriver1, 1);
                TankLevelLowSensor = new ProOpenSensor(IOModule1, 2, 2);

                JackDrainValve = new ProOpenShutoffValve(IOModule1, JackDrainValveAddress, false);
                JackFillValve = new ProOpenShutoffValve(IOModule1, JackFillValveAddress, true);
                SysSlowDrainValve = new ProOpenShutoffValve(IOModule1, SysSlowDrainValveAddress, false);
                SysFastDrainValve = new ProOpenShutoffValve(IOModule1, SysFastDrainValveAddress, false);

                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(PumpEnableAddress.Split(',')[0]), Convert.ToInt32(PumpEnableAddress.Split(',')[1]) });
                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(JackFillValveAddress.Split(',')[0]), Convert.ToInt32(JackFillValveAddress.Split(',')[1]) });
                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(JackDrainValveAddress.Split(',')[0]), Convert.ToInt32(JackDrainValveAddress.Split(',')[1]) });
                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(SysSlowDrainValveAddress.Split(',')[0]), Convert.ToInt32(SysSlowDrainValveAddress.Split(',')[1]) });
                // Armed once the pin lists are filled.
                HeartbeatReset();

                Connections = connectionNames;
                // The caller's collection itself is stored, so later additions and removals reach
                // this board through CollectionChanged.
                References = refs;
                refs.CollectionChanged += UpdateReferences;


                // Only IO module and stepper driver errors are hooked here; reference meters are
                // hooked in UpdateReferences.
                IOModule1.FatalError += FatalErrorHandle;
                StepperDriver1.FatalError += FatalErrorHandle;

                PressureTripMap = pressureTripCorrectionMap;
            }
            catch (Exception ex)
            {
                if (StepperDriver1 != null)
                {
                    StepperDriver1.Dispose();
                }
                if (IOModule1 != null)
                {
                    IOModule1.Dispose();
                }
                if (VFD1 != null)
                    VFD1.Dispose();

                throw new ApplicationException(ex.Message);
            }
        }
        #endregion

        #region Actuators

        #region Plunger

        public bool PlungSetSpeed(double speed) => Plunger.SetSpeed(speed);

        public bool GetPlungerMovingStatus() => Plunger.GetMovingStatus();

        public bool PlungStop() => Plunger.Stop();

        public bool PlungZero(double position) => Plunger.Zero(position);

        public void PlungRetract(double position, double speed) => Plunger.Retract(position, speed);

        public void PlungMoveTo(double position, double speed) => Plunger.MoveTo(position, speed);

        #endregion

        #region Valves

        public bool OpenJackDrainValve() => JackDrainValve.Open();

        public bool CloseJackDrainValve() => JackDrainValve.Close();

        public bool OpenJackFillValve() => JackFillValve.Open();

        public bool CloseJackFillValve() => JackFillValve.Close();

        public bool OpenSysSlowDrainValve() => SysSlowDrainValve.Open();

        public bool CloseSysSlowDrainValve() => SysSlowDrainValve.Close();

        public bool OpenSysFastDrainValve() => SysFastDrainValve.Open();

        public bool CloseSysFastDrainValve() => SysFastDrainValve.Close();

        #endregion

        #region Pump

        public void TurnPumpOff() => Pump.Stop();


        public void SetPumpSpeed(double speed) => Pump.SetSpeed(speed);

        #endregion

        #region Light

        public void TurnLightOn() { }

        public void TurnLightOff() { }

        public void FlashLight() { }

        #endregion

        #region Setting Limits

        public void SetLimitSwitchs(double setpoint, double resetPoint, double jackArea)
        {
            foreach ((IMeters, LoadCellParameters) reference in References)
            {
                // Each reference gets an equal share of the force setpoint, converted through its
                // own parameters. For example, setpoint 1000 with two references gives 500 per
                // cell. A negative converted setpoint sets direction false, and switches 1 and 2
                // get identical values.
                double convertedSetpoint = ParameterCalculations.ConvertToMVV(setpoint / References.Count(), reference.Item2);
                double convertedResetpoint = ParameterCalculations.ConvertToMVV(resetPoint / References.Count(), reference.Item2);
                bool direction;
                if (convertedSetpoint < 0)
                    direction = false;
                else
                    direction = true;
                reference.Item1.SetLimitSwitch(1, 1, convertedSetpoint, convertedResetpoint, false, direction);
                reference.Item1.SetLimitSwitch(2, 1, convertedSetpoint, convertedResetpoint, false, direction);
            }
            // Pressure is force over jack area, then raised by the map's correction. For example,
            // 1000 over area 2 gives 500, and rows (0, 5) and (1000, 15) add 10, for a trip of
            // 510.
            double pressureSetpoint = setpoint / jackArea;

            pressureSetpoint += GetValueFromMap(PressureTripMap, pressureSetpoint);

            ((IOModule1) as ProOpen).SetPressureTrip(pressureSetpoint);
        }

        #endregion

        #region Meters

        /// <summary>
        /// Tells the switchboard to tare (zero) the standards
        /// </summary>
        public void TareStandards()
        {
            // Tares each meter on the device itself. ReferenceTares, which the pound values
            // subtract, is separate and is not changed.
            foreach ((IMeters, LoadCellParameters) x in References)
            {
                x.Item1.Tare();
            }
        }
        #endregion

        #region IO Module
        public void SetReferenceMeterForRun()
        {
            foreach ((IMeters, LoadCellParameters) x in References)
            {
                x.Item1.SetSettingsForRun();
            }
        }

        public void RestoreReferenceMeterSettings()
        {
            foreach ((IMeters, LoadCellParameters) x in References)
            {
                x.Item1.RestoreSettings();
            }
        }

        /// <summary>
        /// Heartbeat forwards to the IO module. HeartbeatReset re-sends the pin lists built in the
        /// constructor.
        /// </summary>
        public void Heartbeat()        => IOModule1.Heartbeat();
        public void HeartbeatReset()        => IOModule1.HeartbeatReset(PinsTurnedOffByHeartbeat, PinsTurnedOnByHeartbeat);
        #endregion

        #endregion

        #region pressureCorrection
        /// <summary>
        /// Returns the correction for a pressure. Above the last row it is the last correction; at
        /// or below the first row it is the first correction; between rows it is interpolated
        /// linearly. Column 0 must be strictly ascending, since equal neighbours could divide by
        /// zero. An empty map throws on the first index.
        /// </summary>
        public double GetValueFromMap(double[,] map, double pressure)
        {
            if (map[map.GetLength(0) - 1, 0] < pressure)
            {
                return map[map.GetLength(0) - 1, 1];
            }
            else
            {
                int i = 0;
                // Stops at the first row above the pressure. Without a break, i ends on the last
                // row, which the outer check ensures is at or above the pressure.
                for (; i < map.GetLength(0) - 1; i++)
                {
                    if (map[i, 0] > pressure)
                    {
                        break;
                    }
                }
                if (i == 0)
                {
                    return map[0, 1];
                }
                else
                {
                    return Interpolate(pressure, map[i - 1, 0], map[i, 0], map[i - 1, 1], map[i, 1]);
                }
            }
        }

        private double Interpolate(double dependent, double dependent1, double dependent2, double independent1, double independent2)
        {
            // Straight-line interpolation: the value at dependent on the line through (dependent1,
            // independent1) and (dependent2, independent2). For example, 500 between (0, 5) and
            // (1000, 15) gives 10.
            double hold = independent1 + (dependent - dependent1) * (independent2 - independent1) / (dependent2 - dependent1);
            return hold;
        }

        #endregion

        /// <summary>
        /// Releases the devices and each reference meter, though the collection belongs to the
        /// caller. The collection and error handlers are detached first, so a meter being disposed
        /// no longer raises FatalError into this board.
        /// </summary>
        public void Dispose()
        {
            if (StepperDriver1 != null)
            {
                StepperDriver1.Dispose();
            }
            if (IOModule1 != null)
            {
                IOModule1.Dispose();
            }
            if(References != null)
            {
                References.CollectionChanged -= UpdateReferences;
                foreach((IMeters, LoadCellParameters) item in References)
                {
                    item.Item1.FatalError -= FatalErrorHandle;
                    item.Item1.Dispose();
                }
            }
            if (VFD1 != null)
                VFD1.Dispose();
        }

    }
}
