/*
 * Binds the mod's BepInEx settings and exposes them as static entries; Initialize must run before
 * any reader, and the helper properties give fallbacks while entries are still unbound. Those
 * fallbacks are off for armor deflection, testudo and elf mode, on for parry, and -1 for volleys
 * before fire-at-will. Initialize also runs a one-time migration keyed on a stored version number.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace ArcherVolley
{
    internal static class ArcherConfig
    {
        /// <summary>
        /// Launch speed used while FixedSpeed is unbound, and the value the migration below writes
        /// back.
        /// </summary>
        internal const float DefaultArrowSpeed = 35f;
        const int CurrentConfigVersion = 1;
        internal static ConfigEntry<float> RangeMultiplier { get; private set; }
        internal static ConfigEntry<float> VolleyInterval { get; private set; }
        internal static ConfigEntry<int> VolleysBeforeFireAtWill { get; private set; }
        internal static int VolleysBeforeFireAtWillValue { get { return VolleysBeforeFireAtWill == null ? -1 : VolleysBeforeFireAtWill.Value; } }
        internal static ConfigEntry<float> ArcClearanceRadius { get; private set; }
        internal static ConfigEntry<float> FixedSpeed { get; private set; }
        internal static ConfigEntry<bool> ShowFormations { get; private set; }
        internal static ConfigEntry<bool> HopliteTestudo { get; private set; }
        internal static bool HopliteTestudoEnabled { get { return HopliteTestudo != null && HopliteTestudo.Value; } }
        internal static ConfigEntry<bool> LargeBattle30Hz { get; private set; }
        internal static ConfigEntry<bool> ElfMode { get; private set; }
        internal static ConfigEntry<bool> MetalArmorDeflection { get; private set; }
        internal static ConfigEntry<bool> TeacherStyleParry { get; private set; }
        /// <summary>
        /// Unlike the other toggles, parry counts as enabled while its entry is unbound, matching
        /// its bound default of true.
        /// </summary>
        internal static bool TeacherStyleParryEnabled { get { return TeacherStyleParry == null || TeacherStyleParry.Value; } }
        internal static bool MetalArmorDeflectionEnabled { get { return MetalArmorDeflection != null && MetalArmorDeflection.Value; } }
        internal static ConfigEntry<KeyCode> PlacementDragKey { get; private set; }
        internal static bool ElfModeEnabled { get { return ElfMode != null && ElfMode.Value; } }

        internal static void Initialize(ConfigFile config)
        {
            MetalArmorDeflection = config.Bind("Combat", "MetalArmorDeflection", false, "Arrows and light melee hits that strike a metal armor surface can be deflected. Applies to both teams.");
            TeacherStyleParry = config.Bind("Combat", "TeacherStyleParry", true, "Give eligible units the stock Teacher-style parry in supported battles. Applies to both teams.");
            RangeMultiplier = config.Bind("Range", "Multiplier", 5f, "Range multiplier applied to the vanilla Basic Archer.");
            VolleyInterval = config.Bind("Volley", "IntervalSeconds", 3f, "Seconds between volleys from the same Basic Archer formation.");
            // The accepted range of -1 to 10000 includes both special values named in the
            // description.
            VolleysBeforeFireAtWill = config.Bind("Volley", "VolleysBeforeFireAtWill", -1, new ConfigDescription("Completed formation volleys before archers return to native fire-at-will. -1 is unlimited; 0 starts in fire-at-will.", new AcceptableValueRange<int>(-1, 10000)));
            ArcClearanceRadius = config.Bind("Trajectory", "ClearanceRadius", 0.15f, "Sphere cast radius used to keep arcs clear of obstacles and units.");
            // The accepted range matches the 10–150 clamp applied where ArcherBowAim reads this
            // value.
            FixedSpeed = config.Bind("Trajectory", "FixedSpeed", DefaultArrowSpeed, new ConfigDescription("Fixed launch speed shared by all Basic Archer shots.", new AcceptableValueRange<float>(10f, 150f)));
            // Bound after FixedSpeed so the migration can read it; a new config file also starts
            // at version 0 and passes through the migration once.
            var configVersion = config.Bind("Internal", "ConfigVersion", 0, "Internal configuration migration marker.");
            if (configVersion.Value < CurrentConfigVersion)
            {
                // The old default preserved vanilla flick/Iron on a 5× range.
                if (FixedSpeed.Value == 80f) FixedSpeed.Value = DefaultArrowSpeed;
                // The marker is raised to 1 and saved at once, so an 80 the user sets afterwards
                // is not reset again on the next start.
                configVersion.Value = CurrentConfigVersion; config.Save();
            }
            ShowFormations = config.Bind("Debug", "ShowFormations", false, "Show current archer and Testudo formations with screen markers.");
            HopliteTestudo = config.Bind("Testudo", "HopliteTestudoEnabled", false, "Opt Hoplites and Viking Brawlers with a held one-handed shield into staggered testudo formations for both teams. Melee shield walls form automatically during close combat.");
            LargeBattle30Hz = config.Bind("Physics", "LargeBattle30Hz", false, "Use 30 Hz native physics in supported local battles with at least 200 live units. The choice is saved and can be changed in the F8 panel.");
            ElfMode = config.Bind("Archers", "ElfModeEnabled", false, "Use 99% accurate archer shots for both teams. The choice is saved and can be changed in the F8 panel.");
            PlacementDragKey = config.Bind("Placement", "DragKey", KeyCode.G, "Hold this key and left-click-drag on valid ground to place the selected unit in a grid.");
        }
    }
}
