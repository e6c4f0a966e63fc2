/*
 * Persists the selected organisation, project and asset as six string entries in one Rhino
 * settings object. Load reads each entry back with an empty default, Save writes all six, and
 * Clear saves a freshly constructed selection over them.
 */
using Rhino;

namespace ShalePlugin.Projects;

/// <summary>
/// Keeps the selected organisation, project and asset (ids and names) in the
/// plugin's Rhino settings section.
/// </summary>
public class RhinoSettingsProjectStore : IShaleProjectStore
{
    /// <summary>
    /// Key for the settings section; all six entries live under it.
    /// </summary>
    private const string SectionKey = "Project";

    private readonly PersistentSettings _settings;

    public RhinoSettingsProjectStore(Rhino.PlugIns.PlugIn plugin)
    {
        _settings = global::ShalePlugin.Core.ShaleSettingsSection.GetOrCreate(plugin, SectionKey);
    }

    public ShaleProjectSelection Load()
    {
        // A key that was never saved comes back as an empty string rather than failing.
        return new ShaleProjectSelection
        {
            OrganisationId = _settings.GetString("OrganisationId", string.Empty),
            OrganisationName = _settings.GetString("OrganisationName", string.Empty),
            ProjectId = _settings.GetString("ProjectId", string.Empty),
            ProjectName = _settings.GetString("ProjectName", string.Empty),
            AssetId = _settings.GetString("AssetId", string.Empty),
            AssetName = _settings.GetString("AssetName", string.Empty)
        };
    }

    public void Save(ShaleProjectSelection selection)
    {
        // Each key name must match the one Load reads, or that value is lost on the next load.
        _settings.SetString("OrganisationId", selection.OrganisationId);
        _settings.SetString("OrganisationName", selection.OrganisationName);
        _settings.SetString("ProjectId", selection.ProjectId);
        _settings.SetString("ProjectName", selection.ProjectName);
        _settings.SetString("AssetId", selection.AssetId);
        _settings.SetString("AssetName", selection.AssetName);
    }

    public void Clear()
    {
        // Goes through Save, so the six keys are overwritten with default values rather than
        // removed.
        Save(new ShaleProjectSelection());
    }
}
