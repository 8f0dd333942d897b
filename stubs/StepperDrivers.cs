// Stand-in for the driver of the rig's stepper driver (ADStepper), a device on a serial port whose
// driver library is not here. It opens no port: it keeps the motor's position, jog, velocity,
// inputs, outputs and analog input in memory, per connection name, so that a second ADStepper
// opened on the same name (a test playing the physical side) sees and sets the same driver. A move
// reaches its target at once, SetZero makes the present position 0, and a jog is moving until
// Stop. Acceleration, micro-step, limit and enable settings do not change these instant moves.
using System;
using System.Collections.Concurrent;
using GeneralEventArg;

namespace StepperDrivers
{
    public interface IStepperDriver : IDisposable
    {
        string ConnectionName { get; }
        event EventHandler<GeneralEventArgs> FatalError;
        double GetAnalog();
        bool GetInput(int input);
        bool GetOutput(int output);
        void SetOutput(bool state, int output);
        double GetPos();
        void Stop();
        void SetVelocity(double velocity);
        void SetAccel(double accel);
        void SetDecel(double decel);
        void SetMicroStep(int microStep);
        void DefineLimits(int limitStatus);
        void SetJogAcc(double jogAcc);
        void SetMaxAccel(double maxAccel);
        void SetJogSpeed(double speed);
        void SetEnable(int enableStatus, int enable);
        void SetDistance(int distance);
        void BeginJog();
        void ChangeJogSpeed(double speed);
        void FeedToSensor(int sensor, bool state);
        void SetZero();
        void MoveTo(int position);
        bool GetMovingStatus();
    }

    public class ADStepper : IStepperDriver
    {
        private class Driver
        {
            public readonly ConcurrentDictionary<int, bool> Inputs = new ConcurrentDictionary<int, bool>();
            public readonly ConcurrentDictionary<int, bool> Outputs = new ConcurrentDictionary<int, bool>();
            public double Analog;
            public double Position;
            public double Velocity;
            public double JogSpeed;
            public bool Jogging;
            public int? FedToSensor;
            public int OpenConnections;
        }

        private static readonly ConcurrentDictionary<string, Driver> Drivers = new ConcurrentDictionary<string, Driver>();
        private readonly Driver Device;

        public string ConnectionName { get; }
        public event EventHandler<GeneralEventArgs> FatalError;

        public ADStepper(string address, string connection)
        {
            ConnectionName = connection;
            Device = Drivers.GetOrAdd(connection, _ => new Driver());
            lock (Device) Device.OpenConnections++;
        }

        public double GetAnalog() => Device.Analog;
        public void SetAnalog(double value) => Device.Analog = value;

        public bool GetInput(int input) => Device.Inputs.TryGetValue(input, out bool state) && state;
        public void SetInput(int input, bool state) => Device.Inputs[input] = state;

        public bool GetOutput(int output) => Device.Outputs.TryGetValue(output, out bool state) && state;
        public void SetOutput(bool state, int output) => Device.Outputs[output] = state;

        public double GetPos() => Device.Position;
        public void MoveTo(int position) => Device.Position = position;
        public void SetZero() => Device.Position = 0;
        public void FeedToSensor(int sensor, bool state) => Device.FedToSensor = sensor;
        public int? FedToSensor => Device.FedToSensor;

        public void SetVelocity(double velocity) => Device.Velocity = velocity;
        public double Velocity => Device.Velocity;

        public void SetJogSpeed(double speed) => Device.JogSpeed = speed;
        public void ChangeJogSpeed(double speed) => Device.JogSpeed = speed;
        public double JogSpeed => Device.JogSpeed;
        public void BeginJog() => Device.Jogging = true;
        public void Stop() => Device.Jogging = false;
        public bool GetMovingStatus() => Device.Jogging;

        public void SetAccel(double accel) { }
        public void SetDecel(double decel) { }
        public void SetMicroStep(int microStep) { }
        public void DefineLimits(int limitStatus) { }
        public void SetJogAcc(double jogAcc) { }
        public void SetMaxAccel(double maxAccel) { }
        public void SetEnable(int enableStatus, int enable) { }
        public void SetDistance(int distance) { }

        public int OpenConnections => Device.OpenConnections;

        public void Dispose()
        {
            lock (Device) Device.OpenConnections--;
        }
    }
}
