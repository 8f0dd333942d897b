using AlveLio;
using Parameters;

public class ControlRuleTests
{
    [Fact]
    public void E1_NormalPIDFullSpeedBeforeContactThenFromThePressureError()
    {
        double speed = double.NaN;
        var controller = new ContinuousControllerNormalPID(10, 0.01, 1, x => speed = x) { SetPoint = 1000 };
        var now = DateTime.Now;
        void Scan(bool contact) => controller.Control(now, TimeSpan.FromMilliseconds(50), new[] { 0.0 }, 100, 1, false, 0, contact, DateTime.MinValue, 10000);

        Scan(contact: false);
        Assert.Equal(10, speed);

        // Softness 1 / 2500 at the set point: gain 0.0004 / ln(1000)², times the error of 900.
        double proportional = 0.0004 / Math.Pow(Math.Log(1000), 2) * 900;
        Scan(contact: true);
        Assert.Equal(proportional, speed, 12);

        // From the third pass a speed within one resolution of the last is pushed a full step.
        Scan(contact: true);
        Assert.Equal(proportional + 0.01, speed, 12);
    }

    [Fact]
    public void E1_NormalPIDIntegralGainDoesNotCompoundWhileOvershot()
    {
        var controller = new ContinuousControllerNormalPID(10, 0.01, 1, x => { }) { SetPoint = 1000 };
        var now = DateTime.Now;
        void Scan(double pressure)
        {
            now = now.AddMilliseconds(50);
            controller.Control(now, TimeSpan.FromMilliseconds(50), new[] { 0.0 }, pressure, 1, false, 0, true, DateTime.MinValue, 10000);
        }

        Scan(995); // within the engagement range (10 psi): the integral engages
        double engaged = controller.GainI;
        Assert.True(engaged > 0);
        // Overshot by more than the engagement range, at a slow speed, for several scans.
        for (int i = 0; i < 5; i++)
            Scan(1020);
        Assert.True(controller.GainI <= 2 * engaged, $"{controller.GainI} against {engaged}");
    }

    [Fact]
    public void E2_PidProportionalIntegralPerMillisecondDerivativeAndClamp()
    {
        var pid = new Pid(2, 0.5, 3, 100, -100) { SetPoint = 10, ProcessVariable = 4 };
        Assert.Equal(12, pid.ControlVariable(TimeSpan.Zero)); // no time elapsed: no integral, no derivative

        pid.ProcessVariable = 6;
        // 2 x 4 + integral 0.5 x 4 x 4 ms - derivative 3 x (6 - 4) / 4 ms
        Assert.Equal(8 + 8 - 1.5, pid.ControlVariable(TimeSpan.FromMilliseconds(4)));

        pid.OutputMax = 10;
        Assert.Equal(10, pid.ControlVariable(TimeSpan.FromMilliseconds(1)));
        Assert.Equal(10, pid.IntegralTerm); // the integral term itself is not clamped
        pid.ProcessVariable = 30;
        pid.OutputMin = -20;
        Assert.Equal(-20, pid.ControlVariable(TimeSpan.Zero));
    }

    [Fact]
    public void E2_SoftnessIsTheMedianOfUsableSamples()
    {
        double Softness(double control) => control / 2 * Math.Pow(Math.Log(100), 2);
        var data = new List<SoftnessCalcs.LookbackData>
        {
            new SoftnessCalcs.LookbackData(4, 100, 2),
            new SoftnessCalcs.LookbackData(1, 100, 2),
            new SoftnessCalcs.LookbackData(9, 0.5, 2), // pressure not above 1
            new SoftnessCalcs.LookbackData(9, 100, 0), // no change
            new SoftnessCalcs.LookbackData(2, 100, 2),
        };
        Assert.Equal(Softness(2), SoftnessCalcs.GetSoftness(data), 12);
        Assert.Equal(1 / 2.0, SoftnessCalcs.GetControlDerivRatio(Softness(1), 100), 12); // control 1 over slope 2
        Assert.Throws<ApplicationException>(() => SoftnessCalcs.GetSoftness(data.Skip(2).Take(2).ToList()));
    }

    [Theory]
    [InlineData("lbf", 1)]
    [InlineData("kgf", 2.20462262185)]
    [InlineData("N", 0.224808943871)]
    [InlineData("kN", 224.808943871)]
    public void E2_LoadCellConversionsInTheCellsUnit(string unit, double lbfPerUnit)
    {
        // 3 mV/V per unit of force with a 1 mV/V offset, and back.
        var cell = new LoadCellParameters("Test", "1", unit, new double[] { 1, 3 }, new double[] { -1 / 3.0, 1 / 3.0 }, 1000);
        Assert.Equal(7, ParameterCalculations.ConvertToMVV(2 * lbfPerUnit, cell), 9);
        Assert.Equal(2 * lbfPerUnit, ParameterCalculations.ConvertToLbs(7, cell), 9);
    }

