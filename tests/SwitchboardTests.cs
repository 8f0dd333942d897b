using Meters;
using Switchboard;

public class SwitchboardTests
{
    /// <summary>A meter type listed as not fit to be a reference.</summary>
    class ScaleMeter : DummyMeter { }

    /// <summary>A meter that answers a read with no readings.</summary>
    class SilentMeter : DummyMeter, IMeters
    {
        /// <summary>
        /// Declaring IMeters again maps the interface method to this hiding method, so a read
        /// through IMeters returns null while DummyMeter's own method is untouched.
        /// </summary>
        public new Task<List<double>> ReadNetValueAsync(List<string> units, List<int> channels) => Task.FromResult<List<double>>(null);
    }

    [Fact]
    public void C1_Switchboardv2DrivesTheStandInDevices()
    {
        var rig = new StandIns();
        using var board = rig.V2();
        Assert.True(board.ReadyToRun);
        Assert.Equal(4, rig.IO.PinsTurnedOffByHeartbeat.Count); // armed with the pins at construction

        board.OpenJackDrainValve();
        board.OpenJackFillValve();
        board.OpenSysSlowDrainValve();
        board.OpenSysFastDrainValve();
        // Outputs read in order 4, 3, 2, 1 and are expected all off but pin 3 after opening, and
        // the reverse after closing, so the three drain valves are expected to be driven on to
        // close.
        Assert.Equal(new[] { false, true, false, false }, new[] { rig.IO.GetOutput(1, 4), rig.IO.GetOutput(1, 3), rig.IO.GetOutput(1, 2), rig.IO.GetOutput(1, 1) });
        Assert.False(board.SysSlowDrainValveState);
        board.CloseJackDrainValve();
        board.CloseJackFillValve();
        board.CloseSysSlowDrainValve();
        board.CloseSysFastDrainValve();
        Assert.Equal(new[] { true, false, true, true }, new[] { rig.IO.GetOutput(1, 4), rig.IO.GetOutput(1, 3), rig.IO.GetOutput(1, 2), rig.IO.GetOutput(1, 1) });

        board.SetPumpSpeed(0.5);
        // Frequency is the speed fraction times PumpRatio: 0.5 × 90 = 45, with output 1,5 expected
        // on alongside the drive.
        Assert.Equal((0.5 * StandIns.PumpRatio, true, true), (rig.VFD.Frequency, rig.VFD.Running, rig.IO.GetOutput(1, 5)));
        Assert.Equal(0.5, board.PumpSpeed);
        board.TurnPumpOff();
        Assert.Equal((false, false, 0.0), (rig.VFD.Running, rig.IO.GetOutput(1, 5), board.PumpSpeed));

        board.PlungSetSpeed(1);
        Assert.True(board.GetPlungerMovingStatus());
        board.PlungStop();
        Assert.False(board.GetPlungerMovingStatus());
        board.PlungRetract(0.25, 10);
        Assert.Equal(0.25, board.PlungPos);

        // In version 2, analog input 2,1 is expected to come through unscaled as LoopPress, and
        // 5000 on input 2,2 to read as tank not low.
        rig.IO.SetAnalogInput(2, 1, 100);
        Assert.Equal(100, board.LoopPress);
        rig.Stepper.SetInput(2, true);
        Assert.Equal((true, false), (board.PlungCloseSensor, board.PlungOpenSensor));
        rig.IO.SetAnalogInput(2, 2, 5000);
        Assert.False(board.TankLowLevelState);

        rig.Load(20000);
        Assert.Equal(20000, board.GetCurrentTotalStandardReadingLbs(), 6);
        // Taring at 20000 lbf means the later 25000 lbf load is expected to read only the 5000
        // difference.
        board.TareStandards();
        rig.Load(25000);
        Assert.Equal(5000, board.GetCurrentTotalStandardReadingLbs(), 6);

        board.HeartbeatReset();
        // Expected rearm order puts the pump output first, then jack fill, jack drain and slow
        // drain.
        Assert.Equal(new[] { new[] { 1, 5 }, new[] { 1, 3 }, new[] { 1, 4 }, new[] { 1, 2 } }, rig.IO.PinsTurnedOffByHeartbeat);
        var reset = rig.IO.LastHeartbeat;
        // Sleeping lets the heartbeat timestamp advance strictly past the reset's.
        Thread.Sleep(2);
        board.Heartbeat();
        Assert.True(rig.IO.LastHeartbeat > reset);
    }

