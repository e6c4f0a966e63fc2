/*
 * Stores an export tag as three user strings on a Rhino object's attributes and reads them back,
 * with missing keys read as empty strings.
 */
using Rhino;
using Rhino.DocObjects;

namespace ShalePlugin.Model;

public static class ShaleModelObjectTagger {
  private const string AssetIdKey = "ShaleModelAssetId";
  private const string VersionIdKey = "ShaleModelVersionId";
  private const string ContentHashKey = "ShaleModelContentHash";

  public static ShaleModelObjectTag ReadTag(RhinoObject rhinoObject) {
    var attributes = rhinoObject.Attributes;
    return new ShaleModelObjectTag(
      attributes.GetUserString(AssetIdKey) ?? string.Empty,
      attributes.GetUserString(VersionIdKey) ?? string.Empty,
      attributes.GetUserString(ContentHashKey) ?? string.Empty);
  }

  public static void WriteTag(RhinoDoc doc, RhinoObject rhinoObject, ShaleModelObjectTag tag) {
    // Edits a duplicate of the attributes and commits it through ModifyAttributes rather than
    // changing the object's attributes in place.
    var attributes = rhinoObject.Attributes.Duplicate();
    attributes.SetUserString(AssetIdKey, tag.AssetId);
    attributes.SetUserString(VersionIdKey, tag.VersionId);
    attributes.SetUserString(ContentHashKey, tag.ContentHash);
    doc.Objects.ModifyAttributes(rhinoObject, attributes, quiet: true);
  }
}

public struct ShaleModelObjectTag {
  public string AssetId { get; }
  public string VersionId { get; }
  public string ContentHash { get; }

  public ShaleModelObjectTag(string assetId, string versionId, string contentHash) {
    AssetId = assetId;
    VersionId = versionId;
    ContentHash = contentHash;
  }

  /// <summary>
  /// False for both null and empty, matching the empty strings ReadTag substitutes for missing
  /// keys.
  /// </summary>
  public bool HasAssetId => !string.IsNullOrEmpty(AssetId);
}
