/*
 * Holds the resumable state of a capture as plain settable properties, so System.Text.Json can
 * write and read it with default options. ShaleCaptureResumeState carries the asset identity, the
 * output file names, the stage, the export format and the minimap bounds. Its Nodes list holds one
 * ShaleCaptureResumeNode per recorded node. With default options, enums are written as numbers, so
 * reordering members of ShaleCaptureResumeStage, ShaleCaptureExportFormat or ShaleCaptureGroupType
 * changes what existing progress files mean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ShalePlugin.Capture
{
    /// <summary>
    /// Persisted snapshot of an in-progress capture so a reload can resume
    /// from the completed nodes instead of re-rendering from scratch. Written
    /// to disk by <see cref="ShaleCaptureResumeStore"/>.
    /// </summary>
    public class ShaleCaptureResumeState
    {
        public string VersionId { get; set; } = string.Empty;
        public string AssetId { get; set; } = string.Empty;
        public string OrganisationId { get; set; } = string.Empty;
        public string ProjectId { get; set; } = string.Empty;
        public string ProjectName { get; set; } = string.Empty;
        public string AssetName { get; set; } = string.Empty;
        public List<ShaleCaptureResumeNode> Nodes { get; set; } = new();
        public ShaleCaptureResumeStage Stage { get; set; }
        public string ManifestFileName { get; set; } = string.Empty;
        public string ThumbnailFileName { get; set; } = string.Empty;
        public string MinimapFileName { get; set; } = string.Empty;
        public ShaleCaptureExportFormat ExportFormat { get; set; }
        /// <summary>
        /// Only the X and Y extent of the minimap box is kept, which matches the top-down view the
        /// minimap is rendered from.
        /// </summary>
        public double MinimapBoundsMinX { get; set; }
        public double MinimapBoundsMinY { get; set; }
        public double MinimapBoundsMaxX { get; set; }
        public double MinimapBoundsMaxY { get; set; }

        public string ToJson()
        {
            return JsonSerializer.Serialize(this);
        }

        public static ShaleCaptureResumeState? FromJson(string json)
        {
            // Returns null when the text is the JSON literal null and throws JsonException for
            // malformed text. ShaleCaptureResumeStore.Load turns that exception into null.
            return JsonSerializer.Deserialize<ShaleCaptureResumeState>(json);
        }
    }

    public class ShaleCaptureResumeNode
    {
        public string Name { get; set; } = string.Empty;
        public double PositionX { get; set; }
        public double PositionY { get; set; }
        public double PositionZ { get; set; }
        public Guid? GroupId { get; set; }
        public ShaleCaptureGroupType? GroupType { get; set; }
        public string? GroupName { get; set; }
        public int? IndiceU { get; set; }
        public int? IndiceV { get; set; }
        public int? IndiceW { get; set; }
        public int? GroupDimensionU { get; set; }
        public int? GroupDimensionV { get; set; }
        public int? GroupDimensionW { get; set; }
        public int EquirectWidth { get; set; }
        public int EquirectHeight { get; set; }
        public int TileSize { get; set; }
        public string TileHash { get; set; } = string.Empty;
        public bool CryptomatteSucceeded { get; set; }
        /// <summary>
        /// Path relative to the asset folder. ShaleCaptureResumeStore.VerifyNodeFilesExist combines
        /// it with that folder and expects at least one file inside.
        /// </summary>
        public string RelativeOutputDir { get; set; } = string.Empty;
    }
}
