// Stand-in for the driver of the rig's IO module (ProOpen), a device on a serial port whose
// driver library is not here. It opens no port: it keeps the module's outputs, analog inputs,
// pressure calibration, pressure trip and heartbeat in memory, per connection name, so that a
// second ProOpen opened on the same name (a test playing the physical side) sees and sets the
// same module.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using GeneralEventArg;

namespace IOModules
{
    public interface IIOModule : IDisposable
    {
        string ConnectionName { get; }
        event EventHandler<GeneralEventArgs> FatalError;
        void Heartbeat();
        void HeartbeatReset(List<int[]> pinsTurnedOff, List<int[]> pinsTurnedOn);
        double GetAnalogInput(int module, int pin);
    }

    public class ProOpen : IIOModule
    {
        private class Module
        {
            public readonly ConcurrentDictionary<(int, int), bool> Outputs = new ConcurrentDictionary<(int, int), bool>();
            public readonly ConcurrentDictionary<(int, int), double> AnalogInputs = new ConcurrentDictionary<(int, int), double>();
            public double[] PressureSensorCal = new double[0];
            public double PressureTrip;
            public List<int[]> PinsTurnedOff = new List<int[]>();
            public List<int[]> PinsTurnedOn = new List<int[]>();
            public DateTime LastHeartbeat;
            public int OpenConnections;
        }

        private static readonly ConcurrentDictionary<string, Module> Modules = new ConcurrentDictionary<string, Module>();
        private readonly Module Device;

        public string ConnectionName { get; }
        public event EventHandler<GeneralEventArgs> FatalError;

        public ProOpen(string connection)
        {
            ConnectionName = connection;
            Device = Modules.GetOrAdd(connection, _ => new Module());
            lock (Device) Device.OpenConnections++;
        }

        public void SetOutput(int module, int pin, bool state) => Device.Outputs[(module, pin)] = state;
        public bool GetOutput(int module, int pin) => Device.Outputs.TryGetValue((module, pin), out bool state) && state;

        public double GetAnalogInput(int module, int pin) => Device.AnalogInputs.TryGetValue((module, pin), out double value) ? value : 0;
        public void SetAnalogInput(int module, int pin, double value) => Device.AnalogInputs[(module, pin)] = value;

        public void SetPressureSensorCal(double[] coefficients) => Device.PressureSensorCal = coefficients;
        public double[] PressureSensorCal => Device.PressureSensorCal;

        public void SetPressureTrip(double pressure) => Device.PressureTrip = pressure;
        public double PressureTrip => Device.PressureTrip;

        public void Heartbeat() => Device.LastHeartbeat = DateTime.Now;

        public void HeartbeatReset(List<int[]> pinsTurnedOff, List<int[]> pinsTurnedOn)
        {
            Device.PinsTurnedOff = new List<int[]>(pinsTurnedOff);
            Device.PinsTurnedOn = new List<int[]>(pinsTurnedOn);
            Device.LastHeartbeat = DateTime.Now;
        }

        public List<int[]> PinsTurnedOffByHeartbeat => Device.PinsTurnedOff;
        public DateTime LastHeartbeat => Device.LastHeartbeat;
        public int OpenConnections => Device.OpenConnections;

        public void Dispose()
        {
            lock (Device) Device.OpenConnections--;
        }
    }
}
