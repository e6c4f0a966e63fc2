using System;
using System.Collections.Generic;
using Rhino;

namespace ShalePlugin.Dashboard
{
    /// <summary>
    /// Rolling activity log shared by the dashboard tabs.
    /// UI subscribes to <see cref="LinesChanged"/> for updates.
    /// Also forwards every entry to Rhino's Command History so the user
    /// has a persistent record of what the plugin did.
    /// </summary>
    public class ShaleLogSession
    {
        /// <summary>
        /// Cap on retained lines; the 51st message drops the oldest.
        /// </summary>
        private const int MaxLines = 50;

        private static ShaleLogSession _instance;
        public static ShaleLogSession Instance => _instance ?? (_instance = new ShaleLogSession());

        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Exposes the live list, so a held reference sees later additions and removals.
        /// </summary>
        public IReadOnlyList<string> Lines => _lines;
        public event Action LinesChanged;

        private ShaleLogSession() { }

        public void Log(string message)
        {
            // Null or empty messages are dropped entirely: not stored, not written to Command
            // History, and no event raised.
            if (string.IsNullOrEmpty(message)) return;
            if (_lines.Count >= MaxLines) _lines.RemoveAt(0);
            _lines.Add(message);
            RhinoApp.WriteLine($"Shale: {message}");
            LinesChanged?.Invoke();
        }
    }
}
