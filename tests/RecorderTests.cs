/*
 * Checks the day files of CSVRecorder. It reads the recorder's private static location and name
 * fields by reflection and moves the machine's existing files to a temporary folder. It then seeds
 * old dated files and checks that constructing a recorder leaves only five days in the log folder.
 * A short control run must then write a header plus one line per scan into today's file. The
 * finally block deletes every file with the prefix and moves the set-aside files back.
 */
using System.Reflection;
using AlveLio;

[Collection("Loop")]
public class RecorderTests
{
    /// <summary>
    /// GetField returns null when no private static field has the name, and GetValue then throws.
    /// </summary>
    static string Field(string name) => (string)typeof(CSVRecorder).GetField(name, BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);

    [Fact]
    public void B1_RecordsEachScanInADayFileAndKeepsFiveDays()
    {
        string root = Field("RootLocation"), logs = Field("RecordLocation"), prefix = Field("FileName");
        string today = Path.Combine(logs, prefix + DateTime.Now.ToString("yy-MM-dd") + ".csv");
        // The machine's own day files are set aside for the test and put back after it.
        string aside = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(logs);
        foreach (var file in Directory.GetFiles(root, prefix + "*").Concat(Directory.GetFiles(logs, prefix + "*")))
            File.Move(file, Path.Combine(aside, Path.GetFileName(file)));
        try
        {
            for (int day = 1; day <= 5; day++)
                File.WriteAllText(Path.Combine(logs, prefix + $"00-01-0{day}.csv"), "");
            File.WriteAllText(Path.Combine(root, prefix + "00-01-06.csv"), "");
            using var loop = new Loop(Loop.DevelopmentRig());

            new CSVRecorder(loop.Controller);

            // Construction moves the root file into the log folder and removes the two oldest,
            // 00-01-01 and 00-01-02, leaving five files.
            Assert.Empty(Directory.GetFiles(root, prefix + "*"));
            Assert.Equal(new[] { "00-01-03", "00-01-04", "00-01-05", "00-01-06", DateTime.Now.ToString("yy-MM-dd") },
                Directory.GetFiles(logs, prefix + "*").Select(x => Path.GetFileNameWithoutExtension(x).Substring(prefix.Length)).Order());

            int scansAtChange = loop.Command(2000);
            Assert.True(loop.WaitFor(() => loop.Scans > scansAtChange + 20));
            // Stopping the loop before reading freezes the scan count, so it can be compared with
            // the number of lines.
            loop.Controller.StopLoopAsync().Wait();

            var lines = File.ReadAllLines(today);
            Assert.Equal("time,PrimaryMeter (Reading),PM_SetPoint,JackPress,LoopPress,PlungSpeed,PumpSpeed,ValveState", lines[0]);
            Assert.Equal(loop.Scans, lines.Length - 1);
            // The third column holds the set point in psi: 2000 lbf / 23.75 in² is about 84.21.
            Assert.Equal(2000 / 23.75, double.Parse(lines.Last().Split(',')[2], System.Globalization.CultureInfo.InvariantCulture), 9);
        }
        finally
        {
            // This deletes the seeded files and today's file alike, before the machine's own files
            // are moved back.
            foreach (var file in Directory.GetFiles(logs, prefix + "*"))
                File.Delete(file);
            foreach (var file in Directory.GetFiles(aside))
                File.Move(file, Path.Combine(logs, Path.GetFileName(file)));
            Directory.Delete(aside);
        }
    }
}
