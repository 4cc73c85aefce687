using System.IO;
using System.Text.Json;
using LanneVio.Abstractions;
using LanneVio.MyApplication;

namespace LanneVio.Telemetry;

/// <summary>
/// Appends startup telemetry events as one JSON object per line to the local telemetry file
/// (Settings.TelemetryStoragePath, else the settings folder). Nothing is sent anywhere.
/// </summary>
public sealed class NdjsonStartupTelemetrySink
{
    private readonly string _filePath;

    public NdjsonStartupTelemetrySink(AppConfig config)
    {
        var directory = config?.Settings?.TelemetryStoragePath;
        if (string.IsNullOrWhiteSpace(directory))
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            directory = Path.Combine(appData, ConstantStrings.CompanyName, "LanneVio");
        }

        _filePath = Path.Combine(directory, Filenames.TelemetryFileName);
    }

    public void Write(IDictionary<string, object?> telemetryEvent)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_filePath)!);
        File.AppendAllText(_filePath, JsonSerializer.Serialize(telemetryEvent) + "\n");
    }
}
