using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ShalePlugin.Auth;
using ShalePlugin.Projects;

namespace ShalePlugin.Upload;

/// <summary>
/// Outcome of a version upload: the completed version, an error, or a
/// cancellation.
/// </summary>
public sealed class ShaleVersionUploadResult
{
    public bool Success { get; }

    /// <summary>Distinct from failure: the upload was stopped, not refused.</summary>
    public bool Cancelled { get; }

    public string Error { get; }
    public ShaleVersion? Version { get; }

    private ShaleVersionUploadResult(bool success, bool cancelled, string error, ShaleVersion? version)
    {
        Success = success;
        Cancelled = cancelled;
        Error = error;
        Version = version;
    }

    public static ShaleVersionUploadResult Ok(ShaleVersion version)
        => new(true, false, string.Empty, version);

    public static ShaleVersionUploadResult Fail(string error)
        => new(false, false, error, null);

    public static ShaleVersionUploadResult Cancel()
        => new(false, true, string.Empty, null);
}

public class ShaleVersionUploader : IShaleVersionUpload
{
    /// <summary>
    /// Counts every post for one file, renewals included. A file is posted at most three times.
    /// </summary>
    public const int MaxAttempts = 3;

    private readonly IShaleVersionBackend _backend;
    private readonly IShaleUploadBodies _bodies;
    private readonly Func<string, string, string, Task<int>> _postForm;
    private readonly Func<int, Task> _retryDelay;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// <paramref name="postForm"/> is one S3 post: (grant url, body path,
    /// content type) → HTTP status.
    /// </summary>
    public ShaleVersionUploader(
        IShaleVersionBackend backend,
        IShaleUploadBodies bodies,
        Func<string, string, string, Task<int>> postForm,
        Func<int, Task>? retryDelay = null,
        Func<DateTimeOffset>? now = null)
    {
        _backend = backend;
        _bodies = bodies;
        _postForm = postForm;
        // The default back-off is attempt × 2 seconds: 2 s after the first failure, 4 s after the
        // second. No delay follows the third, because Decide gives up first.
        _retryDelay = retryDelay ?? (attempt => Task.Delay(TimeSpan.FromSeconds(attempt * 2)));
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// The backend and the form poster share one HttpClient.
    /// </summary>
    public static ShaleVersionUploader Create(HttpClient transport)
        => new(
            new ShaleHttpVersionBackend(transport),
            new ShaleLibUploadBodies(),
            new ShaleHttpClient(transport).PostUploadFormAsync);

    /// <summary>
    /// What to do about one S3 post: done, renew and retry, back off, give up.
    ///
    /// Renew only on a 403 under a grant that has expired; any other failure
    /// is retried until <see cref="MaxAttempts"/> is reached.
    /// </summary>
    public static ShaleUploadStep Decide(int statusCode, bool grantExpired, int attempt)
    {
        // Success is checked before the cap, so a 2xx on the last attempt still counts as Done.
        // The cap is checked before Renew, so an expired grant on the last attempt gives up.
        if (statusCode is >= 200 and < 300) return ShaleUploadStep.Done;
        if (attempt >= MaxAttempts) return ShaleUploadStep.GiveUp;
        // A 403 under an unexpired grant, or under a grant with no expiry, is an ordinary retry.
        if (statusCode == 403 && grantExpired) return ShaleUploadStep.Renew;
        return ShaleUploadStep.Retry;
    }

    public async Task<ShaleVersionUploadResult> UploadAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId,
        IReadOnlyList<(string Name, byte[] Content)> files,
        ShaleVersionFiles versionFiles,
        CancellationToken cancellationToken)
    {
        // The native upload-plan builder wants a directory keyed by each file's
        // relative name, so the files are written out once before uploading.
        var versionDir = Path.Combine(Path.GetTempPath(), "shale-version-" + versionId);
        try
        {
            // The path is keyed only by versionId, so a retry of the same version lands here.
            // Leftovers from an interrupted run are removed so they cannot enter the plan.
            if (Directory.Exists(versionDir))
                Directory.Delete(versionDir, recursive: true);

            foreach (var (name, content) in files)
            {
                // Names use '/' and are mapped to the platform separator.
                var destination = Path.Combine(versionDir, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.WriteAllBytes(destination, content);
            }

            return await UploadDirectoryAsync(
                serverUrl, token, assetId, versionId, versionDir, versionFiles, cancellationToken);
        }
        finally
        {
            // Cleanup runs even when the upload throws. Only IOException is swallowed.
            try
            {
                if (Directory.Exists(versionDir))
                    Directory.Delete(versionDir, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Attaches a version's scene graph and tags as embeds. Returns null on
    /// success, or an error message.
    /// </summary>
    public async Task<string?> SetEmbedsAsync(
        string serverUrl,
        string token,
        string environmentId,
        string versionId,
        string sceneGraphJson,
        string tagsJson)
    {
        // Nothing is sent when the embeds cannot be built.
        if (!_bodies.TryBuildEmbeds(sceneGraphJson, tagsJson, out var embedsJson, out var buildError))
            return buildError;

        var response = await _backend.SetEmbedsAsync(
            serverUrl, token, environmentId, versionId, embedsJson);
        // Null means success.
        return response.Success ? null : response.Error;
    }

    /// <summary>
    /// Uploads the files already written to <paramref name="versionDir"/> to a
    /// version and completes it. The directory stays the caller's to clean up.
    /// </summary>
    public async Task<ShaleVersionUploadResult> UploadDirectoryAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId,
        string versionDir,
        ShaleVersionFiles versionFiles,
        CancellationToken cancellationToken)
    {
        var createResponse = await _backend.CreateVersionAsync(
            serverUrl, token, assetId, versionId);

        ShaleUploadGrant grant;
        if (createResponse.Success)
        {
            grant = createResponse.Grant!;
        }
        else if (createResponse.StatusCode == 409)
        {
            // The same id already exists — a retry after an interrupted upload.
            var existing = await _backend.GetVersionAsync(serverUrl, token, assetId, versionId);
            if (!existing.Success)
                return ShaleVersionUploadResult.Fail(existing.Error);

            // An already complete version is returned as it stands, with nothing re-uploaded.
            if (existing.Version!.IsComplete)
                return ShaleVersionUploadResult.Ok(existing.Version);

            // An incomplete version gets a fresh grant, and every file in the plan is posted again
            // from the start.
            var renewed = await _backend.RenewGrantAsync(serverUrl, token, assetId, versionId);
            if (!renewed.Success)
                return ShaleVersionUploadResult.Fail(renewed.Error);
            grant = renewed.Grant!;
        }
        else
        {
            return ShaleVersionUploadResult.Fail(createResponse.Error);
        }

        // If planning fails after create, the version is left incomplete. A later run with the
        // same id takes the 409 branch.
        if (!_bodies.TryPlanFiles(versionDir, out var names, out var planError))
            return ShaleVersionUploadResult.Fail(planError);

        foreach (var name in names)
        {
            // Cancellation is checked between files, not during a post.
            if (cancellationToken.IsCancellationRequested)
                return ShaleVersionUploadResult.Cancel();

            var filePath = Path.Combine(versionDir, name.Replace('/', Path.DirectorySeparatorChar));
            var (nextGrant, postError, cancelled) = await UploadFileAsync(
                serverUrl, token, assetId, versionId, grant, name, filePath, cancellationToken);
            if (cancelled)
                return ShaleVersionUploadResult.Cancel();
            if (postError != null)
                return ShaleVersionUploadResult.Fail(postError);
            // A grant renewed while posting one file is kept for the following files.
            grant = nextGrant;
        }

        // The files record is built only after every file has been posted.
        if (!_bodies.TryBuildVersionFiles(versionFiles, out var filesJson, out var filesError))
            return ShaleVersionUploadResult.Fail(filesError);

        var completed = await _backend.CompleteVersionAsync(
            serverUrl, token, assetId, versionId, filesJson);
        if (completed.Success)
            return ShaleVersionUploadResult.Ok(completed.Version!);

        // A 409 on complete may mean another complete won the race; if the
        // version is complete after all, report success.
        if (completed.StatusCode == 409)
        {
            // If this lookup fails or the version is still incomplete, the original complete error
            // is returned.
            var after = await _backend.GetVersionAsync(serverUrl, token, assetId, versionId);
            if (after.Success && after.Version!.IsComplete)
                return ShaleVersionUploadResult.Ok(after.Version);
        }

        return ShaleVersionUploadResult.Fail(completed.Error);
    }

    /// <summary>One file's post loop. Returns the grant to carry forward, an
    /// error message on failure, and <c>cancelled</c>.</summary>
    private async Task<(ShaleUploadGrant Grant, string? Error, bool Cancelled)> UploadFileAsync(
        string serverUrl,
        string token,
        string assetId,
        string versionId,
        ShaleUploadGrant grant,
        string name,
        string filePath,
        CancellationToken cancellationToken)
    {
        // Every attempt writes its form body to the same temp file, removed at the end.
        var bodyPath = Path.Combine(Path.GetTempPath(), $"shale-upload-{Guid.NewGuid()}.body");
        try
        {
            var attempt = 1;
            while (true)
            {
                // The form is rebuilt on every pass because a Renew may have replaced the grant.
                if (!_bodies.TryWriteForm(grant, name, filePath, bodyPath, out var contentType, out var formError))
                    return (grant, formError, false);

                var status = await _postForm(grant.Url, bodyPath, contentType);

                // Expiry is judged by the clock after the post returns, not when the form was
                // written.
                switch (Decide(status, grant.HasExpired(_now()), attempt))
                {
                    case ShaleUploadStep.Done:
                        return (grant, null, false);

                    case ShaleUploadStep.GiveUp:
                        return (grant, $"Uploading {name} failed after {MaxAttempts} attempts (status {status}).", false);

                    // A renewal retries straight away, without a back-off, and still uses up an
                    // attempt.
                    case ShaleUploadStep.Renew:
                    {
                        var renewed = await _backend.RenewGrantAsync(serverUrl, token, assetId, versionId);
                        if (!renewed.Success)
                            return (grant, renewed.Error, false);
                        grant = renewed.Grant!;
                        break;
                    }

                    case ShaleUploadStep.Retry:
                        // Cancellation is seen only before a back-off, not after a renewal.
                        if (cancellationToken.IsCancellationRequested)
                            return (grant, null, true);
                        await _retryDelay(attempt);
                        break;
                }

                attempt++;
            }
        }
        finally
        {
            try
            {
                if (File.Exists(bodyPath)) File.Delete(bodyPath);
            }
            catch (IOException)
            {
            }
        }
    }
}
