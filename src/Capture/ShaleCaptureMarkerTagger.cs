/*
 * Stores and recovers capture-marker metadata as user strings on a Rhino object's attributes, one
 * string per field under fixed keys. WriteTag turns each value into text and commits a changed
 * copy of the attributes through the document's object table. ReadTag parses those strings back
 * into an immutable ShaleCaptureMarkerTag, and any missing or unparsable optional field becomes
 * null. Both methods use the same keys and text formats, so a value written by WriteTag reads back
 * unchanged. An object that was never tagged reads back with an empty marker id and an empty name.
 */
using System;
using Rhino;
using Rhino.DocObjects;

namespace ShalePlugin.Capture
{
    public static class ShaleCaptureMarkerTagger
    {
        /// <summary>
        /// Full layer path that ShaleCaptureMinimapRenderer looks up so it can hide this layer
        /// while it renders the minimap.
        /// </summary>
        public const string CamerasLayerName = "Shale::Cameras";
        public const string RigsLayerName = "Shale::Rigs";

        /// <summary>
        /// These key names are what gets stored in documents, so renaming any of them makes ReadTag
        /// miss values already saved under the old name.
        /// </summary>
        private const string MarkerIdKey = "ShaleCaptureMarkerId";
        private const string NameKey = "ShaleCaptureMarkerName";
        private const string GroupIdKey = "ShaleCaptureGroupId";
        private const string GroupTypeKey = "ShaleCaptureGroupType";
        private const string GroupNameKey = "ShaleCaptureGroupName";
        private const string IndiceUKey = "ShaleCaptureIndiceU";
        private const string IndiceVKey = "ShaleCaptureIndiceV";
        private const string IndiceWKey = "ShaleCaptureIndiceW";
        private const string GroupDimensionUKey = "ShaleCaptureGroupDimensionU";
        private const string GroupDimensionVKey = "ShaleCaptureGroupDimensionV";
        private const string GroupDimensionWKey = "ShaleCaptureGroupDimensionW";

        public static ShaleCaptureMarkerTag ReadTag(RhinoObject rhinoObject)
        {
            var attrs = rhinoObject.Attributes;
            var markerIdString = attrs.GetUserString(MarkerIdKey);
            var name = attrs.GetUserString(NameKey);

            // The parse result is not checked. A missing or malformed id leaves markerId as
            // Guid.Empty, and HasMarkerId then reports false.
            Guid.TryParse(markerIdString, out var markerId);

            var hasGroupId = Guid.TryParse(attrs.GetUserString(GroupIdKey), out var parsedGroupId);
            var groupId = hasGroupId ? (Guid?)parsedGroupId : null;

            // Enum.TryParse accepts the member name that WriteTag stores, but it also accepts a
            // plain number string, so text like "7" yields a group type even when no member has
            // that value.
            var hasGroupType = Enum.TryParse<ShaleCaptureGroupType>(attrs.GetUserString(GroupTypeKey), out var parsedGroupType);
            ShaleCaptureGroupType? groupType = hasGroupType ? parsedGroupType : null;

            var groupName = attrs.GetUserString(GroupNameKey);
            var indiceU = ParseNullableInt(attrs.GetUserString(IndiceUKey));
            var indiceV = ParseNullableInt(attrs.GetUserString(IndiceVKey));
            var indiceW = ParseNullableInt(attrs.GetUserString(IndiceWKey));

            var groupDimensionU = ParseNullableInt(attrs.GetUserString(GroupDimensionUKey));
            var groupDimensionV = ParseNullableInt(attrs.GetUserString(GroupDimensionVKey));
            var groupDimensionW = ParseNullableInt(attrs.GetUserString(GroupDimensionWKey));

            return new ShaleCaptureMarkerTag(
                markerId,
                name ?? string.Empty,
                groupId,
                groupType,
                groupName,
                indiceU,
                indiceV,
                indiceW,
                groupDimensionU,
                groupDimensionV,
                groupDimensionW);
        }

        /// <summary>
        /// Returns null for null, empty or non-integer text, and for numbers outside the int range,
        /// so a cleared or corrupted field reads as absent instead of throwing.
        /// </summary>
        private static int? ParseNullableInt(string? text)
        {
            return int.TryParse(text, out var v) ? v : null;
        }

        public static void WriteTag(
            RhinoDoc doc,
            RhinoObject rhinoObject,
            Guid markerId,
            string name,
            Guid? groupId = null,
            ShaleCaptureGroupType? groupType = null,
            string? groupName = null,
            int? indiceU = null,
            int? indiceV = null,
            int? indiceW = null,
            int? groupDimensionU = null,
            int? groupDimensionV = null,
            int? groupDimensionW = null)
        {
            // The edits go into a duplicate, and ModifyAttributes is what commits the duplicate to
            // the document; quiet is set so that call shows no messages.
            var attrs = rhinoObject.Attributes.Duplicate();
            attrs.SetUserString(MarkerIdKey, markerId.ToString());
            attrs.SetUserString(NameKey, name);
            // Absent optional values are written as null, so a field set by an earlier write does
            // not keep its old value, and ReadTag reads it back as null.
            attrs.SetUserString(GroupIdKey, groupId?.ToString());
            attrs.SetUserString(GroupTypeKey, groupType?.ToString());
            attrs.SetUserString(GroupNameKey, groupName);
            attrs.SetUserString(IndiceUKey, indiceU?.ToString());
            attrs.SetUserString(IndiceVKey, indiceV?.ToString());
            attrs.SetUserString(IndiceWKey, indiceW?.ToString());
            attrs.SetUserString(GroupDimensionUKey, groupDimensionU?.ToString());
            attrs.SetUserString(GroupDimensionVKey, groupDimensionV?.ToString());
            attrs.SetUserString(GroupDimensionWKey, groupDimensionW?.ToString());
            doc.Objects.ModifyAttributes(rhinoObject, attrs, quiet: true);
        }
    }

    /// <summary>
    /// Immutable snapshot of one object's tag as ReadTag decodes it. Name is never null when
    /// ReadTag builds it, while every group and index field may be null when its user string was
    /// absent or unparsable.
    /// </summary>
    public readonly struct ShaleCaptureMarkerTag
    {
        public Guid MarkerId { get; }
        public string Name { get; }
        public Guid? GroupId { get; }
        public ShaleCaptureGroupType? GroupType { get; }
        public string? GroupName { get; }
        public int? IndiceU { get; }
        public int? IndiceV { get; }
        public int? IndiceW { get; }
        public int? GroupDimensionU { get; }
        public int? GroupDimensionV { get; }
        public int? GroupDimensionW { get; }

        public ShaleCaptureMarkerTag(
            Guid markerId,
            string name,
            Guid? groupId = null,
            ShaleCaptureGroupType? groupType = null,
            string? groupName = null,
            int? indiceU = null,
            int? indiceV = null,
            int? indiceW = null,
            int? groupDimensionU = null,
            int? groupDimensionV = null,
            int? groupDimensionW = null)
        {
            MarkerId = markerId;
            Name = name;
            GroupId = groupId;
            GroupType = groupType;
            GroupName = groupName;
            IndiceU = indiceU;
            IndiceV = indiceV;
            IndiceW = indiceW;
            GroupDimensionU = groupDimensionU;
            GroupDimensionV = groupDimensionV;
            GroupDimensionW = groupDimensionW;
        }

        /// <summary>
        /// False for untagged objects, because ReadTag leaves MarkerId as Guid.Empty when no id
        /// parses.
        /// </summary>
        public bool HasMarkerId => MarkerId != Guid.Empty;
    }
}
