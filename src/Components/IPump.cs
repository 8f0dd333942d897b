namespace Components
{
    /// <summary>
    /// Pump that is only switched on and off.
    /// </summary>
    public interface IPump
    {
        bool State { get; }
        bool TurnOn();
        bool TurnOff();
    }
}
