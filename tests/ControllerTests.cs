/*
 * Runs a StateMachine end to end through the Loop helper, against the development switchboard or a
 * StandIns rig, and checks what it does: ascending and descending to a force, going to zero and
 * stopping, plunger reset, manual control, softness, sensor calibration, parameter changes and
 * refusals. Most tests command a force with Command or GoTo, then poll with WaitFor. Meanwhile
 * OnScan, which the loop runs after each scan, gathers flags about what the controller did. A
 * Recording wrapper lists the switchboard calls so their order can be checked. Each test disposes
 * its Loop, which stops the control loop and disposes the controller.
 */
using AlveLio;
using Parameters;
using Switchboard;

/// <summary>
/// The xUnit collection is shared with RecorderTests, so tests of the two classes run one after
/// another rather than in parallel, and no two live control loops drive the machine at once.
/// </summary>
[Collection("Loop")]
public class ControllerTests
{
    // The reading band: SettleRangeReadingFraction of the reference capacity, 0.0005 x 100000 lbf.
    const double ReadingBandLbs = 50;

    [Fact]
    public void A1_AscendsToForceWithPumpThenPlunger()
    {
        using var loop = new Loop(Loop.DevelopmentRig());
        // OnScan runs on the loop's thread, and the flags are only ever set with |=, so a single
        // scan with the pump running or the plunger moving is kept for the rest of the run.
        bool pumped = false, plunged = false;
        loop.OnScan = () =>
        {
            pumped |= loop.Controller.PumpSpeed > 0;
            // Plunger movement counts only while the state is FineControl, so plunger motion
            // during coarse control does not satisfy the check.
            plunged |= loop.Controller.CurrentAutomateState == StateMachine.AutomateState.FineControl && loop.Controller.PlungSpeed != 0;
        };

        // GoTo returns false on timeout or as soon as any fatal error is queued; loop.ToString()
        // then gives the state, reading, speeds and errors as the failure message.
        Assert.True(loop.GoTo(20000), loop.ToString());

        Assert.True(loop.Controller.SystemSettled && loop.Controller.ReadingPossible);
        // For a set point of 20000 the reading must lie between 19950 and 20050 lbf.
        Assert.InRange(loop.Controller.StandardReadingLbs, 20000 - ReadingBandLbs, 20000 + ReadingBandLbs);
        Assert.True(pumped && plunged);
    }

    [Fact]
    public void A1_SecondStartRunsNoSecondLoop()
    {
        var rig = Recording.Wrap(Loop.DevelopmentRig(), out var recording);
        using var loop = new Loop(rig);
        // Calls made while the Loop was being constructed are dropped, so only the calls made by
        // starting are counted.
        recording.Calls.Clear();
        // A loop thread slow to start, as on a busy machine.
        recording.BeforeCall = name => { if (name == "TurnLightOff") Thread.Sleep(200); };

        // Command already calls Start once, and Start is called again at once, while the first
        // loop thread may still be held for 200 ms in TurnLightOff.
        loop.Command(0);
        loop.Controller.Start();
        int scans = loop.Scans;
        // Waiting for more than five further scans gives any second loop time to make its own
        // calls before they are counted.
        Assert.True(loop.WaitFor(() => loop.Scans > scans + 5));

        // The second Start returns at once, and each loop thread turns the light off once as it starts.
        Assert.Equal(1, recording.Names().Count(x => x == "HeartbeatReset"));
        Assert.Equal(1, recording.Names().Count(x => x == "TurnLightOff"));
    }

