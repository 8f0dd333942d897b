// Stand-in for the driver of the rig's pump drive (a Fuji mini VFD), a device on a serial port
// whose driver library is not here. It opens no port: it keeps the drive's frequency and run
// state in memory, per connection name, so that a second FujiMiniVFD opened on the same name (a
// test playing the physical side) sees the same drive. Register writes (the drive's frequency
// limits and acceleration) do not change what it keeps.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace VFDs
{
    public interface IVFD : IDisposable
    {
        string ConnectionName { get; }
    }

    public class FujiMiniVFD : IVFD
    {
        private class Drive
        {
            public double Frequency;
            public bool Running;
        }

        private static readonly ConcurrentDictionary<string, Drive> Drives = new ConcurrentDictionary<string, Drive>();
        private readonly Drive Device;

        public string ConnectionName { get; }

        public FujiMiniVFD(string connection)
        {
            ConnectionName = connection;
            Device = Drives.GetOrAdd(connection, _ => new Drive());
        }

        public void SetRegister(FunctionCode code, int number, List<byte> value) { }

        public void SetSpeed(double frequency) => Device.Frequency = frequency;
        public double Frequency => Device.Frequency;

        public void Start() => Device.Running = true;
        public void Stop() => Device.Running = false;
        public bool Running => Device.Running;

        public void Dispose() { }

        public enum FunctionCode
        {
            C,
            E,
            H,
        }
    }
}
