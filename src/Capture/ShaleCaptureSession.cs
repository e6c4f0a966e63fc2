/*
 * Holds one process-wide set of placed capture markers, grid rigs and spline rigs, each in its own
 * list, and raises SessionChanged after each change that goes through. Callers read through the
 * Cached views and change state only through the Add, Set and Remove methods, so every change
 * passes a point that notifies subscribers. Lookups and removals match on Id, and an unknown id is
 * ignored without raising the event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.Geometry;

namespace ShalePlugin.Capture
{
    // session-wide singleton tracking the markers and rigs the user has placed,
    // raising SessionChanged whenever one of the lists changes.
    public class ShaleCaptureSession
    {
        /// <summary>
        /// Created lazily on first access to Instance, and every later access returns that same
        /// object, so all callers share one session.
        /// </summary>
        private static ShaleCaptureSession _instance;
        public static ShaleCaptureSession Instance => _instance ??= new ShaleCaptureSession();

        private readonly List<ShaleCaptureMarker> _markers = new();
        private readonly List<ShaleCaptureGridRig> _gridRigs = new();
        private readonly List<ShaleCaptureSplineRig> _splineRigs = new();

        /// <summary>
        /// Carries no arguments, so handlers re-read the Cached lists to learn what changed. It is
        /// raised after the list is updated, so handlers see the new state.
        /// </summary>
        public event Action SessionChanged;

        /// <summary>
        /// AsReadOnly wraps the live list rather than copying it, so a held reference shows later
        /// additions and removals.
        /// </summary>
        public IReadOnlyList<ShaleCaptureMarker> CachedMarkers => _markers.AsReadOnly();
        public IReadOnlyList<ShaleCaptureGridRig> CachedGridRigs => _gridRigs.AsReadOnly();
        public IReadOnlyList<ShaleCaptureSplineRig> CachedSplineRigs => _splineRigs.AsReadOnly();

        public void AddMarker(ShaleCaptureMarker marker)
        {
            _markers.Add(marker);
            SessionChanged?.Invoke();
        }

        // replaces the marker list in one step
        public void SetMarkers(IReadOnlyList<ShaleCaptureMarker> markers)
        {
            // Only one SessionChanged fires for the whole swap, not one per marker.
            _markers.Clear();
            _markers.AddRange(markers);
            SessionChanged?.Invoke();
        }

        public void Remove(Guid markerId)
        {
            // RemoveAll drops every marker with this id, and the event fires only when at least
            // one was removed, so removing an unknown id is silent.
            if (_markers.RemoveAll(m => m.Id == markerId) > 0)
            {
                SessionChanged?.Invoke();
            }
        }

        // toggles the selected state for one marker
        public void SetSelected(Guid markerId, bool selected)
        {
            var marker = _markers.FirstOrDefault(m => m.Id == markerId);
            if (marker == null)
            {
                return;
            }

            // The event fires even when the new value equals the old one.
            marker.Selected = selected;
            SessionChanged?.Invoke();
        }

        // moves one marker's capture point
        public void SetMarkerPosition(Guid markerId, Point3d position)
        {
            var marker = _markers.FirstOrDefault(m => m.Id == markerId);
            if (marker == null)
            {
                return;
            }

            marker.Position = position;
            SessionChanged?.Invoke();
        }

        public void AddGridRig(ShaleCaptureGridRig rig)
        {
            _gridRigs.Add(rig);
            SessionChanged?.Invoke();
        }

        public void SetGridRigs(IReadOnlyList<ShaleCaptureGridRig> rigs)
        {
            _gridRigs.Clear();
            _gridRigs.AddRange(rigs);
            SessionChanged?.Invoke();
        }

        public void RemoveGridRig(Guid rigId)
        {
            if (_gridRigs.RemoveAll(r => r.Id == rigId) > 0)
            {
                SessionChanged?.Invoke();
            }
        }

        public void AddSplineRig(ShaleCaptureSplineRig rig)
        {
            _splineRigs.Add(rig);
            SessionChanged?.Invoke();
        }

        public void SetSplineRigs(IReadOnlyList<ShaleCaptureSplineRig> rigs)
        {
            _splineRigs.Clear();
            _splineRigs.AddRange(rigs);
            SessionChanged?.Invoke();
        }

        public void RemoveSplineRig(Guid rigId)
        {
            if (_splineRigs.RemoveAll(r => r.Id == rigId) > 0)
            {
                SessionChanged?.Invoke();
            }
        }
    }
}