    [Fact]
    public void A2_DescendsToLowerForceThroughSlowDrain()
    {
        using var loop = new Loop(Loop.DevelopmentRig());
        // Settling at 8000 first makes the next set point lower than the current force.
        Assert.True(loop.GoTo(8000), loop.ToString());
        bool drained = false, pumped = false;
        loop.OnScan = () =>
        {
            drained |= !loop.Controller.ValveState;
            pumped |= loop.Controller.PumpSpeed > 0;
        };

        Assert.True(loop.GoTo(4000), loop.ToString());

        Assert.False(loop.Controller.Ascending);
        // For 4000 the reading must lie between 3950 and 4050 lbf.
        Assert.InRange(loop.Controller.StandardReadingLbs, 4000 - ReadingBandLbs, 4000 + ReadingBandLbs);
        // drained shows ValveState was false on at least one scan, and the final check shows it
        // true again once settled; pumped shows the pump never ran during the descent.
        Assert.True(drained);
        Assert.False(pumped);
        Assert.True(loop.Controller.ValveState);
    }

    [Fact]
    public void A3_GoesToZeroThenStopRemovesLoadAndRetractsPlunger()
    {
        var rig = Recording.Wrap(Loop.DevelopmentRig(), out var recording);
        using var loop = new Loop(rig);
        Assert.True(loop.GoTo(5000), loop.ToString());

        Assert.True(loop.GoTo(0), loop.ToString());
        Assert.InRange(loop.Controller.StandardReadingLbs, -ReadingBandLbs, ReadingBandLbs);
        Assert.Equal(0, loop.Controller.PlungSpeed); // stopped on leaving fine control

        // Only the calls made by StopLoopAsync remain for the order check.
        recording.Calls.Clear();
        // Wait returns false after 30 seconds if the stop has not finished, which fails the
        // assertion.
        Assert.True(loop.Controller.StopLoopAsync().Wait(TimeSpan.FromSeconds(30)));

        var expected = new[] { "TurnPumpOff", "PlungStop", "OpenJackDrainValve", "OpenSysSlowDrainValve", "OpenSysFastDrainValve", "PlungRetract" };
        var names = recording.Names();
        int found = 0;
        // The expected names are matched as a subsequence: found advances only when the next
        // expected name appears, so other calls may come in between, but all six must occur in
        // this order.
        foreach (var name in names)
            if (found < expected.Length && name == expected[found]) found++;
        Assert.True(found == expected.Length, string.Join(",", names));
        // The last PlungRetract call must carry StateMachine.DefaultRetractPos and the rig's
        // PlungMaxResetSpeed as its arguments.
        Assert.Equal(new object[] { StateMachine.DefaultRetractPos, rig.PlungMaxResetSpeed }, recording.Calls.Last(x => x.Name == "PlungRetract").Args);
        Assert.Equal(0, rig.PumpSpeed);
        Assert.False(loop.Controller.Controlling);
    }

    [Fact]
    public void A3_ConstructionDrainsUntilLoopPressureStopsFalling()
    {
        var rig = new StandIns();
        var board = rig.V2();
        rig.IO.SetAnalogInput(2, 1, 400);
        // Analog input (2,1) starts at 400, then the task lowers it every 100 ms from 350 down to
        // 0, in eight steps.
        var falling = Task.Run(async () =>
        {
            for (double pressure = 350; pressure >= 0; pressure -= 50)
            {
                await Task.Delay(100);
                rig.IO.SetAnalogInput(2, 1, pressure);
            }
        });

        using var loop = new Loop(board);

        // Right after construction the loop pressure already reads 0, which holds only if the
        // constructor waited while the pressure kept falling.
        Assert.Equal(0, loop.Controller.LoopPress);
        // Waiting on the task makes sure every pressure step has run before the test ends, and
        // surfaces any exception the task threw.
        falling.Wait();
    }

