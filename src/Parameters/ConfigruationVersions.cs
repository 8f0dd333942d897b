namespace Parameters
{
    /// <summary>
    /// Configuration versions that StateMachine accepts.
    /// </summary>
    public static class ConfigruationVersions
    {
        public const string V1 = "v1";
    }
}
