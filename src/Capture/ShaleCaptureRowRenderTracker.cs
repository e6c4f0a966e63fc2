using System;
using System.Collections.Generic;
using System.Linq;

namespace ShalePlugin.Capture
{
    public class ShaleCaptureRowRenderTracker
    {
        private readonly Dictionary<Guid, ShaleCaptureRowRenderState> _states = new();

        public ShaleCaptureRowRenderState GetState(Guid rowId)
        {
            // A row never marked reports Idle and is not added.
            return _states.TryGetValue(rowId, out var state) ? state : ShaleCaptureRowRenderState.Idle;
        }

        /// <summary>
        /// Mark this row as currently rendering and any other rendering row as
        /// finished. Enforces "only one row can be ▶ at a time" regardless of
        /// which call site advanced.
        /// </summary>
        public void MarkRendering(Guid rowId)
        {
            // Keys are copied first because entries are reassigned inside the loop.
            foreach (var existing in _states.Keys.ToList())
            {
                if (existing != rowId && _states[existing] == ShaleCaptureRowRenderState.Rendering)
                {
                    _states[existing] = ShaleCaptureRowRenderState.Rendered;
                }
            }

            // A row already marked Rendered goes back to Rendering if marked again.
            _states[rowId] = ShaleCaptureRowRenderState.Rendering;
        }

        public void Clear()
        {
            _states.Clear();
        }
    }
}