    [Fact]
    public void A4_PlungerCloseSensorWhileAscendingRunsPlungerReset()
    {
        var rig = new StandIns();
        using var loop = new Loop(rig.V2());
        rig.Load(1000);
        rig.IO.SetAnalogInput(2, 1, 40);
        // Outputs 2, 3 and 1 of module 1 are negated so that each field is true in the state its
        // name gives; the frequency is recorded as 0 whenever the drive is not running.
        var scans = new List<(bool Resetting, bool JackDrainClosed, bool JackFillClosed, bool SlowDrainOpen, bool FastDrainOpen, double Plunger, double Frequency)>();
        loop.OnScan = () =>
        {
            // The lock is needed because the loop thread appends to the list while the test thread
            // reads it.
            lock (scans) scans.Add((loop.Controller.ResettingPlung, rig.IO.GetOutput(1, 4), !rig.IO.GetOutput(1, 3), !rig.IO.GetOutput(1, 2), !rig.IO.GetOutput(1, 1),
                loop.Controller.Switchboard.PlungPos, rig.VFD.Running ? rig.VFD.Frequency : 0));
        };
        loop.Command(20000);
        Assert.True(loop.WaitFor(() => rig.VFD.Running), loop.ToString());

        rig.Stepper.SetInput(2, true);
        // The wait succeeds only on a resetting scan that runs the drive at 0.333 times PumpRatio,
        // within 10 seconds.
        Assert.True(loop.WaitFor(() => { lock (scans) return scans.Any(x => x.Resetting && x.Frequency == 0.333 * StandIns.PumpRatio); }, 10));
        rig.Stepper.SetInput(2, false);

        lock (scans)
        {
            Assert.Contains(scans, x => x.Resetting && x.JackDrainClosed && x.JackFillClosed && x.SlowDrainOpen && x.FastDrainOpen);
            // The final scan must show the plunger at position 0.25.
            Assert.Equal(0.25, scans.Last().Plunger);
        }
        // The jack pressure moving again shows the circuits balanced: the reset completes.
        rig.Load(1500);
        // The reset must finish within 10 seconds of the load change.
        Assert.True(loop.WaitFor(() => !loop.Controller.ResettingPlung, 10));
        rig.Load(0);
        // Load and loop pressure are returned to zero before the loop is disposed.
        rig.IO.SetAnalogInput(2, 1, 0);
    }

    [Fact]
    public void A5_ManualControlStopsPumpAndPlungerAndHoldsTheLoop()
    {
        var rig = Loop.DevelopmentRig();
        using var loop = new Loop(rig);
        rig.SetPumpSpeed(30);
        // Setting the speeds directly on the rig means the zeros checked below can only come from
        // EngageManualControl.
        rig.PlungSetSpeed(1);

        loop.Controller.EngageManualControl();
        Assert.Equal(0, rig.PumpSpeed);
        Assert.Equal(0, rig.PlungSpeed);
        Assert.Equal(StateMachine.AutomateState.ManualControl, loop.Controller.CurrentAutomateState);
        loop.Controller.DisengageManualControl();
        // Disengaging returns the controller to CoarseControl.
        Assert.Equal(StateMachine.AutomateState.CoarseControl, loop.Controller.CurrentAutomateState);

        loop.Command(20000);
        Assert.True(loop.WaitFor(() => rig.PumpSpeed > 0), loop.ToString());
        loop.Controller.EngageManualControl();
        int scans = loop.Scans;
        // The scan under way when manual control is engaged may still set the pump.
        Assert.True(loop.WaitFor(() => loop.Scans > scans + 1));
        // The pump is turned off by hand after that scan; ten further scans must then leave both
        // pump and plunger at 0.
        rig.TurnPumpOff();
        scans = loop.Scans;
        Assert.True(loop.WaitFor(() => loop.Scans > scans + 10));
        Assert.Equal(0, rig.PumpSpeed);
        Assert.Equal(0, rig.PlungSpeed);

        loop.Controller.DisengageManualControl();
        Assert.Equal(StateMachine.AutomateState.CoarseControl, loop.Controller.CurrentAutomateState);
        // With the set point still at 20000, the pump must start again within 5 seconds of leaving
        // manual control.
        Assert.True(loop.WaitFor(() => rig.PumpSpeed > 0, 5));
    }

    [Fact]
    public void A6_SoftnessIsRefusedUntilThereIsData()
    {
        using var loop = new Loop(Loop.DevelopmentRig());
        foreach (StateMachine.SoftnessTypes type in Enum.GetValues<StateMachine.SoftnessTypes>())
            Assert.Equal("Not enough data", Assert.Throws<ApplicationException>(() => loop.Controller.GetSoftness(type)).Message);

        Assert.True(loop.GoTo(5000), loop.ToString());

        // After a controlled ascent to 5000, pump softness is available and positive.
        Assert.True(loop.Controller.GetSoftness(StateMachine.SoftnessTypes.PumpSoftness) > 0);
    }

