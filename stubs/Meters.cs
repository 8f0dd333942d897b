// Stand-in for the load-cell meters' driver library, which is not here. DummyMeter opens no
// device: it keeps a signal per channel in mV/V, set by the caller playing the physical side, and
// reads it net of the tare taken by Tare(). MeterChannel is one channel of a multi-channel meter
// and hands its calls to that meter. MeterTypes lists the meter types and which may serve as a
// reference.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GeneralEventArg;

namespace Meters
{
    public interface IMeters : IDisposable
    {
        string ConnectionName { get; }
        event EventHandler<GeneralEventArgs> FatalError;
        Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channels);
        void SetLimitSwitch(int limitSwitch, int channel, double setpoint, double resetpoint, bool latch, bool direction);
        void Tare();
        void SetSettingsForRun();
        void RestoreSettings();
    }

    public class DummyMeter : IMeters
    {
        private readonly ConcurrentDictionary<int, double> Signals = new ConcurrentDictionary<int, double>();
        private readonly ConcurrentDictionary<int, double> Tares = new ConcurrentDictionary<int, double>();

        public string ConnectionName => nameof(DummyMeter);
        public event EventHandler<GeneralEventArgs> FatalError;

        public Dictionary<int, (int Channel, double Setpoint, double Resetpoint, bool Latch, bool Direction)> LimitSwitches { get; } = new Dictionary<int, (int, double, double, bool, bool)>();

        public void SetSignal(int channel, double mvv) => Signals[channel] = mvv;

        public Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channels)
        {
            return Task.FromResult(channels.Select(channel => Signals.GetValueOrDefault(channel) - Tares.GetValueOrDefault(channel)).ToList());
        }

        public void SetLimitSwitch(int limitSwitch, int channel, double setpoint, double resetpoint, bool latch, bool direction)
        {
            LimitSwitches[limitSwitch] = (channel, setpoint, resetpoint, latch, direction);
        }

        public void Tare()
        {
            foreach (var signal in Signals)
                Tares[signal.Key] = signal.Value;
        }

        // The stand-in has no run settings to change.
        public void SetSettingsForRun() { }
        public void RestoreSettings() { }

        public void Dispose() { }
    }

    public class MeterChannel : IMeters
    {
        public IMeters meter { get; }
        public int Channel { get; }

        public MeterChannel(IMeters meter, int channel)
        {
            this.meter = meter;
            Channel = channel;
        }

        public string ConnectionName => meter.ConnectionName;
        public event EventHandler<GeneralEventArgs> FatalError
        {
            add => meter.FatalError += value;
            remove => meter.FatalError -= value;
        }

        public Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channels) => meter.ReadNetValueAsync(units, channels);
        public void SetLimitSwitch(int limitSwitch, int channel, double setpoint, double resetpoint, bool latch, bool direction) => meter.SetLimitSwitch(limitSwitch, channel, setpoint, resetpoint, latch, direction);
        public void Tare() => meter.Tare();
        public void SetSettingsForRun() => meter.SetSettingsForRun();
        public void RestoreSettings() => meter.RestoreSettings();
        public void Dispose() => meter.Dispose();
    }

    public static class MeterTypes
    {
        public static readonly List<(Type, string, bool)> TypeList = new List<(Type, string, bool)>
        {
            (typeof(DummyMeter), "Dummy Meter", true),
        };
    }
}
