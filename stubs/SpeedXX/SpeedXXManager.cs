// Stand-in for the Speed++ mod (assembly SpeedXX), written for this project from the mod's use of
// it, so the mod's Speed++ support can run here. It is not part of the mod. Speed++ shows the
// current game-speed multiplier (1 to 20) as a label in the calendar's date row.
using System;
using System.Reflection;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace SpeedXX
{
    public sealed class SpeedXXManager
    {
        public const int MinMultiplier = 1;
        public const int MaxMultiplier = 20;

        /// <summary>Its own text colour, which the label keeps unless someone restyles it.</summary>
        private static readonly Color LabelColor = new Color(0.95f, 0.82f, 0.35f, 1f);

        private readonly Label _speedLabel;

        private SpeedXXManager(Label speedLabel)
        {
            _speedLabel = speedLabel;
        }

        /// <summary>The running instance; null before Start and after Dispose.</summary>
        public static SpeedXXManager Instance { get; private set; }

        public int Multiplier { get; private set; } = MinMultiplier;

        /// <summary>
        /// Started with the game's HUD, as the game loads the mod: puts the speed label ("x1") after
        /// the date in the calendar's date row (child 1 of the HUD's private calendar) and becomes
        /// Instance.
        /// </summary>
        public static SpeedXXManager Start(HudController hud)
        {
            var calendar = (UiComponent)typeof(HudController)
                .GetField("m_calendarControls", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(hud ?? throw new ArgumentNullException(nameof(hud)));
            VisualElement dateRow = ((PanelBottom)calendar[1]).Body.RootElement;

            var label = new Label { name = "SpeedXX.SpeedLabel" };
            label.style.color = LabelColor;
            label.style.flexShrink = 0f;
            dateRow.Insert(Math.Min(1, dateRow.childCount), label);

            Instance?.Dispose();
            var manager = new SpeedXXManager(label);
            manager.SetMultiplier(MinMultiplier);
            Instance = manager;
            return manager;
        }

        /// <summary>Clamped to 1..20; the label shows it as "x" and the number.</summary>
        public void SetMultiplier(int multiplier)
        {
            Multiplier = Math.Max(MinMultiplier, Math.Min(MaxMultiplier, multiplier));
            _speedLabel.text = "x" + Multiplier;
        }

        /// <summary>The mod unloads: its label leaves the HUD and Instance is cleared.</summary>
        public void Dispose()
        {
            _speedLabel.RemoveFromHierarchy();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }
}
