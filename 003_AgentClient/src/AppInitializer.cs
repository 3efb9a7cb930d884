/*
 * Sets process-wide WinForms defaults (visual styles, GDI text rendering, per-monitor DPI
 * scaling), which must precede any window's creation.
 */
namespace Agent.Client
{
    internal static class AppInitializer
    {
        public static void Initialize()
        {
            global::System.Windows.Forms.Application.EnableVisualStyles();
            global::System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            global::System.Windows.Forms.Application.SetHighDpiMode(global::System.Windows.Forms.HighDpiMode.PerMonitorV2);
        }
    }
}
