/*
 * Holds one marked export: a random Id used for removal, the fixed object ids exported together,
 * an editable name and the last error.
 */
namespace ShalePlugin.Model;

public class ShaleMarkedExportEntry {
  public Guid Id { get; }
  public IReadOnlyList<Guid> ObjectIds { get; }
  public string DisplayName { get; set; }
  public string LastError { get; set; }

  public ShaleMarkedExportEntry(IReadOnlyList<Guid> objectIds, string displayName) {
    Id = Guid.NewGuid();
    ObjectIds = objectIds;
    DisplayName = displayName;
    LastError = string.Empty;
  }
}
