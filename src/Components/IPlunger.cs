namespace Components
{
    /// <summary>
    /// Plunger for fine pressure moves. Position is a fraction of its range.
    /// </summary>
    public interface IPlunger
    {
        double Position { get; }
        double SpeedRes { get; }
        double Speed { get; }
        double MaxSpeed { get; }
        double ResetSpeed { get; }
        double MaxLowPressureRetractSpeed { get; }
        bool SetSpeed(double commandedSpeed);
        bool Stop();
        bool Zero(double position);
        void MoveTo(double position, double speed);
        void Retract(double position, double speed);
        bool GetMovingStatus();
    }
}
