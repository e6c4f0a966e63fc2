/*
 * Six result types share one shape: a success flag, an error that is empty on success, and a
 * payload. Each constructor is private, so the static Ok and Fail factories are the only way to
 * build them, and each Fail decides what payload a failure carries.
 */
using System.Collections.Generic;

namespace ShalePlugin.Projects;

public sealed class ShaleProjectsResult
{
    public bool Success { get; }
    public string Error { get; }
    public IReadOnlyList<ShaleProject> Projects { get; }

    private ShaleProjectsResult(
        bool success,
        string error,
        IReadOnlyList<ShaleProject> projects)
    {
        Success = success;
        Error = error;
        Projects = projects;
    }

    public static ShaleProjectsResult Ok(IReadOnlyList<ShaleProject> projects)
        => new(true, string.Empty, projects);

    /// <summary>
    /// Failure gives an empty list, so Projects can be enumerated without checking Success.
    /// </summary>
    public static ShaleProjectsResult Fail(string error)
        => new(false, error, new ShaleProject[0]);
}

public sealed class ShaleAssetsResult
{
    public bool Success { get; }
    public string Error { get; }
    public IReadOnlyList<ShaleAsset> Assets { get; }

    private ShaleAssetsResult(
        bool success,
        string error,
        IReadOnlyList<ShaleAsset> assets)
    {
        Success = success;
        Error = error;
        Assets = assets;
    }

    public static ShaleAssetsResult Ok(IReadOnlyList<ShaleAsset> assets)
        => new(true, string.Empty, assets);

    /// <summary>
    /// Same as projects: a failed fetch leaves Assets empty, not null.
    /// </summary>
    public static ShaleAssetsResult Fail(string error)
        => new(false, error, new ShaleAsset[0]);
}

public sealed class ShaleAssetResult
{
    public bool Success { get; }
    public string Error { get; }
    public ShaleAsset Asset { get; }

    private ShaleAssetResult(
        bool success,
        string error,
        ShaleAsset asset)
    {
        Success = success;
        Error = error;
        Asset = asset;
    }

    public static ShaleAssetResult Ok(ShaleAsset asset)
        => new(true, string.Empty, asset);

    /// <summary>
    /// Unlike the other results, a failed ShaleAssetResult carries a null Asset, so callers must
    /// check Success before reading it.
    /// </summary>
    public static ShaleAssetResult Fail(string error)
        => new(false, error, null!);
}

public sealed class ShaleVersionsResult
{
    public bool Success { get; }
    public string Error { get; }
    public IReadOnlyList<ShaleVersion> Versions { get; }

    private ShaleVersionsResult(
        bool success,
        string error,
        IReadOnlyList<ShaleVersion> versions)
    {
        Success = success;
        Error = error;
        Versions = versions;
    }

    public static ShaleVersionsResult Ok(IReadOnlyList<ShaleVersion> versions)
        => new(true, string.Empty, versions);

    /// <summary>
    /// A failure leaves Versions as an empty list.
    /// </summary>
    public static ShaleVersionsResult Fail(string error)
        => new(false, error, new ShaleVersion[0]);
}

public sealed class ShaleCreateProjectResult
{
    public bool Success { get; }
    public string Error { get; }
    public ShaleProject Project { get; }

    private ShaleCreateProjectResult(
        bool success,
        string error,
        ShaleProject project)
    {
        Success = success;
        Error = error;
        Project = project;
    }

    public static ShaleCreateProjectResult Ok(ShaleProject project)
        => new(true, string.Empty, project);

    /// <summary>
    /// Failure returns a freshly constructed project instead of null, so Project is never null
    /// here.
    /// </summary>
    public static ShaleCreateProjectResult Fail(string error)
        => new(false, error, new ShaleProject());
}

public sealed class ShaleCreateAssetResult
{
    public bool Success { get; }
    public string Error { get; }
    public ShaleAsset Asset { get; }

    private ShaleCreateAssetResult(
        bool success,
        string error,
        ShaleAsset asset)
    {
        Success = success;
        Error = error;
        Asset = asset;
    }

    public static ShaleCreateAssetResult Ok(ShaleAsset asset)
        => new(true, string.Empty, asset);

    /// <summary>
    /// As with projects, a failed create returns a new empty-constructed asset rather than null.
    /// </summary>
    public static ShaleCreateAssetResult Fail(string error)
        => new(false, error, new ShaleAsset());
}
