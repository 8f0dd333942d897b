/*
 * Tests each device component against the in-memory stub drivers. Each test builds the component
 * on a fresh ProOpen, ADStepper or FujiMiniVFD and sets the stub's inputs as the hardware would.
 * It then checks both what the component reports and the outputs it wrote back. Polarity theories
 * run each switching component with both an active-high and an active-low output.
 */
using Components;
using IOModules;
using StepperDrivers;
using VFDs;

public class ComponentTests
{
    /// <summary>
    /// Stubs share state per connection name, so a Guid in the name gives each test its own module
    /// or driver.
    /// </summary>
    static ProOpen IO() => new ProOpen("io-" + Guid.NewGuid());
    static ADStepper Stepper() => new ADStepper("", "stepper-" + Guid.NewGuid());

    [Fact]
    public void D1_PressureSensorsReadTheirInputThroughTheCalibration()
    {
        var io = IO();
        // The constructor writes the coefficients to the module. Pressure evaluates them on analog
        // input 2,1: with 4 that is 1 + 8 + 8 = 17.
        var proOpen = new ProOpenPressureSensor(io, new List<double> { 1, 2, 0.5 }, 2, 1);
        Assert.Equal(new double[] { 1, 2, 0.5 }, io.PressureSensorCal);
        io.SetAnalogInput(2, 1, 4);
        Assert.Equal(1 + 2 * 4 + 0.5 * 16, proOpen.Pressure);

        var stepper = Stepper();
        var stepperSensor = new StepperPressureSensor(stepper, new List<double> { 1, 2, 0.5 });
        stepper.SetAnalog(4);
        Assert.Equal(1 + 2 * 4 + 0.5 * 16, stepperSensor.Pressure);

        // On calibration 10 + 2 x analog, 30 (analog 10) reads as zero and 50 (analog 20) as 100.
        var sensors = new IPressureSensor[] { new ProOpenPressureSensor(io, new List<double> { 10, 2 }, 2, 1), new StepperPressureSensor(stepper, new List<double> { 10, 2 }) };
        foreach (var sensor in sensors)
            Assert.Equal(new List<double> { -100, 10 }, sensor.UpdateCalibration(30, 100, 50));
        Assert.Equal(new double[] { -100, 10 }, io.PressureSensorCal);
        // Both sensors still see analog 4, so each reads -100 + 40 = -60.
        Assert.All(sensors, sensor => Assert.Equal(-100 + 10 * 4, sensor.Pressure));
        Assert.Throws<ArgumentException>(() => stepperSensor.UpdateCalibration(1, -5, 2));
    }

    [Fact]
    public void D2_DiscreteSensors()
    {
        var io = IO();
        var proOpen = new ProOpenSensor(io, 2, 2);
        // State turns true only above 4096, so 4096 itself reads false.
        io.SetAnalogInput(2, 2, 4096);
        Assert.False(proOpen.State);
        io.SetAnalogInput(2, 2, 4097);
        Assert.True(proOpen.State);

        var stepper = Stepper();
        var stepperSensor = new StepperSensor(stepper, 3);
        Assert.False(stepperSensor.State);
        stepper.SetInput(3, true);
        Assert.True(stepperSensor.State);
    }