    [Fact]
    public void A7_PressureSensorCalibrationReachesTheSensor()
    {
        var rig = new StandIns();
        using var loop = new Loop(rig.V2());

        // On the old calibration (pressure = analog) 2 reads as zero and 52 as 100: pressure = 2 x analog - 4.
        var coefficients = loop.Controller.UpdatePressureSensorCalibration(2, 100, 52);

        // The coefficients come lowest order first: pressure = -4 + 2 x analog.
        Assert.Equal(new List<double> { -4, 2 }, coefficients);
        Assert.Equal(new double[] { -4, 2 }, rig.IO.PressureSensorCal);
        rig.IO.SetAnalogInput(2, 1, 27);
        // An analog reading of 27 now reads as 2 x 27 - 4 = 50.
        Assert.Equal(50, loop.Controller.Switchboard.LoopPress);
    }

    [Theory]
    [InlineData(2, 0, 52)] // second pressure not above zero
    [InlineData(0, 100, 52)] // zero reading at the calibration's zero
    [InlineData(2, 100, 2)] // no span between the readings
    public void A7_PressureSensorCalibrationRefusals(double zeroReading, double secondPressure, double secondReading)
    {
        var rig = new StandIns();
        using var loop = new Loop(rig.V2());

        Assert.Throws<ArgumentException>(() => loop.Controller.UpdatePressureSensorCalibration(zeroReading, secondPressure, secondReading));
        // Each refused calibration throws and leaves the sensor on its construction coefficients {
        // 0, 1 }.
        Assert.Equal(new double[] { 0, 1 }, rig.IO.PressureSensorCal);
    }

    [Fact]
    public void A8_MachineAndInstrumentChangesReachTheControllers()
    {
        using var loop = new Loop(Loop.DevelopmentRig());
        var machine = Loop.DevelopmentMachine();
        machine.MaxPumpSpeed = 20;
        loop.Controller.UpdatedMachineParameters(machine);
        // Half of min(10000 psi, 100000 lbf / 23.75 in²): any force below 50000 lbf is settled at 20000.
        loop.Controller.SettleRangeFraction = 0.5;
        // The reading band is also made half of that range, so SystemSettled and ReadingPossible
        // can both hold far below 20000 lbf.
        loop.Controller.SettleRangeReadingFraction = 0.5;
        double fastestPump = 0;
        loop.OnScan = () => fastestPump = Math.Max(fastestPump, loop.Controller.PumpSpeed);

        // The timeout is 5 seconds, and the reading is checked right after to be still under 10000
        // lbf.
        Assert.True(loop.GoTo(20000, 5), loop.ToString());
        Assert.True(loop.Controller.StandardReadingLbs < 10000);
        // Control goes on after the settled report, so the reading still rises past 5000.
        Assert.True(loop.WaitFor(() => loop.Controller.StandardReadingLbs > 5000));
        // The fastest pump speed seen must not exceed the new maximum of 20, and must be at least
        // 10.
        Assert.InRange(fastestPump, 10, 20);
        // Softness data gathered during that ascent is enough for this call not to throw.
        loop.Controller.GetSoftness(StateMachine.SoftnessTypes.PumpSoftness);

        loop.Controller.NewInstrument();
        // NewInstrument with no arguments leaves the controller without softness data again, so
        // the same call is refused.
        Assert.Throws<ApplicationException>(() => loop.Controller.GetSoftness(StateMachine.SoftnessTypes.PumpSoftness));
    }

