/*
 * Holds what one export job needs (paths, logger, settings and an identifier), which FromFile
 * takes from a file's name.
 */
using AnhangExporter.Core;
using Serilog;

namespace AnhangExporter.Service;

public class AnhangExporterJob
{
	public CheckPfad Pfade { get; set; }
	public Serilog.Core.Logger Log { get; set; }
	public string TobitId { get; set; } = string.Empty;
	public AnhangExporterSettings Settings { get; set; }

	public static AnhangExporterJob FromFile(string file, CheckPfad pfade, Serilog.Core.Logger log, AnhangExporterSettings settings) {
		// Drops the directory and only the last extension, so "in/12345.msg" gives "12345" and
		// "a.b.msg" gives "a.b".
		string tobitId = Path.GetFileNameWithoutExtension(file);
		return new AnhangExporterJob(){ TobitId = tobitId, Pfade = pfade, Log = log, Settings = settings };
	}
}
