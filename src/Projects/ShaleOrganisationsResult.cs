/*
 * Carries the outcome of fetching organisations; the private constructor leaves Ok and Fail as the
 * only ways to build one.
 */
using System.Collections.Generic;

namespace ShalePlugin.Projects;

public sealed class ShaleOrganisationsResult
{
    public bool Success { get; }
    public string Error { get; }
    public IReadOnlyList<ShaleOrganisation> Organisations { get; }

    private ShaleOrganisationsResult(
        bool success,
        string error,
        IReadOnlyList<ShaleOrganisation> organisations)
    {
        Success = success;
        Error = error;
        Organisations = organisations;
    }

    public static ShaleOrganisationsResult Ok(IReadOnlyList<ShaleOrganisation> organisations)
        => new(true, string.Empty, organisations);

    /// <summary>
    /// A failure still holds an empty list, so callers can enumerate Organisations without a null
    /// check.
    /// </summary>
    public static ShaleOrganisationsResult Fail(string error)
        => new(false, error, new ShaleOrganisation[0]);
}
