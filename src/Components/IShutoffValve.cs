namespace Components
{
    /// <summary>
    /// Valve that is opened and closed.
    /// </summary>
    public interface IShutoffValve
    {
        bool State { get; }
        bool Open();
        bool Close();
    }
}
