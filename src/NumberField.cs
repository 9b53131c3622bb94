/*
 * Custom F5-menu drawer for numeric settings. The public Draw picks int or float handling from the
 * entry's type and range, then the private Draw shows a slider and a text box, both wired to a
 * setter that writes the entry. Text being typed is kept in a static dictionary keyed by entry
 * until its box loses focus; then it is parsed, clamped and applied. Entries of any other type, or
 * without a range, show only their value as a label.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace IncreasedEnemyCount
{
    // Slider with a number box for int and float settings in the F5 menu. Dragging snaps
    // to whole numbers or tenths. The box takes a comma or a dot, applies a valid value
    // while typing, and applies the clamped value once it loses focus (Enter leaves it).
    internal static class NumberField
    {
        /// <summary>
        /// Holds the raw text for each entry while its box is being edited; an entry with no key
        /// here shows its formatted value instead.
        /// </summary>
        private static readonly Dictionary<ConfigEntryBase, string> s_typing = new Dictionary<ConfigEntryBase, string>();

        public static void Draw(ConfigEntryBase entry)
        {
            try
            {
                if (entry is ConfigEntry<int> i
                    && entry.Description.AcceptableValues is AcceptableValueRange<int> ir)
                {
                    // Rounds before storing, so a double passed to an int entry is rounded rather
                    // than truncated: 2.6 becomes 3.
                    Draw(entry, i.Value, ir.MinValue, ir.MaxValue, true, v => i.Value = (int)Math.Round(v));
                    return;
                }
                if (entry is ConfigEntry<float> f
                    && entry.Description.AcceptableValues is AcceptableValueRange<float> fr)
                {
                    Draw(entry, f.Value, fr.MinValue, fr.MaxValue, false, v => f.Value = (float)v);
                    return;
                }
                GUILayout.Label(entry.BoxedValue?.ToString() ?? "");
            }
            catch (Exception e)
            {
                GUILayout.Label("?");
                // Logged at debug level, because the drawer runs on every GUI event and would
                // otherwise flood the log.
                Plugin.Log.LogDebug($"Number field for {entry?.Definition}: {e.Message}");
            }
        }

        private static void Draw(ConfigEntryBase entry, double value, double min, double max,
                                 bool whole, Action<double> set)
        {
            // The control name is unique per section and key, so focus is tracked separately for
            // each setting.
            string name = "me.num." + entry.Definition.Section + "." + entry.Definition.Key;
            bool focused = GUI.GetNameOfFocusedControl() == name;
            // The box has lost focus while text is pending, so the text is committed after
            // clamping. Example: with a range of 1–10, typing 15 stores 10, and typing 2.5 into an
            // int entry stores 2, because Math.Round rounds halves to even.
            if (!focused && s_typing.TryGetValue(entry, out string pending))
            {
                s_typing.Remove(entry);
                if (TryParse(pending, out double done)) set(Clamp(done, min, max, whole));
            }

            float dragged = GUILayout.HorizontalSlider((float)value, (float)min, (float)max,
                                                       GUILayout.ExpandWidth(true));
            // Changes smaller than half a step (ints) or 0.001 (floats) are ignored, so float
            // rounding of the current value is not mistaken for a drag.
            if (Math.Abs(dragged - value) > (whole ? 0.5 : 0.001))
            {
                double snapped = Clamp(dragged, min, max, whole);
                if (!whole) snapped = Math.Round(snapped, 1);
                set(snapped);
                value = snapped;
                // Dropping any typed text makes the box show the dragged value.
                s_typing.Remove(entry);
            }

            string text = s_typing.TryGetValue(entry, out string t) ? t : Format(value, whole);
            GUI.SetNextControlName(name);
            string edited = GUILayout.TextField(text, GUILayout.Width(60f));
            if (edited != text)
            {
                s_typing[entry] = edited;
                // While typing, a value is applied only if it parses, lies in range and, for ints,
                // is whole; anything else waits for the box to lose focus.
                if (TryParse(edited, out double parsed) && parsed >= min && parsed <= max && (!whole || parsed == Math.Floor(parsed)))
                    set(parsed);
            }

            Event e = Event.current;
            if (focused && e.type == EventType.KeyDown && (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter))
            {
                // Clearing focus sends the pending text through the commit step above on the next
                // draw.
                GUI.FocusControl(null);
                e.Use();
            }
        }

        // Commas and dots both count as the decimal point, whatever the system's locale.
        private static bool TryParse(string s, out double v)
        {
            s = (s ?? "").Trim().Replace(',', '.');
            return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
        }

        private static double Clamp(double v, double min, double max, bool whole)
        {
            // Rounds before clamping, so 0.4 with a minimum of 1 gives 1.
            if (whole) v = Math.Round(v);
            return Math.Max(min, Math.Min(max, v));
        }

        /// <summary>
        /// Floats show at most two decimals: 2 shows as "2" and 2.35 as "2.35".
        /// </summary>
        private static string Format(double v, bool whole)
            => whole ? ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture)
                     : v.ToString("0.##", CultureInfo.InvariantCulture);
    }
}