    [Fact]
    public void D3_FujiVFDPumpSetsFrequencyByTheRatioAndEnables()
    {
        var vfd = new FujiMiniVFD("vfd-" + Guid.NewGuid());
        var io = IO();
        var pump = new FujiVFDPump(new object[] { vfd, io }, 30, new[] { 1, 5 });
        // With a ratio of 30, the limits and resolution are the frequency values 90, 4 and 0.1
        // divided by 30.
        Assert.Equal((90 / 30.0, 4 / 30.0, 0.1 / 30), (pump.MaxSpeed, pump.MinSpeed, pump.SpeedRes));

        pump.SetSpeed(2);
        // Speed 2 sets frequency 2 × 30 = 60, starts the drive and sets enable output 1,5.
        Assert.Equal((60.0, true, true, 2.0), (vfd.Frequency, vfd.Running, io.GetOutput(1, 5), pump.Speed));
        pump.Stop();
        Assert.Equal((false, false, 0.0), (vfd.Running, io.GetOutput(1, 5), pump.Speed));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void D4_ProOpenLightDrivesSolidAndFlashPins(bool polarity)
    {
        var io = IO();
        var light = new ProOpenLight(io, "0,1,0,2", polarity);
        // The string holds two module,pin pairs, solid first and flash second. Building the light
        // drives both to the inactive level !polarity.
        Assert.Equal((!polarity, !polarity, 0), (io.GetOutput(0, 1), io.GetOutput(0, 2), light.State));

        light.TurnOn();
        Assert.Equal((polarity, 1), (io.GetOutput(0, 1), light.State));
        light.FlashLight();
        Assert.Equal((!polarity, polarity, 2), (io.GetOutput(0, 1), io.GetOutput(0, 2), light.State));
        light.TurnOff();
        Assert.Equal((!polarity, !polarity, 0), (io.GetOutput(0, 1), io.GetOutput(0, 2), light.State));

        // A string with only one pair fails to build.
        Assert.ThrowsAny<Exception>(() => new ProOpenLight(io, "0,1", polarity));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void D5_PumpsSwitchWithTheirPolarity(bool polarity)
    {
        var io = IO();
        var proOpen = new ProOpenPump(io, "1,6", polarity);
        Assert.Equal(!polarity, io.GetOutput(1, 6));
        proOpen.TurnOn();
        Assert.Equal(polarity, io.GetOutput(1, 6));
        proOpen.TurnOff();
        Assert.Equal(!polarity, io.GetOutput(1, 6));
        proOpen.TurnOn();
        Assert.Equal(polarity, io.GetOutput(1, 6));

        // The driver's outputs already read true (the pump off for polarity false) when it is built.
        var stepper = Stepper();
        stepper.SetOutput(true, 0);
        stepper.SetOutput(true, 1);
        var stepperPump = new StepperPump(stepper, 0, polarity);
        stepperPump.TurnOn();
        Assert.Equal(polarity, stepper.GetOutput(0));
        stepperPump.TurnOff();
        Assert.Equal(!polarity, stepper.GetOutput(0));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void D6_ShutoffValvesOpenAndCloseWithTheirPolarity(bool polarity)
    {
        var io = IO();
        var stepper = Stepper();
        var valves = new (IShutoffValve Valve, Func<bool> Output)[]
        {
            (new ProOpenShutoffValve(io, "1,2", polarity), () => io.GetOutput(1, 2)),
            (new StepperShutoffValve(stepper, "", polarity), () => stepper.GetOutput(0)),
        };
        foreach (var (valve, output) in valves)
        {
            valve.Open();
            // State follows the driven level, so with polarity false an opened valve reports
            // false.
            Assert.Equal((polarity, polarity), (output(), valve.State));
            valve.Close();
            Assert.Equal((!polarity, !polarity), (output(), valve.State));
        }

        // Built on a driver whose output already reads a state, the valve reports the state that
        // Open or Close would have set.
        foreach (bool output in new[] { true, false })
        {
            var driver = Stepper();
            driver.SetOutput(output, 1);
            // Only output 1 is set beforehand, and State must match it for both levels and both
            // polarities.
            Assert.Equal(output, new StepperShutoffValve(driver, "", polarity).State);
        }
    }

    [Fact]
    public void D7_StepperPlungerSpeedsHomingAndMoves()
    {
        var stepper = Stepper();
        var plunger = new StepperPlunger(stepper, 1, 2, 8000);

        // Speeds are geared, truncated to the 0.0042 resolution and carry the driver's sign.
        plunger.SetSpeed(0.005);
        // 0.005 becomes 0.0042 at the plunger and -0.0084 at the jog, which is doubled and
        // negated.
        Assert.Equal((true, -0.0084), (stepper.GetMovingStatus(), Math.Round(stepper.JogSpeed, 12)));
        Assert.Equal(0.0042, plunger.Speed, 12);
        plunger.SetSpeed(-100);
        // -100 comes out positive and capped at the largest multiple of 0.0042 below 50.
        Assert.Equal((int)(50 / 0.0042) * 0.0042, stepper.JogSpeed, 9);
        plunger.SetSpeed(0.001);
        // 0.001 truncates to zero at this resolution, so the jog is stopped.
        Assert.False(stepper.GetMovingStatus());

        plunger.Zero(0.5);
        // Position is a fraction of 8000 steps, negated, so 0.5 gives -4000 after feeding to
        // sensor 1.
        Assert.Equal((1, -4000.0, 0.5), (stepper.FedToSensor, stepper.GetPos(), plunger.Position));
        // Away from the driver's zero it is taken as homed already: no feed to the sensor.
        new ADStepper("", stepper.ConnectionName).FeedToSensor(0, true);
        // The second ADStepper on the same connection reset the feed marker to 0, so 0.25 only
        // sets the position to -2000.
        plunger.Zero(0.25);
        Assert.Equal((0, -2000.0), (stepper.FedToSensor, stepper.GetPos()));

        plunger.MoveTo(0.3, 5);
        Assert.Equal((-2400.0, 10.0, 0.3), (stepper.GetPos(), stepper.Velocity, plunger.Position));
        plunger.Retract(0.125, 100);
        // Move speed is doubled too, from 5 to 10, while 100 is capped at 50. A position of 0.125
        // gives -1000.
        Assert.Equal((-1000.0, 50.0, 0.125), (stepper.GetPos(), stepper.Velocity, plunger.Position));
    }
}
