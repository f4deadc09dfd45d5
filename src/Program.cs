/*
 * Starts the app: one MainForm, which creates and joins every part.
 */
namespace PritaLix;

/// <summary>The program's entry point.</summary>
internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new MainForm());
    }
}