    [Fact]
    public void C1_ChannelsOfOneMeterAreReadTogetherWithTheUnitsUnderTest()
    {
        var rig = new StandIns();
        var meter = new DummyMeter();
        MeterChannel first = new MeterChannel(meter, 1), second = new MeterChannel(meter, 2), uut = new MeterChannel(meter, 3);
        rig.References.Clear();
        rig.References.Add((first, StandIns.Cell));
        rig.References.Add((second, StandIns.Cell));
        using var board = rig.V2();
        board.UUTsForSwitchboardToRead = new List<(MeterChannel, string)> { (uut, "lbf") };
        meter.SetSignal(1, 0.4);
        meter.SetSignal(2, 0.2);
        meter.SetSignal(3, 1.5);

        // The two references and the unit under test are all channels of one meter, yet readings
        // come back split per reference and per unit in list order.
        var (standards, uuts) = board.GetStandardReadingsAsync().Result;

        Assert.Equal(new List<(IMeters, double)> { (first, 0.4), (second, 0.2) }, standards);
        Assert.Equal(new List<(MeterChannel, double)> { (uut, 1.5) }, uuts);
        Assert.Equal(new List<double> { 0, 0 }, board.ReferenceTares);
        // With both tares at zero, 0.4 and 0.2 mV/V give 10000 and 5000 lbf, so the total is
        // 15000.
        Assert.Equal(15000, board.CurrentTotalStandardReadingLbs, 6);
    }

    [Theory]
    [InlineData(1)]
    [InlineData(2)]
    public void C1_C2_ReferencesOfMixedMetersAreReadInReferenceOrder(int version)
    {
        // Two channels of one meter, with a single meter between them.
        var rig = new StandIns();
        var meter = new DummyMeter();
        MeterChannel first = new MeterChannel(meter, 1), second = new MeterChannel(meter, 2);
        rig.References.Clear();
        rig.References.Add((first, StandIns.Cell));
        rig.References.Add((rig.Meter, StandIns.Cell));
        rig.References.Add((second, StandIns.Cell));
        using ISwitchboard board = version == 1 ? rig.V1() : rig.V2();
        meter.SetSignal(1, 0.4);
        rig.Meter.SetSignal(0, 0.2);
        meter.SetSignal(2, 0.1);
        // Each tare is subtracted from its own reference: 0.2 − 0.05 = 0.15 mV/V gives 3750 lbf
        // and 0.1 gives 2500, while the untared 0.4 stays 10000.
        board.ReferenceTares = new List<double> { 0, 0.05, 0 };

        var (standards, _) = board.GetStandardReadingsAsync().Result;

        Assert.Equal(new List<(IMeters, double)> { (first, 0.4), (rig.Meter, 0.2), (second, 0.1) }, standards);
        Assert.Equal(new List<(IMeters, double)> { (first, 10000), (rig.Meter, 3750), (second, 2500) },
            board.CurrentStandardReadingsLbs.Select(x => (x.Item1, Math.Round(x.Item2, 6))).ToList());

        // A meter that gives no reading fails the read instead of dropping out of the total.
        var silent = new StandIns();
        // Replacing the first reference with a meter that returns null must make the total read
        // throw.
        silent.References[0] = (new SilentMeter(), StandIns.Cell);
        using ISwitchboard silentBoard = version == 1 ? silent.V1() : silent.V2();
        Assert.Throws<IOException>(() => silentBoard.GetCurrentTotalStandardReadingLbs());
    }

    [Fact]
    public void C1_LimitSwitchesSplitTheForceAndSetTheCorrectedPressureTrip()
    {
        var rig = new StandIns();
        var other = new DummyMeter();
        rig.References.Add((other, StandIns.Cell));
        using var board = rig.V2();

        // The 20000 lbf trip and 19000 lbf reset are split between two cells, 10000 and 9500 each,
        // which the cell turns into 0.4 and 0.38 mV/V on channel 1.
        board.SetLimitSwitchs(20000, 19000, 23.75);

        foreach (var meter in new[] { rig.Meter, other })
        {
            Assert.Equal(new[] { 1, 2 }, meter.LimitSwitches.Keys.Order());
            Assert.All(meter.LimitSwitches.Values, x => Assert.Equal((1, 0.4, 0.38, false, true), (x.Channel, Math.Round(x.Setpoint, 12), Math.Round(x.Resetpoint, 12), x.Latch, x.Direction)));
        }
        // 20000 lbf on 23.75 in² is 842.1 psi; the map's correction there is 10 + 842.1 x 20 / 1000.
        Assert.Equal(20000 / 23.75 * 1.02 + 10, rig.IO.PressureTrip, 9);

        // A negative force is expected to flip the switch direction to false.
        board.SetLimitSwitchs(-2000, -1000, 23.75);
        Assert.False(rig.Meter.LimitSwitches[1].Direction);
    }

