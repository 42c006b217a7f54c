// Stand-in for the Windows known folders that .NET leaves empty on this OS (not part of the product): the Startup
// folders of the stand-in PC in the current folder, and the dashboard's program in the stand-in PC's program folder.
internal static class StandInFolders
{
    public static string[] Startup =>
    [
        Path.Combine(Environment.CurrentDirectory, "Users", "alex", "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup"),
        Path.Combine(Environment.CurrentDirectory, "ProgramData", "Microsoft", "Windows", "Start Menu", "Programs", "StartUp"),
    ];

    public static string DashboardPath => Path.Combine(Environment.CurrentDirectory, "Program Files", "ALNETO", "Alneto.Dashboard.exe");
}
