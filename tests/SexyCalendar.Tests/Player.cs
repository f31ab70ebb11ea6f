using System.Collections.Generic;
using System.Linq;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using SexyCalendar.Example;
using UnityEngine.UIElements;

namespace SexyCalendar.Tests
{
    /// <summary>What a player does and sees: input sent to elements, and the calendar and windows read back.</summary>
    internal static class Player
    {
        internal const string GearIcon = "Assets/Unity/UserInterface/General/Calendar_Time.svg";

        internal static GameHost LoadedHost(int frames = 5)
        {
            var host = new GameHost();
            host.Load();
            host.Frames(frames);
            return host;
        }

        /// <summary>A loaded host whose settings window the gear's left click has opened.</summary>
        internal static GameHost OpenedSettings()
        {
            GameHost host = LoadedHost();
            Click(Gear(host));
            return host;
        }

        /// <summary>Another mod's row of its own in the calendar, holding the button.</summary>
        internal static Row AddOwnRow(GameHost host, UiComponent button)
        {
            var row = new Row(2.px());
            row.Add(button);
            host.Calendar.Add(row);
            return row;
        }

        internal static void Click(VisualElement element) => element.SendEvent(new ClickEvent());

        internal static void PointerUp(VisualElement element, int button) => element.SendEvent(new PointerUpEvent { button = button });

        /// <summary>The element and all below it, depth first.</summary>
        internal static IEnumerable<VisualElement> Walk(VisualElement root)
        {
            yield return root;
            for (int i = 0; i < root.childCount; i++)
            {
                foreach (VisualElement element in Walk(root[i]))
                {
                    yield return element;
                }
            }
        }

        internal static IEnumerable<string> Texts(VisualElement root) =>
            Walk(root).OfType<TextElement>().Select(label => label.text);

        /// <summary>The first text element showing exactly this text (a ButtonText's text is its clickable root).</summary>
        internal static TextElement Text(VisualElement root, string text) =>
            Walk(root).OfType<TextElement>().FirstOrDefault(label => label.text == text);

        /// <summary>The asset name of an element's own icon: its first descendant with a background image.</summary>
        internal static string IconOf(VisualElement element)
        {
            foreach (VisualElement e in Walk(element))
            {
                Background image = e.resolvedStyle.backgroundImage;
                if (image.texture != null) return image.texture.name;
                if (image.vectorImage != null) return image.vectorImage.name;
            }
            return null;
        }

        internal static VisualElement Gear(GameHost host) =>
            Walk(host.SpeedRow.RootElement).First(e => IconOf(e) == GearIcon && e.parent == host.SpeedRow.RootElement);

        /// <summary>The speed row's controls in screen order, as icon name (or text) of the shown ones.</summary>
        internal static List<string> ShownRow(GameHost host)
        {
            var shown = new List<string>();
            VisualElement row = host.SpeedRow.RootElement;
            for (int i = 0; i < row.childCount; i++)
            {
                if (row[i].resolvedStyle.display != DisplayStyle.None)
                {
                    shown.Add(ShortName(IconOf(row[i]) ?? Texts(row[i]).FirstOrDefault()));
                }
            }
            return shown;
        }

        /// <summary>An open window: the screen's child showing this title, or null.</summary>
        internal static VisualElement Window(GameHost host, string title)
        {
            VisualElement screen = host.UiRoot.RootElement;
            for (int i = 0; i < screen.childCount; i++)
            {
                if (Texts(screen[i]).Contains(title)) return screen[i];
            }
            return null;
        }

        internal static VisualElement SettingsWindow(GameHost host) => Window(host, "Adaptive Calendar Buttons - Settings");

        /// <summary>
        /// In the settings window, the check box of column 0 (Enabled), 1 (View 1) or 2 (View 2) in the
        /// row showing this text (a button's name, or the bulk footer's text); null for an empty cell.
        /// </summary>
        internal static VisualElement Toggle(GameHost host, string rowText, int column)
        {
            VisualElement cell = Text(SettingsWindow(host), rowText).parent.parent[column];
            return cell.childCount > 0 ? cell[0] : null;
        }

        /// <summary>The bulk footer's check box of a column (its text reads "Undo last bulk change" after a bulk change).</summary>
        internal static VisualElement BulkToggle(GameHost host, int column) =>
            Toggle(host, Text(SettingsWindow(host), "Undo last bulk change") != null ? "Undo last bulk change" : "Applies to all calendar buttons", column);

        internal static bool IsChecked(VisualElement toggle) => Texts(toggle).Contains("\u2713");

        /// <summary>The settings list's row of a button, by the name it shows (the row holds its cells, then icon and name).</summary>
        internal static VisualElement ListRow(VisualElement window, string name) => Text(window, name).parent.parent;

        /// <summary>The names the settings list shows, top to bottom.</summary>
        internal static List<string> ListNames(VisualElement window)
        {
            VisualElement rows = ListRow(window, "Toggle pause").parent;
            return Enumerable.Range(0, rows.childCount).Select(i => Texts(rows[i]).Last()).ToList();
        }

        /// <summary>The speed row's icon element showing this image ("Play128").</summary>
        internal static VisualElement LiveIcon(GameHost host, string image) =>
            Walk(host.SpeedRow.RootElement).First(e => ShortName(e.resolvedStyle.backgroundImage.texture?.name) == image);

        /// <summary>Left-releases on a colour swatch, then clicks the popup's colour with this hex (its tooltip).</summary>
        internal static void PickColour(VisualElement window, VisualElement swatch, string hex)
        {
            PointerUp(swatch, 0);
            Click(Walk(Text(window, "Close").parent).First(e => e.tooltip == hex));
        }

        /// <summary>"Assets/.../Pause128.png" becomes "Pause128".</summary>
        internal static string ShortName(string path) =>
            path == null ? null : System.IO.Path.GetFileNameWithoutExtension(path);
    }
}
