/*
 * The rig as one object: read-only state for the plunger, pump, sensors, valves, reference meters
 * and units under test, commands for each device, and a FatalError event. Members are grouped by
 * device. ReferenceTares and UUTsForSwitchboardToRead are the only settable properties.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using GeneralEventArg;
using Meters;
using Parameters;

namespace Switchboard
{
    /// <summary>
    /// The rig as the controller sees it: plunger, pump, valves, sensors, lights and the
    /// reference meters.
    /// </summary>
    public interface ISwitchboard : IDisposable
    {
        bool ReadyToRun { get; }
        double ReferenceCapacity { get; }

        double PlungPos { get; }
        double PlungSpeedRes { get; }
        double PlungSpeed { get; }
        double PlungMaxSpeed { get; }
        double PlungLowPressureRetractSpeed { get; }
        double PlungMaxResetSpeed { get; }

        double PumpSpeed { get; }
        double PumpSpeedRes { get; }
        double PumpMaxSpeed { get; }
        double PumpMinSpeed { get; }

        List<double> ReferenceTares { get; set; }
        double LoopPress { get; }
        double CurrentTotalStandardReadingLbs { get; }
        List<(IMeters, double)> CurrentStandardReadingsLbs { get; }
        /// <summary>
        /// Like CurrentStandardReadingsLbs, but each meter carries its reading and its
        /// LoadCellParameters, the record ParameterCalculations needs to convert between mV/V and
        /// lbf.
        /// </summary>
        List<(IMeters, double, LoadCellParameters)> CurrentStandardReadings { get; }
        List<(MeterChannel meter, double lbf)> CurrentReadingsForUUTsForSwitchboardToRead { get; }
        /// <summary>
        /// Settable list of unit-under-test channels, each with a model name.
        /// CurrentReadingsForUUTsForSwitchboardToRead reports an lbf value for each channel.
        /// </summary>
        List<(MeterChannel meter, string model)> UUTsForSwitchboardToRead { get; set; }

        bool PlungCloseSensor { get; }
        bool PlungOpenSensor { get; }
        bool TankLowLevelState { get; }
        bool SysSlowDrainValveState { get; }
        List<string> Connections { get; }

        event EventHandler<GeneralEventArgs> FatalError;

        /// <summary>
        /// Returns the reference readings and the unit-under-test readings from one call together,
        /// as a named tuple.
        /// </summary>
        Task<(List<(IMeters, double)> StandardReadings, List<(MeterChannel, double)> UUTReadings)> GetStandardReadingsAsync();
        double GetCurrentTotalStandardReadingLbs();
        /// <summary>
        /// Takes the same three values as IPressureSensor.UpdateCalibration and likewise returns a
        /// coefficient list.
        /// </summary>
        List<double> UpdatePressureSensorCalibration(double zeroReading, double secondPressure, double secondReading);

        bool PlungSetSpeed(double speed);
        bool GetPlungerMovingStatus();
        bool PlungStop();
        bool PlungZero(double position);
        void PlungRetract(double position, double speed);
        void PlungMoveTo(double position, double speed);

        bool OpenJackDrainValve();
        bool CloseJackDrainValve();
        bool OpenJackFillValve();
        bool CloseJackFillValve();
        bool OpenSysSlowDrainValve();
        bool CloseSysSlowDrainValve();
        bool OpenSysFastDrainValve();
        bool CloseSysFastDrainValve();

        void TurnPumpOff();
        void SetPumpSpeed(double speed);

        void TurnLightOn();
        void TurnLightOff();
        void FlashLight();

        void SetLimitSwitchs(double setpoint, double resetPoint, double jackArea);
        void TareStandards();
        void SetReferenceMeterForRun();
        void RestoreReferenceMeterSettings();
        void Heartbeat();
        void HeartbeatReset();
    }
}
