using System.Text.Json;
using DallaDex.Core.Models;

namespace DallaDex.Core.Services;

public class CargoAuditService
{
    private readonly string _auditFilePath;

    public CargoAuditService()
    {
        _auditFilePath = AppPaths.UserDataFile("cargo-audit.json");
    }

    /// <summary>
    /// Reads and rewrites the whole file on every call. Read and write errors propagate to the
    /// caller, so a file that can't be read is never overwritten.
    /// </summary>
    public void RecordContract(CargoContract contract)
    {
        List<CargoAuditEntry> entries = LoadEntries(throwOnError: true);
        entries.Add(CargoAuditEntry.FromContract(contract));
        SaveEntries(entries);
    }

    public List<CargoAuditEntry> LoadEntries(bool throwOnError = false)
    {
        if (!File.Exists(_auditFilePath))
            return new List<CargoAuditEntry>();

        try
        {
            string json = File.ReadAllText(_auditFilePath);
            // Default options are used both ways, so property names must match what SaveEntries
            // writes.
            return JsonSerializer.Deserialize<List<CargoAuditEntry>>(json) ?? new List<CargoAuditEntry>();
        }
        catch when (!throwOnError) { return new List<CargoAuditEntry>(); }
    }

    private void SaveEntries(List<CargoAuditEntry> entries)
    {
        string json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(_auditFilePath, json);
    }
}
