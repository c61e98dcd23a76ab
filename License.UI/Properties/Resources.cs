using System.Drawing;

namespace License.UI.Properties
{
    /// <summary>
    /// Bilder des Fensters. Das Info-Symbol fehlt im Quellstand und ist ein leerer Platzhalter.
    /// </summary>
    internal static class Resources
    {
        internal static Image Information_6227_32x_exp => new Bitmap(32, 32);
    }
}
