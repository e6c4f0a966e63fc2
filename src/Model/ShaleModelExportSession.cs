/*
 * Keeps the process-wide list of marked export entries and raises MarkedEntriesChanged after each
 * change; the single instance is created on first access.
 */
namespace ShalePlugin.Model;

public class ShaleModelExportSession {
  private static ShaleModelExportSession _instance;
  public static ShaleModelExportSession Instance =>
    _instance ??= new ShaleModelExportSession();

  private readonly List<ShaleMarkedExportEntry> _entries = new();

  public IReadOnlyList<ShaleMarkedExportEntry> MarkedEntries => _entries.AsReadOnly();

  public event Action MarkedEntriesChanged;

  public ShaleMarkedExportEntry AddFromSelection(
    IReadOnlyList<Guid> selectedObjectIds,
    string displayName) {
    // A null or empty selection adds nothing and raises no event.
    if (selectedObjectIds == null || selectedObjectIds.Count == 0) return null;
    var entry = new ShaleMarkedExportEntry(selectedObjectIds, displayName);
    _entries.Add(entry);
    MarkedEntriesChanged?.Invoke();
    return entry;
  }

  public void Remove(Guid entryId) {
    if (_entries.RemoveAll(e => e.Id == entryId) > 0)
      MarkedEntriesChanged?.Invoke();
  }

  /// <summary>
  /// Lets callers announce edits to an entry's DisplayName or LastError, which leave the list
  /// unchanged and so raise nothing by themselves.
  /// </summary>
  public void NotifyEntriesChanged() => MarkedEntriesChanged?.Invoke();

  public void Clear() {
    if (_entries.Count == 0) return;
    _entries.Clear();
    MarkedEntriesChanged?.Invoke();
  }
}
