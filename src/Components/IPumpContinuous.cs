namespace Components
{
    /// <summary>
    /// Pump whose speed is set continuously.
    /// </summary>
    public interface IPumpContinuous
    {
        double Speed { get; }
        double MaxSpeed { get; }
        double MinSpeed { get; }
        double SpeedRes { get; }
        void SetSpeed(double speed);
        void Stop();
    }
}
