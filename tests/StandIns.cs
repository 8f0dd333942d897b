using System.Collections.ObjectModel;
using IOModules;
using Meters;
using Parameters;
using StepperDrivers;
using Switchboard;
using VFDs;

/// <summary>
/// Fresh stand-in devices under new connection names, each also opened a second time here to
/// play the physical side, and the rigs built on them.
/// </summary>
sealed class StandIns
{
    public const double PumpRatio = 90;
    public const int PlungerRange = 8000;
    public static readonly LoadCellParameters Cell = new LoadCellParameters("Test", "1", "lbf", new double[] { 0, 40 / 1000000.0 }, new double[] { 0, 25000 }, 100000);

    public readonly string StepperName = "stepper-" + Guid.NewGuid();
    public readonly string IOName = "io-" + Guid.NewGuid();
    public readonly string VFDName = "vfd-" + Guid.NewGuid();
    public readonly ADStepper Stepper;
    public readonly ProOpen IO;
    public readonly FujiMiniVFD VFD;
    public readonly DummyMeter Meter = new DummyMeter();
    public ObservableCollection<(IMeters, LoadCellParameters)> References = new ObservableCollection<(IMeters, LoadCellParameters)>();

    public StandIns()
    {
        Stepper = new ADStepper("", StepperName);
        IO = new ProOpen(IOName);
        VFD = new FujiMiniVFD(VFDName);
        References.Add((Meter, Cell));
    }

    public List<string> Connections => new List<string> { StepperName, IOName, VFDName };

    public Switchboardv2 V2() => new Switchboardv2(new List<double> { 0, 1 }, new double[,] { { 0, 10 }, { 1000, 30 } }, 1, PlungerRange, PumpRatio, ref References, Connections);

    public Switchboardv1 V1() => new Switchboardv1(new List<double> { 0, 1 }, 1, PlungerRange, PumpRatio, ref References, Connections);

    /// <summary>Puts a force in lbf on the reference cell.</summary>
    public void Load(double lbs) => Meter.SetSignal(0, ParameterCalculations.ConvertToMVV(lbs, Cell));
}
