/*
 * Holds one settable, process-wide ErrorHandler, by default one built through Visual().
 */
using License.UI.Error;

namespace License.UI {
    public static class Configuration {
        public static ErrorHandler ErrorHandler { get; set; } = new ErrorHandler().Visual();
    }
}
