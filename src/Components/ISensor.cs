namespace Components
{
    /// <summary>
    /// Discrete sensor: true while it sees something.
    /// </summary>
    public interface ISensor
    {
        bool State { get; }
    }
}
