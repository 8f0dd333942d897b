using System.Collections.Concurrent;
using AlveLio;
using Parameters;
using Switchboard;

/// <summary>
/// A StateMachine on a switchboard, set up as the start sets it up (GAPS.md section 5), with the
/// events the loop invokes subscribed: it counts scans, keeps the fatal errors and runs a
/// snapshot of the caller's after each scan.
/// </summary>
sealed class Loop : IDisposable
{
    public readonly StateMachine Controller;
    public readonly ConcurrentQueue<string> Errors = new ConcurrentQueue<string>();
    public Action OnScan = () => { };
    private int scans;

    public int Scans => Volatile.Read(ref scans);

    public static MachineParameters DevelopmentMachine() => new MachineParameters
    {
        JackArea = 23.75, MaxSysPress = 10000, PumpSoftness = 12000, PlungerSoftness = 20,
        ValveSoftness = -153, ValveBurstSoftness = -153, MaxPumpSpeed = 60,
    };

    /// <summary>
    /// Built on a thread of its own with no synchronization context, as in the start, so that
    /// its model steps run on the thread pool rather than queue on the test runner's few threads,
    /// and its two-second start blocks no pool thread.
    /// </summary>
    public static DevelopmentSwitchboard DevelopmentRig()
    {
        DevelopmentSwitchboard rig = null;
        var thread = new Thread(() => rig = new DevelopmentSwitchboard(new List<double> { 0, 1 }, new List<string>()));
        thread.Start();
        thread.Join();
        return rig;
    }

    public Loop(ISwitchboard switchboard, MachineParameters machine = null, string configurationVersion = ConfigruationVersions.V1, bool newInstrument = true)
    {
        machine ??= DevelopmentMachine();
        Controller = new StateMachine(machine, switchboard, configurationVersion,
            TimeSpan.FromMilliseconds(500), new double[,] { { 0, 10 }, { 10000, 10 } }, new double[,] { { 0, 10 }, { 10000, 10 } },
            0.001, 200, 1, 0.01, 1, 25, 100, 1, new double[] { 0, 0, 0 }, 1, 1, 5, 0.001, 0.01, 0.0005);
        Controller.SettleRangeReadingFraction = 0.0005;
        if (newInstrument) Controller.NewInstrument(machine);
        Controller.FatalError += (sender, e) => Errors.Enqueue(e.Message);
        Controller.ReferenceBeingRead += (sender, e) => { };
        Controller.NewDataAvailable += (sender, e) => { OnScan(); Interlocked.Increment(ref scans); };
    }

    /// <summary>Sets Controlling, the set point and starts the loop, as the start does.</summary>
    public int Command(double force)
    {
        Controller.Controlling = true;
        Controller.UpdateSetPoint(force, true);
        int scansAtChange = Scans;
        Controller.Start();
        return scansAtChange;
    }

    /// <summary>
    /// Commands the force and waits for a scan after the change (the second, as the first may
    /// have judged the old set point) that reports the system settled and a reading possible.
    /// </summary>
    public bool GoTo(double force, int timeoutSeconds = 60)
    {
        int scansAtChange = Command(force);
        return WaitFor(() => Scans > scansAtChange + 1 && Controller.SystemSettled && Controller.ReadingPossible, timeoutSeconds);
    }

    public bool WaitFor(Func<bool> condition, int timeoutSeconds = 60)
    {
        var deadline = DateTime.Now.AddSeconds(timeoutSeconds);
        while (!condition())
        {
            if (DateTime.Now > deadline || !Errors.IsEmpty) return false;
            Thread.Sleep(20);
        }
        return true;
    }

    public override string ToString() => $"{Controller.CurrentAutomateState} at {Controller.StandardReadingLbs:F1} lbf, pump {Controller.PumpSpeed}, plunger {Controller.PlungSpeed}, errors: {string.Join("; ", Errors)}";

    public void Dispose()
    {
        Controller.StopLoopAsync().Wait();
        Controller.Dispose();
    }
}