    [Fact]
    public void C1_Refusals()
    {
        var rig = new StandIns();
        rig.References.Clear();
        using (var board = rig.V2())
        {
            Assert.False(board.ReadyToRun);
            Assert.Equal("No References Attached", Assert.Throws<ApplicationException>(() => board.GetCurrentTotalStandardReadingLbs()).Message);

            // TypeList is static and shared by all tests, so the guard keeps repeated runs from
            // listing ScaleMeter twice; a meter marked false then makes the Add itself throw.
            if (!MeterTypes.TypeList.Any(x => x.Item1 == typeof(ScaleMeter)))
                MeterTypes.TypeList.Add((typeof(ScaleMeter), "Scale", false));
            Assert.Equal("Invalid Reference Meter", Assert.Throws<ArgumentException>(() => rig.References.Add((new ScaleMeter(), StandIns.Cell))).Message);
        }

        Assert.Throws<ApplicationException>(() => new Switchboardv2(new List<double> { 0, 1 }, new double[,] { { 0, 0 } }, 1, 1, 1, ref rig.References, rig.Connections.Take(2).ToList()));
        Assert.Equal((1, 1), (rig.Stepper.OpenConnections, rig.IO.OpenConnections));
    }

    [Fact]
    public void C2_Switchboardv1DrivesItsOwnWiring()
    {
        var rig = new StandIns();
        using var board = rig.V1();
        Assert.Equal(4, rig.IO.PinsTurnedOffByHeartbeat.Count); // armed with the pins at construction

        rig.Stepper.SetAnalog(100);
        Assert.Equal(100, board.LoopPress);
        board.SetPumpSpeed(0.5);
        // Version 1 enables the pump on output 6 rather than 5 and takes loop pressure from the
        // stepper's analog input.
        Assert.Equal((0.5 * StandIns.PumpRatio, true), (rig.VFD.Frequency, rig.IO.GetOutput(1, 6)));
        board.OpenJackFillValve();
        Assert.True(rig.IO.GetOutput(1, 3));
        rig.Stepper.SetInput(1, true);
        // In version 1, stepper input 1 is the open sensor, and the tank reads low until input 3
        // is set.
        Assert.Equal((false, true, true), (board.PlungCloseSensor, board.PlungOpenSensor, board.TankLowLevelState));
        rig.Stepper.SetInput(3, true);
        Assert.False(board.TankLowLevelState);

        rig.Load(20000);
        Assert.Equal(20000, board.GetCurrentTotalStandardReadingLbs(), 6);
        board.SetLimitSwitchs(20000, 19000, 23.75);
        // A single reference takes the whole 20000 lbf, giving 0.8 mV/V, and version 1 leaves the
        // pressure trip at zero.
        Assert.Equal(0.8, Assert.Single(rig.Meter.LimitSwitches).Value.Setpoint, 12);
        Assert.Equal(0, rig.IO.PressureTrip);

        board.HeartbeatReset();
        Assert.Equal(new[] { new[] { 1, 6 }, new[] { 1, 3 }, new[] { 1, 4 }, new[] { 1, 2 } }, rig.IO.PinsTurnedOffByHeartbeat);
    }

    [Fact]
    public void C3_DevelopmentModelAnswersPumpPlungerAndDrain()
    {
        var board = Loop.DevelopmentRig();
        ISwitchboard rig = board;
        // Polls the model's loop pressure for up to five seconds until the condition holds.
        bool Reaches(Func<double, bool> pressure) => SpinWait.SpinUntil(() => pressure(board.LoopPress), 5000);

        board.SetPumpSpeed(30);
        Assert.True(Reaches(x => x > 10));
        // Pressure above 10 psi on the 23.75 in² area should show as more than 237.5 lbf.
        Assert.True(rig.GetCurrentTotalStandardReadingLbs() > 10 * 23.75);
        board.TurnPumpOff();
        // The pause lets pressure settle after the pump stops, so the held value is a fair
        // baseline for the drain check.
        Thread.Sleep(300);
        double held = board.LoopPress;

        board.OpenSysSlowDrainValve();
        Assert.True(Reaches(x => x < held - 5));
        board.CloseSysSlowDrainValve();
        Thread.Sleep(300);

        double before = board.LoopPress;
        board.PlungSetSpeed(1);
        Assert.True(Reaches(x => x > before + 10));
        board.PlungStop();
        // The development board is not in a using statement, so it is disposed of here.
        board.Dispose();
    }
}
