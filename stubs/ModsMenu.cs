// Stand-in for Mods Menu: mods add a card section; opening the menu builds every card afresh and
// prints its rows as a player would read them, and a button on it can be pressed by its label.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using BepInEx;

namespace ModsMenu
{
    [BepInPlugin("com.belretec.modsmenu", "Mods Menu", "1.0.0")]
    public class ModsMenuPlugin : BaseUnityPlugin { }

    public static class ModsMenuApi
    {
        private static readonly List<Action<SectionBuilder>> Sections = new List<Action<SectionBuilder>>();
        private static SectionBuilder _shown = new SectionBuilder();

        public static void AddSection(string pluginGuid, Action<SectionBuilder> build) => Sections.Add(build);

        // Builds and prints every card; returns its rows.
        public static List<string> Open()
        {
            _shown = new SectionBuilder();
            foreach (var build in Sections) build(_shown);
            foreach (string row in _shown.Rows) Console.WriteLine(row);
            return _shown.Rows;
        }

        // Presses a button of the card last opened; false when it has none of that label.
        public static bool Press(string label)
        {
            if (!_shown.Buttons.TryGetValue(label, out Action onClick)) return false;
            onClick();
            return true;
        }
    }

    public class SectionBuilder
    {
        internal readonly List<string> Rows = new List<string>();
        internal readonly Dictionary<string, Action> Buttons = new Dictionary<string, Action>();

        public void AddSubheader(string text) => Rows.Add("== " + Plain(text) + " ==");
        public void AddLabel(string text) => Rows.Add(Plain(text));
        public void AddButton(string label, Action onClick, string tooltip)
        {
            Buttons[label] = onClick;
            Rows.Add($"[{label}]  {tooltip}");
        }

        // What the player reads: rich-text tags are rendered, not shown.
        private static string Plain(string text) => Regex.Replace(text, "<[^>]+>", "");
    }
}
