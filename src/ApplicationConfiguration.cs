namespace VR180UtilityWin
{
    /// <summary>
    /// The start-up settings that newer .NET generates for Windows Forms; net48 needs them written.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
