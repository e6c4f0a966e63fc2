using System;
using System.Collections.Generic;
using System.Linq;

namespace ShalePlugin.Capture
{
    public static class ShaleCaptureRenderQueueRows
    {
        /// <summary>
        /// Stable identity for a queue row: the marker's own Id for standalones, the
        /// group Id for group rows. Stays consistent across save/load since the
        /// underlying ids are persisted on the Rhino objects.
        /// </summary>
        public static Guid RowIdFor(ShaleCaptureMarker marker)
        {
            // Every member of a group maps to the same row id, so a group shows as one row.
            return marker.GroupId ?? marker.Id;
        }

        /// <summary>
        /// True when every standalone marker is selected and every group has at least
        /// one selected member. Returns false when there are no markers at all.
        /// </summary>
        public static bool AllRowsSelected(IReadOnlyList<ShaleCaptureMarker> markers)
        {
            // Without this check both loops below would pass vacuously and an empty list would
            // report true.
            if (markers.Count == 0)
            {
                return false;
            }

            foreach (var standalone in markers.Where(m => m.GroupId == null))
            {
                if (!standalone.Selected)
                {
                    return false;
                }
            }

            foreach (var group in markers.Where(m => m.GroupId != null).GroupBy(m => m.GroupId!.Value))
            {
                if (!group.Any(m => m.Selected))
                {
                    return false;
                }
            }

            return true;
        }
    }
}
