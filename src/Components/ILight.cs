namespace Components
{
    /// <summary>
    /// Indicator light. State is 0 for off, 1 for solid and 2 for flashing.
    /// </summary>
    public interface ILight
    {
        int State { get; }
        void TurnOn();
        void FlashLight();
        void TurnOff();
    }
}
