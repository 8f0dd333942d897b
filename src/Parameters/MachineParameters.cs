namespace Parameters
{
    /// <summary>
    /// The machine's jack, pressure limit, default softnesses and pump speed limit.
    /// </summary>
    public class MachineParameters
    {
        public double JackArea { get; set; }
        public double MaxSysPress { get; set; }
        public double PlungerSoftness { get; set; }
        public double PumpSoftness { get; set; }
        public double ValveSoftness { get; set; }
        public double ValveBurstSoftness { get; set; }
        public double MaxPumpSpeed { get; set; }
    }
}
