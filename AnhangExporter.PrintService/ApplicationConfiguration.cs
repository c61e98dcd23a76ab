using Serilog;

namespace AnhangExporter.PrintService
{
    static class ApplicationConfiguration
    {
        /// <summary>
        /// Call before any form is created; text rendering cannot be changed after the first window
        /// exists.
        /// </summary>
        public static void Initialize()
        {
            System.Windows.Forms.Application.EnableVisualStyles();
            System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        }
    }
}