    [Fact]
    public void E2_UnknownUnitIsRefused()
    {
        var cell = new LoadCellParameters("Test", "1", "ton", new double[] { 0, 1 }, new double[] { 0, 1 }, 1000);
        Assert.Throws<ArgumentException>(() => ParameterCalculations.ConvertToLbs(1, cell));
    }

    [Theory]
    [InlineData(835, true, true)] // a minimum pump run would carry past the set point
    [InlineData(830, true, false)] // far enough to run
    [InlineData(835, false, false)] // before contact it is never too close
    public void E2_PumpTooCloseCheck(double pressure, bool contact, bool tooClose)
    {
        // The pump controller as StateMachine builds it: minimum 10, softness 12000. At 842 psi a
        // 200 ms run at minimum speed moves 10 / (12000 / ln(842)²) x 200 = 7.6 psi, 7.9 with margin.
        var pump = new ContinuousController(10, 60, 0.1, 12000, 1500, x => { }, 1, null);
        Assert.Equal(tooClose, pump.EvaluteIfTooClose(842, pressure, TimeSpan.FromMilliseconds(200), contact));
    }

    [Theory]
    [InlineData(16, true, 0.0, 1, 5, true)] // error within the engagement range
    [InlineData(15, true, 0.0, 1, 5, false)] // not past the first passes
    [InlineData(16, false, 0.0, 1, 5, false)] // no contact
    [InlineData(16, true, -0.1, 1, 50, true)] // larger error, but moving the right way
    [InlineData(16, true, 0.1, 1, 50, false)] // pressure moving the wrong way
    [InlineData(16, true, -0.1, 1, 150, false)] // beyond the largest engagement range
    public void E2_PlungerIntegralEngagement(int passes, bool contact, double deriv, double plungerSpeed, double error, bool engage)
    {
        // The plunger controller as StateMachine builds it: ranges 0.001 and 0.01 of 10000 psi.
        var plunger = new ContinuousController(0, 10, 0.0000072, 20, 1500, x => { }, 1, x => { }, 0.01, 1, 25, 100, 1, new double[3], 1, 1, 5, 0.001, 0.01, 0.0005)
        {
            SetPoint = 842, PassCounter = passes, Softness = 20,
        };
        Assert.Equal(engage, plunger.CheckToEngageIntegral(contact, new[] { deriv }, 1, plungerSpeed, error, 10000));
    }

    [Fact]
    public void E2_DiscreteValveRunsWaitsOnTheBurstThenCompletes()
    {
        var actions = new List<string>();
        var valve = new DiscreteController(-153, -153, 10000, TimeSpan.FromMilliseconds(50), TimeSpan.FromMilliseconds(100), () => actions.Add("open"), () => actions.Add("close"))
        {
            SetPoint = 100,
        };
        var start = DateTime.Now;

        valve.Control(start, 400, 0, 400, 0, false, true);
        Assert.Equal(DiscreteController.Actions.Run, valve.CurrentAction);

        // Draining at 105 psi, five minimum runs would pass the set point: wait for the burst.
        valve.Control(start.AddSeconds(1), 105, -0.2, 105, -0.2, true, true);
        Assert.Equal((DiscreteController.State.WaitingOnBurst, DiscreteController.Actions.Wait), (valve.CurrentState, valve.CurrentAction));

        // The burst has settled at 102: even one minimum run is too close, so the valve is done.
        valve.Control(start.AddSeconds(10), 102, 0, 102, 0, false, true);
        Assert.Equal((DiscreteController.State.TooCloseToTry, DiscreteController.Actions.Complete), (valve.CurrentState, valve.CurrentAction));
        Assert.Equal(new[] { "open", "close", "close" }, actions);
        Assert.Equal(3, valve.BurstingLookbackData.Single().StartPressure - valve.BurstingLookbackData.Single().EndPressure);
    }