    [Fact]
    public void A8_ConstructionSetsTheContactThresholdAndTampdown()
    {
        var rig = new StandIns();
        // With newInstrument false, NewInstrument is never called, so the tampdown of 1 comes from
        // construction alone.
        using var loop = new Loop(rig.V2(), newInstrument: false);
        Assert.Equal(1, loop.Controller.OvershootTampdown);

        // 2 lbf is under the contact threshold, 1 psi of 10000 (23.75 lbf): a set point of 1 lbf
        // is approached from below.
        rig.Load(2);
        loop.Controller.UpdateSetPoint(1, true);
        Assert.True(loop.Controller.Ascending);
    }

    [Fact]
    public void A8_SpeedMapLookup()
    {
        // Each row pairs an input with a value; lookups outside the rows take the nearest row's
        // value, and lookups between rows interpolate linearly: 500 lies halfway from 0 to 1000,
        // giving 2, and 1500 lies halfway from 1000 to 2000, giving 5.
        var map = new double[,] { { 0, 1 }, { 1000, 3 }, { 2000, 7 } };
        using var loop = new Loop(new StandIns().V2());

        Assert.Equal(1, loop.Controller.GetValueFromMap(map, -5)); // below the first row
        Assert.Equal(2, loop.Controller.GetValueFromMap(map, 500)); // between rows
        Assert.Equal(5, loop.Controller.GetValueFromMap(map, 1500)); // between the next rows
        Assert.Equal(7, loop.Controller.GetValueFromMap(map, 5000)); // above the last row
    }

    [Fact]
    public void A9_Refusals()
    {
        // The messages are compared exactly as the controller spells them.
        Assert.Equal("Invalid Congiguration Version", Assert.Throws<ApplicationException>(() => new Loop(Loop.DevelopmentRig(), configurationVersion: "v9")).Message);
        Assert.Equal("No Machine Selected/Invalid Machine File", Assert.Throws<NullReferenceException>(() => new StateMachine(null, new StandIns().V2(), ConfigruationVersions.V1,
            TimeSpan.Zero, null, null, 0, 0, 0, 0, 0, 0, 0, 0, null, 0, 0, 0, 0, 0, 0)).Message);

        var noReferences = new StandIns();
        noReferences.References.Clear();
        using (var loop = new Loop(noReferences.V2()))
        {
            loop.Controller.Start();
            // Start reports the missing reference cell as a single fatal error, which Loop's
            // FatalError handler queues in Errors.
            Assert.Equal(new[] { "No Reference Cell Specified" }, loop.Errors);
        }

        using (var loop = new Loop(Loop.DevelopmentRig()))
        {
            Assert.False(loop.GoTo(300000, 10));
            // Exactly one error is queued, and it ends with "SetPoint too high"; Controlling is
            // then false.
            Assert.EndsWith("SetPoint too high", Assert.Single(loop.Errors));
            Assert.False(loop.Controller.Controlling);
        }

        // The same error while the pump runs: the loop ends with the pump off and the load drained.
        using (var loop = new Loop(Loop.DevelopmentRig()))
        {
            loop.Command(20000);
            Assert.True(loop.WaitFor(() => loop.Controller.PumpSpeed > 0), loop.ToString());
            loop.Controller.UpdateSetPoint(300000, true);
            // SpinUntil waits up to 30000 ms for the first error; after that the pump must be
            // stopped and contact lost.
            Assert.True(SpinWait.SpinUntil(() => !loop.Errors.IsEmpty, 30000));
            Assert.Equal(0, loop.Controller.PumpSpeed);
            Assert.False(loop.Controller.Contact);
        }
    }

    [Fact]
    public void A10_LightsReachTheSwitchboard()
    {
        var rig = Recording.Wrap(Loop.DevelopmentRig(), out var recording);
        using var loop = new Loop(rig);
        recording.Calls.Clear();

        loop.Controller.TurnLightOn();
        loop.Controller.FlashLight();
        loop.Controller.TurnLightOff();

        // HeartbeatReset comes before TurnLightOn and before TurnLightOff, but not before
        // FlashLight.
        Assert.Equal(new[] { "HeartbeatReset", "TurnLightOn", "FlashLight", "HeartbeatReset", "TurnLightOff" }, recording.Names());
    }
}
