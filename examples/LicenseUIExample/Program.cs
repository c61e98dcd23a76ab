/*
 * Sets the static registry base to HKLM before creating the manager, sends UI errors to visual,
 * console and Serilog handlers, then runs one dialog, passing 4 to Aktivieren.
 */
using System.Windows.Forms;
using License.Library;
using License.UI;
using License.UI.Error;
using Serilog;

// Beispiel-Host der Lizenzdialoge: öffnet "Aktivieren" (Standard) oder "Informationen".
// Aufruf: LicenseUIExample.exe [Aktivieren|Informationen]
Manager.RegistryBase = Microsoft.Win32.Registry.LocalMachine;
var manager = new Manager("AnhangExporter-License", "SOFTWARE");

var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
License.UI.Configuration.ErrorHandler = new ErrorHandler().Visual().Console().Serilog(logger);

Application.EnableVisualStyles();
Application.Run(args.FirstOrDefault() == "Informationen" ? new Informationen(manager) : new Aktivieren(manager, 4));