    static (PlungerResetter Resetter, List<string> Log) Resetter()
    {
        var log = new List<string>();
        double position = 0;
        var resetter = new PlungerResetter(speed => log.Add($"pump {speed}"), () => log.Add("pump off"),
            target => { log.Add($"retract {target}"); position = target; }, () => log.Add("open jack fill"), () => log.Add("close jack fill"),
            () => log.Add("open jack drain"), () => log.Add("close jack drain"), () => log.Add("open fast drain"), () => log.Add("open slow drain"),
            () => log.Add("close drains"), () => log.Add("stop plunger"), speed => log.Add($"plunger {speed}"), () => position);
        return (resetter, log);
    }

    [Fact]
    public void A4_PlungerResetterDescendingSequence()
    {
        var (resetter, log) = Resetter();
        // (loop pressure, jack slope, state after): jack at 300 psi throughout.
        var steps = new (double Loop, double JackDeriv, PlungerResetter.State State)[]
        {
            (600, 0, PlungerResetter.State.WaitingForDrain), // jack valves closed
            (600, 0, PlungerResetter.State.WaitingForDrain), // slow drain until the loop is under 500
            (400, 0, PlungerResetter.State.Retract),
            (400, 0, PlungerResetter.State.WaitingForRetract),
            (400, 0, PlungerResetter.State.RetractDone),
            (10, 0, PlungerResetter.State.Pumping), // loop correction is now 10
            (200, 0, PlungerResetter.State.Pumping), // under jack plus correction, 310
            (320, 0, PlungerResetter.State.PressureEqualize),
            (400, 0, PlungerResetter.State.PressureEqualize),
            (305, 0, PlungerResetter.State.DrainingFromJack),
            (305, 1, PlungerResetter.State.Complete),
        };
        foreach (var step in steps)
        {
            resetter.Control(false, true, step.Loop, 0, 300, step.JackDeriv, 0.9, 2);
            Assert.Equal(step.State, resetter.CurrentState);
        }

        Assert.Equal(new[]
        {
            "close jack drain", "close jack fill", "open slow drain", "open slow drain", "open fast drain", "retract 0.75",
            "stop plunger", "close drains", "pump 0.333", "close jack fill", "pump off", "plunger -2", "plunger -2", "open jack drain",
            "open jack drain", "open jack fill", "stop plunger",
        }, log);
    }

    [Fact]
    public void A4_PlungerResetterAscendingWithoutRoomForCoarse()
    {
        var (resetter, log) = Resetter();
        var steps = new (double Loop, double JackDeriv, PlungerResetter.State State)[]
        {
            (400, 0, PlungerResetter.State.WaitingForDrain),
            (400, 0, PlungerResetter.State.Retract),
            (400, 0, PlungerResetter.State.WaitingForRetract),
            (400, 0, PlungerResetter.State.RetractDone),
            (10, 0, PlungerResetter.State.Pumping),
            (320, 0, PlungerResetter.State.IntermediatePlungerControl),
            (400, 0.1, PlungerResetter.State.IntermediatePlungerControl), // down to 5 under 310
            (300, 0.1, PlungerResetter.State.PlungerControl),
            (300, 0.2, PlungerResetter.State.PlungerControl), // until the jack moves 3 x faster than at the start
            (300, 0.4, PlungerResetter.State.Complete),
        };
        foreach (var step in steps)
        {
            resetter.Control(true, false, step.Loop, 0, 300, step.JackDeriv, 0.1, 2);
            Assert.Equal(step.State, resetter.CurrentState);
        }

        Assert.Equal(new[]
        {
            "close jack drain", "close jack fill", "open slow drain", "open fast drain", "retract 0.25", "stop plunger", "close drains",
            "pump 0.333", "pump off", "plunger -2", "open jack fill", "plunger -2", "plunger 2", "open jack drain", "stop plunger",
        }, log);
    }

    [Fact]
    public void A4_PlungerResetterWaitsForTheRetractToHappen()
    {
        double position = 0.9;
        var resetter = new PlungerResetter(x => { }, () => { }, target => { }, () => { }, () => { }, () => { }, () => { }, () => { }, () => { }, () => { }, () => { }, x => { }, () => position);
        void Cycle(PlungerResetter.State state)
        {
            resetter.Control(true, false, 400, 0, 300, 0, 0.1, 2);
            Assert.Equal(state, resetter.CurrentState);
        }

        Cycle(PlungerResetter.State.WaitingForDrain);
        Cycle(PlungerResetter.State.Retract);
        Cycle(PlungerResetter.State.WaitingForRetract);
        Cycle(PlungerResetter.State.WaitingForRetract); // not started one cycle after the command
        position = 0.25;
        Cycle(PlungerResetter.State.WaitingForRetract); // moved
        Cycle(PlungerResetter.State.RetractDone); // and still
    }
}
