// Runs the controller on the development rig (DevelopmentSwitchboard, a simulated rig with no
// hardware): for each force given in lbf it controls to that force, waits until a scan reports the
// system settled with a reading possible, and prints the reading; then it removes the load.
// Each scan is logged by CSVRecorder.
using System.Globalization;
using AlveLio;
using Parameters;
using Switchboard;

double[] forces;
try
{
    forces = args.Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
}
catch (FormatException)
{
    forces = new double[0];
}
if (forces.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project start -- <force lbf> [<force lbf> ...]");
    return 2;
}

var machine = new MachineParameters
{
    JackArea = 23.75, MaxSysPress = 10000, PumpSoftness = 12000, PlungerSoftness = 20,
    ValveSoftness = -153, ValveBurstSoftness = -153, MaxPumpSpeed = 60,
};
var controller = new StateMachine(machine, new DevelopmentSwitchboard(new List<double> { 0, 1 }, new List<string>()), ConfigruationVersions.V1,
    TimeSpan.FromMilliseconds(500), new double[,] { { 0, 10 }, { 10000, 10 } }, new double[,] { { 0, 10 }, { 10000, 10 } },
    0.001, 200, 1, 0.01, 1, 25, 100, 1, new double[] { 0, 0, 0 }, 1, 1, 5, 0.001, 0.01, 0.0005);
controller.SettleRangeReadingFraction = 0.0005;
controller.NewInstrument(machine);

string fatalError = null;
int scans = 0;
controller.FatalError += (sender, e) => fatalError = e.Message;
controller.ReferenceBeingRead += (sender, e) => { };
controller.NewDataAvailable += (sender, e) => Interlocked.Increment(ref scans);
new CSVRecorder(controller);

foreach (double force in forces)
{
    controller.Controlling = true;
    controller.UpdateSetPoint(force, true);
    int scansAtChange = Volatile.Read(ref scans);
    controller.Start();
    var deadline = DateTime.Now.AddMinutes(2);
    // The scan after the change may have judged the old set point, so the second one is awaited.
    while (fatalError == null && DateTime.Now < deadline &&
           !(Volatile.Read(ref scans) > scansAtChange + 1 && controller.SystemSettled && controller.ReadingPossible))
    {
        await Task.Delay(50);
    }
    if (fatalError != null)
    {
        Console.Error.WriteLine("Error: " + fatalError);
        controller.Dispose();
        return 1;
    }
    Console.WriteLine(DateTime.Now < deadline
        ? $"{force} lbf: settled at {controller.StandardReadingLbs:F1} lbf"
        : $"{force} lbf: not settled after 2 minutes, reading {controller.StandardReadingLbs:F1} lbf");
}

await controller.StopLoopAsync();
controller.Dispose();
Console.WriteLine("Load removed, loop stopped");
return 0;
