using System.Collections.Generic;

namespace ShalePlugin.Upload;

/// <summary>
/// Builds the request bodies of an upload: the file plan, each file's form, the version's files
/// record and the embeds.
/// </summary>
public interface IShaleUploadBodies
{
    bool TryPlanFiles(string versionDir, out IReadOnlyList<string> names, out string error);

    bool TryWriteForm(ShaleUploadGrant grant, string name, string filePath, string bodyPath, out string contentType, out string error);

    bool TryBuildVersionFiles(ShaleVersionFiles files, out string json, out string error);

    bool TryBuildEmbeds(string sceneGraphJson, string tagsJson, out string json, out string error);
}
