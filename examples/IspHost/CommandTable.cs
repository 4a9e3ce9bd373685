/*
 * Turns a .vsct command table into a flat list of toolbar entries sorted by priority. Read first
 * maps each GuidSymbol name to its Guid and each IDSymbol name to its number. It then resolves the
 * symbolic attributes of every Button and Combo through those maps.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace IspHost
{
    /// <summary>
    /// One toolbar entry of a .vsct command table: a button, or a combo with its list command.
    /// </summary>
    internal class ToolbarEntry
    {
        public Guid Guid;
        public int Id;
        /// <summary>
        /// Stays -1 when the element has no idCommandList attribute.
        /// </summary>
        public int ListId = -1;
        public int Priority;
        public string Text;
        public bool IsCombo;
    }

    /// <summary>
    /// Reads the buttons and combos of a .vsct file, in priority order, the way the IDE builds a toolbar.
    /// </summary>
    internal static class CommandTable
    {
        public static List<ToolbarEntry> Read(string path)
        {
            XDocument document = XDocument.Load(path);
            XNamespace ns = document.Root.Name.Namespace;
            Dictionary<string, Guid> guids = new Dictionary<string, Guid>();
            Dictionary<string, int> ids = new Dictionary<string, int>();
            foreach (XElement symbol in document.Root.Element(ns + "Symbols").Elements(ns + "GuidSymbol"))
            {
                guids[(string)symbol.Attribute("name")] = new Guid((string)symbol.Attribute("value"));
                // All IDSymbols share one map, so a name repeated under a later GuidSymbol
                // overwrites the earlier value.
                foreach (XElement id in symbol.Elements(ns + "IDSymbol"))
                    ids[(string)id.Attribute("name")] = ParseNumber((string)id.Attribute("value"));
            }

            List<ToolbarEntry> entries = new List<ToolbarEntry>();
            // Buttons are concatenated before Combos, and OrderBy is a stable sort, so entries
            // with equal priority keep that order. A guid or id attribute naming no declared
            // symbol throws KeyNotFoundException.
            foreach (XElement command in document.Descendants(ns + "Button").Concat(document.Descendants(ns + "Combo")))
            {
                entries.Add(new ToolbarEntry
                {
                    Guid = guids[(string)command.Attribute("guid")],
                    Id = ids[(string)command.Attribute("id")],
                    ListId = command.Attribute("idCommandList") == null ? -1 : ids[(string)command.Attribute("idCommandList")],
                    Priority = ParseNumber((string)command.Attribute("priority")),
                    Text = (string)command.Element(ns + "Strings").Element(ns + "ButtonText"),
                    IsCombo = command.Name.LocalName == "Combo",
                });
            }
            return entries.OrderBy(e => e.Priority).ToList();
        }

        private static int ParseNumber(string text)
        {
            // Only a lowercase prefix selects hex: "0x0100" gives 256 and "256" gives 256, while
            // "0X0100" reaches int.Parse and throws FormatException.
            return text.StartsWith("0x") ? int.Parse(text.Substring(2), NumberStyles.HexNumber) : int.Parse(text);
        }
    }
}
