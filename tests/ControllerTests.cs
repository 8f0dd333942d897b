using AlveLio;
using Switchboard;

[Collection("Loop")]
public class ControllerTests
{
    // The reading band: SettleRangeReadingFraction of the reference capacity, 0.0005 x 100000 lbf.
    const double ReadingBandLbs = 50;

    [Fact]
    public void A1_AscendsToForceWithPumpThenPlunger()
    {
        using var loop = new Loop(Loop.DevelopmentRig());
        bool pumped = false, plunged = false;
        loop.OnScan = () =>
        {
            pumped |= loop.Controller.PumpSpeed > 0;
            plunged |= loop.Controller.CurrentAutomateState == StateMachine.AutomateState.FineControl && loop.Controller.PlungSpeed != 0;
        };

        Assert.True(loop.GoTo(20000), string.Join("; ", loop.Errors));

        Assert.True(loop.Controller.SystemSettled && loop.Controller.ReadingPossible);
        Assert.InRange(loop.Controller.StandardReadingLbs, 20000 - ReadingBandLbs, 20000 + ReadingBandLbs);
        Assert.True(pumped && plunged);
    }
}
