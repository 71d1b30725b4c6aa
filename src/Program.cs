/*
 * Starts the Windows Forms app by showing the main form.
 */
namespace VR180UtilityWin
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            ApplicationConfiguration.Initialize();
            Application.Run(new MainForm());
        }
    }
}
