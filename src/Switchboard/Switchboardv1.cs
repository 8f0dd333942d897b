/*
 * Builds and owns the rig's hardware: a stepper driver, an IO module and a VFD, and from them a
 * plunger, a loop pressure sensor, a pump, three sensors and four shutoff valves, all exposed
 * through ISwitchboard. Reference meters arrive as a shared observable collection, and
 * UpdateReferences keeps their FatalError hookups and connection names in step with it. Fatal
 * errors from the IO module, the stepper driver and the reference meters all reach callers through
 * one FatalError event. GetStandardReadingsAsync reads the references and any UUT channels on the
 * same meters, then stores the results. The pound-based properties convert those stored results
 * against ReferenceTares, and Dispose releases the drivers and the reference meters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Components;
using GeneralEventArg;
using IOModules;
using Meters;
using NLog;
using Parameters;
using StepperDrivers;
using VFDs;



namespace Switchboard
{    //only to be used when VNMC hardware version is 1.0
    public class Switchboardv1 : ISwitchboard
    {
        /// <summary>
        /// True only when at least one reference is attached and both the stepper driver and the IO
        /// module exist; the VFD and the other devices are not checked.
        /// </summary>
        public bool ReadyToRun
        {
            get
            {
                if (References.Count == 0 || StepperDriver1 is null || IOModule1 is null)
                    return false;
                return true;
            }
        }
        /// <summary>
        /// Sums the Capacity of every attached load cell's parameters, giving 0 when no references
        /// are attached.
        /// </summary>
        public double ReferenceCapacity => References.Select(x => x.Item2.Capacity).Sum(); //T

        public double PlungPos => Plunger.Position; //in

        public double PlungSpeedRes => Plunger.SpeedRes; //in/s
        public double PlungSpeed => Plunger.Speed; //in/s
        public double PlungMaxSpeed => Plunger.MaxSpeed; //^
        public double PlungLowPressureRetractSpeed => Plunger.MaxLowPressureRetractSpeed;
        public double PumpSpeed => Pump.Speed; //rpm
        public double PlungMaxResetSpeed => Plunger.ResetSpeed; //^

        public double PumpSpeedRes => Pump.SpeedRes; //rpm
        public double PumpMaxSpeed => Pump.MaxSpeed; //^
        public double PumpMinSpeed => Pump.MinSpeed; //^

        /// <summary>
        /// Holds one tare per reference, indexed in References order. GetStandardReadingsAsync pads
        /// it with zeros until it is as long as References. CurrentStandardReadingsLbs subtracts
        /// entry x from stored reading x.
        /// </summary>
        private List<double> _ReferenceTares = new List<double>();
        public List<double> ReferenceTares
        {
            get
            { return _ReferenceTares; }
            set
            { _ReferenceTares = value; }
        }

        public double LoopPress //psi
        {
            get
            {
                return LoopPressSensor.Pressure;
            }
        }
        /// <summary>
        /// Throws ApplicationException, through CurrentStandardReadings, when no reference is
        /// attached.
        /// </summary>
        public double CurrentTotalStandardReadingLbs => CurrentStandardReadingsLbs.Select(x => x.Item2).ToList().Sum();

        public List<(IMeters, double)> CurrentStandardReadingsLbs
        {
            get
            {
                List<(IMeters, double)> readingsLBS = new List<(IMeters, double)>();
                // Index x pairs reading x with tare x, which holds because
                // GetStandardReadingsAsync sorts the stored readings into References order. For
                // example, a reading of 1.2 with a tare of 0.2 becomes ConvertToLbs(1.0, that
                // cell's parameters).
                for (int x = 0; x < CurrentStandardReadings.Count; x++)
                {
                    readingsLBS.Add((CurrentStandardReadings[x].Item1, ParameterCalculations.ConvertToLbs(CurrentStandardReadings[x].Item2 - ReferenceTares[x], CurrentStandardReadings[x].Item3)));
                }
                return readingsLBS;
            }
        }


        private List<(IMeters, double, LoadCellParameters)> _CurrentStandardReadings = new List<(IMeters, double, LoadCellParameters)>();

        /// <summary>
        /// Returns the list stored by the last GetStandardReadingsAsync pass without reading the
        /// meters again. It throws once References is empty, even if an older list is still held.
        /// </summary>
        public List<(IMeters, double, LoadCellParameters)> CurrentStandardReadings
        {
            get
            {
                if (References.Count == 0)
                    throw new ApplicationException("No References Attached");
                return _CurrentStandardReadings;
            }
            private set
            {
                _CurrentStandardReadings = value;
            }
        }
        /// <summary>
        /// Set at the end of each GetStandardReadingsAsync pass and null before the first one.
        /// </summary>
        public List<(MeterChannel, double)> CurrentReadingsForUUTsForSwitchboardToRead { get; set; }
        /// <summary>
        /// Each entry pairs a channel with the unit string sent to its meter. An entry is read only
        /// when its meter is also the meter of a MeterChannel reference.
        /// </summary>
        public List<(MeterChannel, string)> UUTsForSwitchboardToRead { get; set; } = new List<(MeterChannel, string)>();
        public bool PlungCloseSensor => PlungerCloseSensor.State; //true activated
        public bool PlungOpenSensor => PlungerOpenSensor.State; //true activated

        public bool TankLowLevelState => !TankLevelLowSensor.State;//Sensor is an NC sensor

        public bool SysSlowDrainValveState => SysSlowDrainValve.State;

        public List<string> Connections { get; private set; }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private readonly IPlunger Plunger;
        private readonly IPressureSensor LoopPressSensor;
        private readonly IPumpContinuous Pump;
        private readonly ISensor PlungerCloseSensor;
        private readonly ISensor PlungerOpenSensor;
        private readonly IShutoffValve JackDrainValve;
        private readonly IShutoffValve JackFillValve;
        private readonly IShutoffValve SysSlowDrainValve;
        private readonly IShutoffValve SysFastDrainValve;
        private readonly IStepperDriver StepperDriver1;
        private readonly IIOModule IOModule1;
        private readonly IVFD VFD1;
        private readonly ISensor TankLevelLowSensor;
        /// <summary>
        /// Each address is a "module,pin" pair that the constructor splits on the comma and parses,
        /// so "1,6" becomes {1, 6}.
        /// </summary>
        private readonly string PumpEnableAddress = "1,6";
        private readonly string JackDrainValveAddress = "1,4";
        private readonly string JackFillValveAddress = "1,3";
        private readonly string SysSlowDrainValveAddress = "1,2";
        private readonly string SysFastDrainValveAddress = "1,1";
        /// <summary>
        /// Nothing is ever added to PinsTurnedOnByHeartbeat, so HeartbeatReset passes it empty.
        /// </summary>
        readonly List<int[]> PinsTurnedOnByHeartbeat = new List<int[]> { };
        readonly List<int[]> PinsTurnedOffByHeartbeat = new List<int[]> { };
        /// <summary>
        /// Same instance as the caller's collection, passed by ref, so changes the caller makes
        /// raise UpdateReferences here.
        /// </summary>
        ObservableCollection<(IMeters, LoadCellParameters)> References;

        /// <summary>
        /// connections[0], [1] and [2] go to the stepper driver, the IO module and the VFD in that
        /// order, and their three names begin Connections. Any failure disposes the drivers already
        /// made and rethrows as ApplicationException with the same message.
        /// </summary>
        public Switchboardv1(List<double> pressSensCoeffs, double stepperRatio, double plungerRange, double pumpRatio, ref ObservableCollection<(IMeters, LoadCellParameters)> refs, List<string> connections = null)
        {
            try
            {
                List<string> connectionNames = new List<string> { };

                StepperDriver1 = new ADStepper("", connections[0]);
                connectionNames.Add(StepperDriver1.ConnectionName);
                IOModule1 = new ProOpen(connections[1]);
                connectionNames.Add(IOModule1.ConnectionName);
                VFD1 = new FujiMiniVFD(connections[2]);
                connectionNames.Add(VFD1.ConnectionName);

                //Device Setup
                Plunger = new StepperPlunger(StepperDriver1, 1, stepperRatio, plungerRange);
                // The pressure sensor reads through the stepper driver on input 0, with
                // pressSensCoeffs as its calibration.
                LoopPressSensor = new StepperPressureSensor(StepperDriver1, pressSensCoeffs, 0);
                // The pump gets both the VFD and the IO module, and its enable pin is
                // PumpEnableAddress parsed into {1, 6}.
                Pump = new FujiVFDPump(new object[] { VFD1, IOModule1 }, pumpRatio, new int[] { Convert.ToInt32(PumpEnableAddress.Split(',')[0]), Convert.ToInt32(PumpEnableAddress.Split(',')[1]) }); //VFD must be initialized before this section

                //Required Sensors
                PlungerCloseSensor = new StepperSensor(StepperDriver1, 2);
                // The open, close and tank-level sensors are inputs 1, 2 and 3 of the same stepper
                // driver.
                PlungerOpenSensor = new StepperSensor(StepperDriver1, 1);
                TankLevelLowSensor = new StepperSensor(StepperDriver1, 3);

                //Valves
                JackDrainValve = new ProOpenShutoffValve(IOModule1, JackDrainValveAddress, false);
                // The other three valves pass false for this argument.
                JackFillValve = new ProOpenShutoffValve(IOModule1, JackFillValveAddress, true);//set failsafe to true, valve is closed when unpowered
                SysSlowDrainValve = new ProOpenShutoffValve(IOModule1, SysSlowDrainValveAddress, false);
                SysFastDrainValve = new ProOpenShutoffValve(IOModule1, SysFastDrainValveAddress, false);

                //devices turned off by a heartbeat stop
                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(PumpEnableAddress.Split(',')[0]), Convert.ToInt32(PumpEnableAddress.Split(',')[1]) });
                // The pump enable, jack fill, jack drain and slow drain pins are in this list; the
                // fast drain valve's pin is not.
                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(JackFillValveAddress.Split(',')[0]), Convert.ToInt32(JackFillValveAddress.Split(',')[1]) });
                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(JackDrainValveAddress.Split(',')[0]), Convert.ToInt32(JackDrainValveAddress.Split(',')[1]) });
                PinsTurnedOffByHeartbeat.Add(new int[] { Convert.ToInt32(SysSlowDrainValveAddress.Split(',')[0]), Convert.ToInt32(SysSlowDrainValveAddress.Split(',')[1]) });
                // Armed once the pin lists are filled.
                HeartbeatReset();

                Connections = connectionNames;

                References = refs;
                refs.CollectionChanged += UpdateReferences;

                // Forwards driver faults through FatalErrorHandle, so callers only subscribe to
                // this class's FatalError.
                IOModule1.FatalError += FatalErrorHandle;
                StepperDriver1.FatalError += FatalErrorHandle;
            }
            catch (Exception e)
            {
                // A field is still null when the exception came before its assignment, so only the
                // drivers already made are disposed.
                if (StepperDriver1 is not null)
                    StepperDriver1.Dispose();
                if (IOModule1 is not null)
                    IOModule1.Dispose();
                if (VFD1 is not null)
                    VFD1.Dispose();

                throw new ApplicationException(e.Message);
            }
        }

        /// <summary>
        /// Visits each reference index once. A plain meter is read alone, with one blank unit on
        /// channel 0. For a MeterChannel, every reference and UUT channel on the same meter is read
        /// in one call, references first, and the results are split by position. Example: A on
        /// meter M channel 1, B plain, C on M channel 2, and a UUT on M channel 3. At i=0 the
        /// channels are [1,2,3] and the readings [a,c,u]. B is read at i=1, and C is skipped at
        /// i=2.
        /// </summary>
        public async Task<(List<(IMeters, double)>, List<(MeterChannel, double)>)> GetStandardReadingsAsync()
        {
            if (References.Count == 0)
                throw new ApplicationException("No References Attached");
            List<(IMeters, double)> standardReadings = new List<(IMeters, double)>(); //used in the software
            List<(IMeters, double, LoadCellParameters)> standardReadingsCells = new List<(IMeters, double, LoadCellParameters)>();
            List<(MeterChannel, double)> uutReadings = new List<(MeterChannel, double)>();
            List<int> referencesRead = new List<int>(); //to ensure no references are read twice
            for (int i = 0; i < References.Count; i++)
            {
                if (referencesRead.Contains(i))
                    continue;
                List<(IMeters, double)> standardReadingTempList = new List<(IMeters, double)>();
                List<(IMeters, double, LoadCellParameters)> standardReadingsCellsTempList = new List<(IMeters, double, LoadCellParameters)>();
                List<(MeterChannel, double)> uutReadingsTempList = new List<(MeterChannel, double)>();

                // GetType is compared exactly, so a subclass of MeterChannel takes the
                // single-meter path.
                if (References[i].Item1.GetType() != typeof(MeterChannel))
                {
                    try
                    {
                        // If this read throws NullReferenceException, the meter gave no reading and
                        // the pass fails.
                        double reading = (await References[i].Item1.ReadNetValueAsync(new List<string>() { "" }, new List<int>() { 0 }))[0];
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
                        // The match includes index i itself. A reference that is not a
                        // MeterChannel gives null through the as cast and so does not join the
                        // group.
                        if ((References[i].Item1 as MeterChannel).meter == (References[j].Item1 as MeterChannel)?.meter)
                        {
                            referencesRead.Add(j);
                            referencesToRead.Add(j);
                        }
                    }
                    for (int j = 0; j < UUTsForSwitchboardToRead.Count; j++)
                    {
                        if ((References[i].Item1 as MeterChannel).meter == UUTsForSwitchboardToRead[j].Item1.meter)
                        {
                            uutsToRead.Add(j);
                        }
                    }

                    List<string> units = new List<string> { };
                    foreach (int reference in referencesToRead)
                        units.Add("");
                    foreach (int uut in uutsToRead)
                        units.Add(UUTsForSwitchboardToRead[uut].Item2);
                    List<int> channels = new List<int> { };
                    foreach (int reference in referencesToRead)
                        channels.Add((References[reference].Item1 as MeterChannel).Channel);
                    foreach (int uut in uutsToRead)
                        channels.Add(UUTsForSwitchboardToRead[uut].Item1.Channel);

                    // units and channels line up by position, references before UUTs, so readings
                    // come back in that same order.
                    List<double> readings = await (References[i].Item1 as MeterChannel).meter.ReadNetValueAsync(units, channels);
                    for (int j = 0; j < referencesToRead.Count; j++)
                    {
                        standardReadingTempList.Add((References[referencesToRead[j]].Item1, readings[j]));
                        standardReadingsCellsTempList.Add((References[referencesToRead[j]].Item1, readings[j], References[referencesToRead[j]].Item2));
                    }
                    // Readings past the reference count belong to UUTs. With two references,
                    // reading 2 maps to uutsToRead[0].
                    for (int j = referencesToRead.Count; j < readings.Count; j++)
                    {
                        uutReadingsTempList.Add((UUTsForSwitchboardToRead[uutsToRead[j - referencesToRead.Count]].Item1, readings[j]));
                    }
                }
                // Keeps tare lookups by reference index within range, padding new references with
                // 0 and leaving existing tares unchanged.
                while (ReferenceTares.Count < References.Count)
                    ReferenceTares.Add(0);

                standardReadingTempList.ForEach(x => standardReadings.Add(x));
                standardReadingsCellsTempList.ForEach(x => standardReadingsCells.Add(x));
                uutReadingsTempList.ForEach(x => uutReadings.Add(x));
            }
            // Readings are put in reference order, so each lines up with its tare.
            List<IMeters> referenceMeters = References.Select(x => x.Item1).ToList();
            // Meter grouping can read references out of order, so each reading is sorted back to
            // its meter's index in References.
            standardReadings = standardReadings.OrderBy(x => referenceMeters.IndexOf(x.Item1)).ToList();
            standardReadingsCells = standardReadingsCells.OrderBy(x => referenceMeters.IndexOf(x.Item1)).ToList();
            // Both results are stored only after the whole pass, so a read that throws leaves the
            // previous values in place.
            CurrentReadingsForUUTsForSwitchboardToRead = uutReadings;
            CurrentStandardReadings = standardReadingsCells;
            return (standardReadings, uutReadings);
        }

        /// <summary>
        /// Runs the async read on the thread pool and waits for it. It rethrows the inner exception
        /// of the AggregateException, then totals the pounds from the readings just stored.
        /// </summary>
        public double GetCurrentTotalStandardReadingLbs()
        {
            try
            { Task.Run(() => GetStandardReadingsAsync()).Wait(); }
            catch (AggregateException e)
            { throw e.InnerException; }
            var x = CurrentTotalStandardReadingLbs;
            return x;
        }
        public void UpdateReferences(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            // Each reference's runtime type must appear exactly once in MeterTypes.TypeList, or
            // Single throws. Its Item3 there must be true, or ArgumentException is thrown from
            // within the CollectionChanged handler.
            if (References.Any(x => !MeterTypes.TypeList.Single(y => y.Item1 == x.Item1.GetType()).Item3)) //checks if theres any references that are invalid
            {
                throw new ArgumentException("Invalid Reference Meter");
            }
            // Connection names past index 2 (stepper, IO module, VFD) are rebuilt from the current
            // References on every change.
            while (Connections.Count > 3)
                Connections.RemoveAt(Connections.Count - 1);
            // Each meter is subscribed once, and a removed meter no longer.
            if (e.OldItems != null)
                foreach ((IMeters, LoadCellParameters) reference in e.OldItems)
                    reference.Item1.FatalError -= FatalErrorHandle;
            foreach (var reference in References)
            {
                reference.Item1.FatalError -= FatalErrorHandle;
                reference.Item1.FatalError += FatalErrorHandle;
                // Names are appended in References order, so Connections index 3 onward lines up
                // with References index 0 onward.
                Connections.Add(reference.Item1.ConnectionName);
            }
        }

        public event EventHandler<GeneralEventArgs> FatalError;

        /// <summary>
        /// Passes the two calibration points straight to the loop pressure sensor and returns the
        /// list it produces.
        /// </summary>
        public List<double> UpdatePressureSensorCalibration(double zeroReading, double secondPressure, double secondReading)
        {
            return LoopPressSensor.UpdateCalibration(zeroReading, secondPressure, secondReading);
        }

        /// <summary>
        /// Keeps the original sender, so subscribers can tell which device failed; it does nothing
        /// when no one has subscribed.
        /// </summary>
        private void FatalErrorHandle(object sender, GeneralEventArgs e)
        {
            if (FatalError is not null)
                FatalError(sender, e);
        }

        //commands

        public bool PlungSetSpeed(double speed) => Plunger.SetSpeed(speed);

        public bool GetPlungerMovingStatus() => Plunger.GetMovingStatus();

        public bool PlungStop() => Plunger.Stop();

        public bool PlungZero(double position) => Plunger.Zero(position);

        public void PlungRetract(double position, double speed) => Plunger.Retract(position, speed);

        public void PlungMoveTo(double position, double speed) => Plunger.MoveTo(position, speed);

        public bool OpenJackDrainValve() => JackDrainValve.Open();

        public bool CloseJackDrainValve() => JackDrainValve.Close();

        public bool OpenJackFillValve() => JackFillValve.Open();

        public bool CloseJackFillValve() => JackFillValve.Close();

        public bool OpenSysSlowDrainValve() => SysSlowDrainValve.Open();

        public bool CloseSysSlowDrainValve() => SysSlowDrainValve.Close();
        public bool OpenSysFastDrainValve() => SysFastDrainValve.Open();

        public bool CloseSysFastDrainValve() => SysFastDrainValve.Close();

        public void TurnPumpOff() => Pump.Stop();
        public void SetPumpSpeed(double speed) => Pump.SetSpeed(speed);

        public void TurnLightOn()
        {

        }

        public void TurnLightOff()
        {

        }

        public void FlashLight()
        {

        }

        /// <summary>
        /// Splits the total setpoint and reset point evenly across the references and converts each
        /// share to mV/V with that cell's parameters. For example, a setpoint of 10 with two
        /// references gives 5 per cell. The last argument is true when the setpoint in mV/V is zero
        /// or more.
        /// </summary>
        public void SetLimitSwitchs(double setpoint, double resetPoint, double jackArea) //T
        {
            foreach (var reference in References)
            {
                double setpointMvV = ParameterCalculations.ConvertToMVV(setpoint / References.Count, reference.Item2);
                double resetpointMvV = ParameterCalculations.ConvertToMVV(resetPoint / References.Count, reference.Item2);
                reference.Item1.SetLimitSwitch(1, 1, setpointMvV, resetpointMvV, false, ((setpointMvV < 0) ? false : true));
            }
        }

        /// <summary>
        /// Tares the meters themselves; ReferenceTares is left unchanged.
        /// </summary>
        public void TareStandards()
        {
            foreach (var reference in References)
                reference.Item1.Tare();
        }
        /// <summary>
        /// Paired with RestoreReferenceMeterSettings, which calls RestoreSettings on each reference
        /// meter.
        /// </summary>
        public void SetReferenceMeterForRun()
        {
            foreach (var reference in References)
                reference.Item1.SetSettingsForRun();
        }
        public void RestoreReferenceMeterSettings()
        {
            foreach (var reference in References)
                reference.Item1.RestoreSettings();
        }

        /// <summary>
        /// Passes straight through to the IO module.
        /// </summary>
        public void Heartbeat() => IOModule1.Heartbeat();

        /// <summary>
        /// Hands the IO module the current pin lists, which is why the constructor calls it only
        /// after PinsTurnedOffByHeartbeat is filled.
        /// </summary>
        public void HeartbeatReset() => IOModule1.HeartbeatReset(PinsTurnedOffByHeartbeat, PinsTurnedOnByHeartbeat);


        /// <summary>
        /// Besides the three drivers, this unhooks the shared References collection and disposes
        /// every meter in it, though the collection itself is not cleared.
        /// </summary>
        public void Dispose()
        {
            if (StepperDriver1 is not null)
            {
                StepperDriver1.Dispose();
            }
            if (IOModule1 is not null)
            {
                IOModule1.Dispose();
            }
            if (References is not null)
            {
                References.CollectionChanged -= UpdateReferences;
                foreach (var reference in References)
                {
                    reference.Item1.FatalError -= FatalErrorHandle;
                    reference.Item1.Dispose();
                }
            }
            if (VFD1 is not null)
                VFD1.Dispose();
        }
    }
}
