using System;
using System.Linq;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace SexyCalendar.Example
{
    public static class Program
    {
        /// <summary>Loads the mod, runs 120 frames, prints the calendar's speed row, unloads.</summary>
        public static void Main()
        {
            var host = new GameHost();
            host.Load();
            host.Frames(120);

            // Shown in element order, which is the order on screen: the mod reorders the row's
            // elements directly.
            Console.WriteLine("Calendar speed row:");
            VisualElement row = host.SpeedRow.RootElement;
            for (int i = 0; i < row.childCount; i++)
            {
                VisualElement element = row[i];
                UiComponent control = host.SpeedRow.AllChildren.FirstOrDefault(c => c.RootElement == element);
                string type = control?.GetType().Name ?? element.GetType().Name;
                string shown = element.resolvedStyle.display == DisplayStyle.None ? "hidden" : "shown";
                Console.WriteLine($"  {i + 1}. {type}  {Describe(control, element)}  {shown}");
            }

            host.Unload();
        }

        /// <summary>The icon's asset name, else the control's text.</summary>
        private static string Describe(UiComponent control, VisualElement element)
        {
            foreach (UiComponent child in control?.AllChildren ?? Enumerable.Empty<UiComponent>())
            {
                if (child is Icon icon)
                {
                    Background image = icon.RootElement.resolvedStyle.backgroundImage;
                    return image.vectorImage?.name ?? image.texture?.name ?? "(no image)";
                }
            }
            return element is TextElement text ? "\"" + text.text + "\"" : "(no icon or text)";
        }
    }
}
