/*
 * Draws and runs a draggable IMGUI settings window, toggled by F8, that edits BepInEx config
 * entries held by ArcherConfig and two session-only switches (test arrow launcher and unit
 * diagnostics). Update, the focus callback and the scene callback drive SetVisible, which records
 * the cursor state, asks the game's InputService for UI mode and copies visibility into a static
 * flag that the static prefix methods read. ReleaseInputAndCursor undoes only what was taken.
 * OnGUI clamps the window to the screen, builds cached styles on first use, draws one tab and
 * swallows pointer events over the window. On repaint, when formations and diagnostics are both
 * on, it projects registry formation members to screen markers and labels, even while the window
 * is closed.
 */
using System;
using TFBGames;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArcherVolley;

internal sealed class LaunchSpeedDebugUI : MonoBehaviour
{
    /// <summary>
    /// Bounds for the arrow speed slider; the '10' and '150' labels under the slider are literal
    /// text and must change along with these.
    /// </summary>
    private const float MinimumSpeed = 10f;
    private const float MaximumSpeed = 150f;
    /// <summary>
    /// Fixed id passed to GUI.Window; IMGUI uses it to keep this window's identity and drag state
    /// across frames.
    /// </summary>
    private const int WindowId = 742019;
    /// <summary>
    /// Gap in pixels kept between every screen edge and the window or the overlay markers.
    /// </summary>
    private const float ScreenMargin = 14f;
    /// <summary>
    /// Per-unit cache of the body whose position stands for the unit; keys are held weakly, so
    /// entries go away with collected units and nothing removes them by hand.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Landfall.TABS.Unit, MemberAnchor>
        MemberAnchors = new();
    /// <summary>
    /// Palette shared by the textures and styles; Red and Blue are also compared by value in
    /// DrawTab and DrawSwitch to pick a style, so an accent equal to neither falls through to the
    /// ink tab or the blue switch.
    /// </summary>
    private static readonly Color Panel = new(0.055f, 0.069f, 0.09f, 0.99f);
    private static readonly Color Card = new(0.085f, 0.105f, 0.135f, 1f);
    private static readonly Color CardAlt = new(0.115f, 0.14f, 0.18f, 1f);
    private static readonly Color Raised = new(0.15f, 0.18f, 0.23f, 1f);
    private static readonly Color Ink = new(0.94f, 0.96f, 0.99f, 1f);
    private static readonly Color MutedInk = new(0.62f, 0.68f, 0.76f, 1f);
    private static readonly Color Red = new(0.91f, 0.22f, 0.28f, 1f);
    private static readonly Color Blue = new(0.22f, 0.56f, 0.96f, 1f);
    /// <summary>
    /// _visible is this instance's open state; _ownsInput and _cursorCaptured record what was
    /// taken, so that ReleaseInputAndCursor gives back exactly that and nothing more.
    /// </summary>
    private bool _visible;
    private bool _ownsInput;
    private bool _cursorCaptured;
    /// <summary>
    /// Session-only flag toggled by the switch that has no config entry; the overlay draws only
    /// when this flag and the ShowFormations entry are both on.
    /// </summary>
    private bool _unitDiagnosticsEnabled;
    private bool _previousCursorVisible;
    private CursorLockMode _previousCursorLockMode;
    /// <summary>
    /// Window rect in screen pixels; OnGUI clamps it every frame, and GUI.Window writes back the
    /// dragged position.
    /// </summary>
    private Rect _window = new(48f, 80f, 760f, 560f);
    private Vector2 _scrollPosition;
    private int _selectedTab;
    /// <summary>
    /// Styles and textures are static and built once by EnsureStyles; _styleSkin remembers which
    /// GUI.skin they were built from.
    /// </summary>
    private static GUISkin _styleSkin;
    private static GUISkin _customSkin;
    private static GUIStyle _titleStyle;
    private static GUIStyle _tabStyle;
    private static GUIStyle _tabSelectedRed;
    private static GUIStyle _tabSelectedBlue;
    private static GUIStyle _tabSelectedInk;
    private static GUIStyle _panelStyle;
    private static GUIStyle _cardStyle;
    private static GUIStyle _switchRowStyle;
    private static GUIStyle _sectionStyle;
    private static GUIStyle _bodyStyle;
    private static GUIStyle _mutedStyle;
    private static GUIStyle _switchOnRedStyle;
    private static GUIStyle _switchOnBlueStyle;
    private static GUIStyle _switchOffStyle;
    private static GUIStyle _buttonStyle;
    private static GUIStyle _inputStyle;
    private static GUIStyle _keyHintStyle;
    private static GUIStyle _sliderStyle;
    private static GUIStyle _sliderThumbStyle;
    private static GUIStyle _scrollTrackStyle;
    private static Texture2D _panelTexture;
    private static Texture2D _cardTexture;
    private static Texture2D _cardAltTexture;
    private static Texture2D _raisedTexture;
    private static Texture2D _redTexture;
    private static Texture2D _blueTexture;
    private static Texture2D _inkTexture;
    private static Texture2D _lineTexture;
    private static Texture2D _trackTexture;
    private static Texture2D _gradientTexture;
    private static Texture2D _headerSheenTexture;
    /// <summary>
    /// Static copy of _visible, so the static prefix methods and IsVisible can read it without an
    /// instance.
    /// </summary>
    private static bool _instanceVisible;
    /// <summary>
    /// Starts true so the first open captures the cursor before any focus callback has arrived.
    /// </summary>
    private bool _focused = true;
    /// <summary>
    /// Buffer for the volley text field; it keeps partial input such as '-' between events and is
    /// refreshed from config whenever the field is not focused.
    /// </summary>
    private string _volleyLimitText = "-1";

    /// <summary>
    /// This subscription is paired with its removal in OnDisable and OnDestroy, so scene changes
    /// close the panel only while the component is enabled.
    /// </summary>
    private void OnEnable()
    {
        SceneManager.activeSceneChanged += OnActiveSceneChanged;
    }

    /// <summary>
    /// Disabling closes the panel and returns input and cursor; the release does nothing when
    /// nothing was taken, so running it again from OnDestroy is harmless.
    /// </summary>
    private void OnDisable()
    {
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        _visible = false;
        _instanceVisible = false;
        ReleaseInputAndCursor();
    }

    private void OnDestroy()
    {
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;
        _visible = false;
        _instanceVisible = false;
        ReleaseInputAndCursor();
    }

    /// <summary>
    /// F8 is read before the BattleCommandUI.OwnsInput check, so it toggles this panel even while
    /// the tactics menu holds input; Escape closes the panel only when that menu does not hold
    /// input.
    /// </summary>
    private void Update()
    {
        // F8 opens this settings menu and closes the tactics menu.
        if (Input.GetKeyDown(KeyCode.F8))
        {
            if (!_visible)
            {
                BattleCommandUI.CloseForDebug();
            }

            SetVisible(!_visible);
            return;
        }

        if (BattleCommandUI.OwnsInput)
        {
            return;
        }

        if (_visible && Input.GetKeyDown(KeyCode.Escape))
        {
            SetVisible(false);
        }
    }

    /// <summary>
    /// Runs after every Update in the frame, so the freed cursor holds even if something relocked
    /// it during Update; while the app is unfocused the cursor is left alone.
    /// </summary>
    private void LateUpdate()
    {
        // Keep the cursor free while this menu is open.
        if (_visible && _focused)
        {
            SetOpenCursorMode();
        }
    }

    /// <summary>
    /// Each returns true only when neither this panel nor the tactics menu holds input; as a
    /// Harmony prefix, returning false skips the patched cursor, mouse-look or placement-camera
    /// method.
    /// </summary>
    internal static bool CursorManagerPrefix() => !_instanceVisible && !BattleCommandUI.OwnsInput;
    internal static bool MouseLookPrefix() => !_instanceVisible && !BattleCommandUI.OwnsInput;
    internal static bool SandboxPlacementCameraPrefix() => !_instanceVisible && !BattleCommandUI.OwnsInput;

    internal static bool IsVisible => _instanceVisible;

    /// <summary>
    /// Session-only switch set from the Archers tab; it is not stored in a config entry.
    /// </summary>
    internal static bool TestArrowLauncherEnabled { get; private set; }

    /// <summary>
    /// Runs once per IMGUI event, not once per frame, so the branches below check the event type
    /// before drawing or consuming.
    /// </summary>
    private void OnGUI()
    {
        var currentEvent = Event.current;
        var formationsVisible = ArcherConfig.ShowFormations is { Value: true };
        // The window needs the FixedSpeed entry; while that entry is null the panel still counts
        // as open for input and cursor but draws nothing, and it still eats Escape key-downs.
        if (!_visible || ArcherConfig.FixedSpeed == null)
        {
            if (_visible && currentEvent is { type: EventType.KeyDown, keyCode: KeyCode.Escape })
            {
                currentEvent.Use();
            }

            // If the settings window is closed, still show the formation
            // diagnostics requested by the Show Formations switch.
            if (formationsVisible &&
                _unitDiagnosticsEnabled &&
                currentEvent is { type: EventType.Repaint })
            {
                DrawFormationOverlay();
                Testudo.TestudoOverlay.Draw();
            }

            return;
        }

        // Example: on a 500 by 400 screen safeWidth is 472, so width clamps into [472, 472] and x
        // into [14, 14]; on 1920 by 1080 the width stays between 560 and 800.
        var safeWidth = Mathf.Max(280f, Screen.width - ScreenMargin * 2f);
        var safeHeight = Mathf.Max(240f, Screen.height - ScreenMargin * 2f);
        _window.width = Mathf.Clamp(_window.width, Mathf.Min(560f, safeWidth), Mathf.Min(800f, safeWidth));
        _window.height = Mathf.Clamp(_window.height, Mathf.Min(400f, safeHeight), Mathf.Min(620f, safeHeight));
        _window.x = Mathf.Clamp(
            _window.x, ScreenMargin, Mathf.Max(ScreenMargin, Screen.width - _window.width - ScreenMargin));
        _window.y = Mathf.Clamp(
            _window.y, ScreenMargin, Mathf.Max(ScreenMargin, Screen.height - _window.height - ScreenMargin));
        // Styles are checked against the game's skin before that skin is swapped for the copy, so
        // the equality test inside EnsureStyles sees the same skin on each call.
        EnsureStyles();
        var previousSkin = GUI.skin;
        GUI.skin = _customSkin;
        // GUIStyle.none leaves the window frame undrawn, because DrawWindow paints its own
        // background; the returned rect carries any drag made during this event.
        _window = GUI.Window(WindowId, _window, DrawWindow, GUIContent.none, GUIStyle.none);
        GUI.skin = previousSkin;
        // Clicks, drags and wheel events inside the window are marked used, so IMGUI handlers that
        // run later see them as used; the Contains test uses the rect after the drag.
        if (currentEvent != null && IsPointerEvent(currentEvent.type) && _window.Contains(currentEvent.mousePosition))
        {
            currentEvent.Use();
        }

        if (formationsVisible &&
            _unitDiagnosticsEnabled &&
            currentEvent is { type: EventType.Repaint })
        {
            DrawFormationOverlay();
            Testudo.TestudoOverlay.Draw();
        }
    }

    /// <summary>
    /// Only click, release, drag and wheel events count; key events and plain mouse moves pass
    /// through.
    /// </summary>
    private static bool IsPointerEvent(EventType eventType)
    {
        return eventType == EventType.MouseDown ||
               eventType == EventType.MouseUp ||
               eventType == EventType.ScrollWheel ||
               eventType == EventType.MouseDrag;
    }

    private void DrawWindow(int windowId)
    {
        // Scale shrinks spacing and control heights on small windows. Example: 560 by 400 gives
        // min(0.757, 0.769) = 0.757; a window 472 px wide gives 0.638, which is raised to the 0.72
        // floor.
        var scale = Mathf.Clamp(Mathf.Min(_window.width / 740f, _window.height / 520f), 0.72f, 1f);
        GUI.Box(new Rect(0, 0, _window.width, _window.height), GUIContent.none, _panelStyle);
        GUI.DrawTexture(new Rect(15f, 2f, _window.width - 30f, 3f), _gradientTexture);
        GUI.DrawTexture(new Rect(17f, 9f, _window.width - 34f, 68f), _headerSheenTexture);
        // Everything after this is laid out inside a 24 px inset; BeginArea must be matched by the
        // EndArea below before DragWindow runs.
        GUILayout.BeginArea(new Rect(24f, 20f, _window.width - 48f, _window.height - 38f));
        DrawHeader(scale);
        GUILayout.Space(16f * scale);
        GUILayout.BeginHorizontal();
        DrawTab("ARCHERS", 0, Red, scale);
        DrawTab("FORMATION", 1, Blue, scale);
        DrawTab("COMBAT", 2, Ink, scale);
        GUILayout.EndHorizontal();
        GUILayout.Space(14f * scale);
        // The horizontal bar and the background are GUIStyle.none, so only the styled vertical
        // track is visible.
        _scrollPosition = GUILayout.BeginScrollView(
            _scrollPosition, false, false, GUIStyle.none, _scrollTrackStyle, GUIStyle.none);
        if (_selectedTab == 0)
        {
            DrawArcherControls(scale);
        }
        else if (_selectedTab == 1)
        {
            DrawFormationControls(scale);
        }
        else
        {
            DrawCombatControls(scale);
        }

        GUILayout.EndScrollView();
        GUILayout.Space(10f * scale);
        DrawFooter(scale);
        GUILayout.EndArea();
        // The drag zone is the top 74 px; it is set after all controls, so controls drawn in that
        // strip still get their clicks first.
        GUI.DragWindow(new Rect(0, 0, _window.width, 74f));
    }

    private void DrawHeader(float scale)
    {
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label("FORMATION MOD", _titleStyle);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        GUILayout.Label("F8", _keyHintStyle);
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// A selected tab picks a filled style by comparing the accent colour; Ink or any other colour
    /// uses the neutral raised style.
    /// </summary>
    private void DrawTab(string title, int index, Color accent, float scale)
    {
        var style = _selectedTab == index
            ? (accent == Red ? _tabSelectedRed : accent == Blue ? _tabSelectedBlue : _tabSelectedInk)
            : _tabStyle;
        if (GUILayout.Button(title, style, GUILayout.Height(46f * scale)))
        {
            _selectedTab = index;
        }
    }

    private void DrawArcherControls(float scale)
    {
        GUILayout.BeginVertical(_cardStyle);
        if (ArcherConfig.FixedSpeed != null)
        {
            // The shown value is clamped to the slider bounds. If the stored value is out of
            // range, say 5, the slider returns 10, which differs by more than 0.01, so opening the
            // tab writes 10 back to config.
            var speed = Mathf.Clamp(ArcherConfig.FixedSpeed.Value, MinimumSpeed, MaximumSpeed);
            GUILayout.BeginHorizontal();
            GUILayout.Label("Arrow speed", _bodyStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label(speed.ToString("0") + "  units/s", _sectionStyle);
            GUILayout.EndHorizontal();
            var updated = GUILayout.HorizontalSlider(
                speed, MinimumSpeed, MaximumSpeed, _sliderStyle, _sliderThumbStyle, GUILayout.Height(24f * scale));
            // The 0.01 tolerance skips writes on events where the slider did not move; a drag to
            // 42.6 is stored as 43.
            if (Mathf.Abs(updated - ArcherConfig.FixedSpeed.Value) > 0.01f)
            {
                ArcherConfig.FixedSpeed.Value = Mathf.Round(updated);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("10", _mutedStyle);
            GUILayout.FlexibleSpace();
            GUILayout.Label("150", _mutedStyle);
            GUILayout.EndHorizontal();
        }

        if (ArcherConfig.ElfMode != null)
        {
            // Shows ElfModeEnabled but toggles the ElfMode entry, writing the inverse of the shown
            // value.
            DrawSwitch("ELF MODE", "99% accurate shots · both teams",
                ArcherConfig.ElfModeEnabled, ArcherConfig.ElfMode, Red, scale);
        }

        DrawSwitch("TEST ARROW LAUNCHER", "F9 fires a regular arrow",
            TestArrowLauncherEnabled, null, Blue, scale, testLauncher: true);

        if (ArcherConfig.VolleysBeforeFireAtWill != null)
        {
            var currentLimit = ArcherConfig.VolleysBeforeFireAtWillValue;
            GUILayout.Space(6f * scale);
            GUILayout.Label("VOLLEYS BEFORE FIRE-AT-WILL", _sectionStyle);
            GUILayout.BeginHorizontal();
            // The name set here attaches to the TextField below; comparing it with the focused
            // control tells whether the user is editing.
            GUI.SetNextControlName("FormationVolleyLimit");
            // While the field is unfocused the buffer mirrors config, so changes made elsewhere
            // show; while it is focused the typed text is kept.
            if (GUI.GetNameOfFocusedControl() != "FormationVolleyLimit")
            {
                _volleyLimitText = currentLimit.ToString();
            }

            _volleyLimitText = GUILayout.TextField(
                _volleyLimitText, _inputStyle, GUILayout.Width(112f * scale), GUILayout.Height(38f * scale));
            GUILayout.Label("volleys", _mutedStyle);
            GUILayout.EndHorizontal();
            GUILayout.Label("−1 unlimited · 0 immediate · applies after volley drains", _mutedStyle);
            // Text that does not parse, such as an empty field or a lone '-', is left as typed and
            // changes nothing. Example: '25000' clamps to 10000, is written, and the field shows
            // '10000'; '-7' becomes -1; '007' becomes '7'.
            if (int.TryParse(_volleyLimitText, out var limit))
            {
                limit = Mathf.Clamp(limit, -1, 10000);
                // Writes only on a real change, so the config entry is not reassigned on every
                // event.
                if (limit != currentLimit)
                {
                    ArcherConfig.VolleysBeforeFireAtWill.Value = limit;
                }

                _volleyLimitText = limit.ToString();
            }
        }

        GUILayout.EndVertical();
    }

    private void DrawFormationControls(float scale)
    {
        GUILayout.BeginVertical(_cardStyle);
        if (ArcherConfig.ShowFormations != null)
        {
            DrawSwitch("SHOW FORMATIONS", "Grounded formation outlines",
                ArcherConfig.ShowFormations.Value, ArcherConfig.ShowFormations, Blue, scale);
        }

        // The diagnostics switch is offered only while formations show; hiding it leaves
        // _unitDiagnosticsEnabled as it was.
        if (ArcherConfig.ShowFormations is { Value: true })
        {
            DrawSwitch("UNIT DIAGNOSTICS", "Names, counts and per-unit markers",
                _unitDiagnosticsEnabled, null, Red, scale);
        }

        if (ArcherConfig.HopliteTestudo != null)
        {
            DrawSwitch("STAGGERED TESTUDO", "Hoplites + Brawlers · both teams",
                ArcherConfig.HopliteTestudoEnabled, ArcherConfig.HopliteTestudo, Red, scale);
        }

        GUILayout.EndVertical();
    }

    private void DrawCombatControls(float scale)
    {
        GUILayout.BeginVertical(_cardStyle);
        if (ArcherConfig.MetalArmorDeflection != null)
        {
            DrawSwitch("METAL ARMOR DEFLECTION", "Arrows and light melee hits",
                ArcherConfig.MetalArmorDeflectionEnabled, ArcherConfig.MetalArmorDeflection,
                Blue, scale);
        }

        if (ArcherConfig.TeacherStyleParry != null)
        {
            DrawSwitch("TEACHER-STYLE PARRY", "Eligible units · both teams",
                ArcherConfig.TeacherStyleParryEnabled, ArcherConfig.TeacherStyleParry, Red, scale);
        }

        if (ArcherConfig.LargeBattle30Hz != null)
        {
            DrawSwitch("LARGE BATTLE PHYSICS", "30 Hz when 200+ units are alive",
                ArcherConfig.LargeBattle30Hz.Value, ArcherConfig.LargeBattle30Hz,
                Blue, scale);
            // The status text is fetched again on every GUI event that draws this tab.
            GUILayout.Label("Physics status: " + LargeBattlePhysics.Status, _mutedStyle);
        }

        GUILayout.EndVertical();
    }

    /// <summary>
    /// Draws one titled row with an ON/OFF button. A click writes !value into entry when an entry
    /// is given; with no entry it toggles TestArrowLauncherEnabled if testLauncher is set and
    /// _unitDiagnosticsEnabled otherwise, so any other entry-less switch would toggle the
    /// diagnostics flag.
    /// </summary>
    private void DrawSwitch(string title, string detail, bool value,
        BepInEx.Configuration.ConfigEntry<bool> entry, Color accent, float scale,
        bool testLauncher = false)
    {
        GUILayout.BeginHorizontal(_switchRowStyle);
        GUILayout.BeginVertical();
        GUILayout.Label(title, _sectionStyle);
        GUILayout.Label(detail, _mutedStyle);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        // ON uses the red filled style only for the Red accent and the blue style for any other;
        // OFF always uses the neutral style.
        if (GUILayout.Button(value ? "ON" : "OFF",
                value
                    ? (accent == Red ? _switchOnRedStyle : _switchOnBlueStyle)
                    : _switchOffStyle,
                GUILayout.Width(62f * scale), GUILayout.Height(32f * scale)))
        {
            if (entry == null && testLauncher)
            {
                TestArrowLauncherEnabled = !TestArrowLauncherEnabled;
            }
            else if (entry == null)
            {
                _unitDiagnosticsEnabled = !_unitDiagnosticsEnabled;
            }
            else
            {
                entry.Value = !value;
            }
        }

        GUILayout.EndHorizontal();
        GUILayout.Space(2f * scale);
    }

    private void DrawFooter(float scale)
    {
        GUILayout.BeginHorizontal();
        GUILayout.FlexibleSpace();
        if (GUILayout.Button("CLOSE  ×", _buttonStyle,
                GUILayout.Width(104f * scale), GUILayout.Height(34f * scale)))
        {
            SetVisible(false);
        }

        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Builds every texture and style once per distinct GUI.skin; a skin change rebuilds all of
    /// them. Instantiate copies the skin so the scrollbar edits below stay out of the game's own
    /// skin.
    /// </summary>
    private static void EnsureStyles()
    {
        if (_styleSkin == GUI.skin && _titleStyle != null)
        {
            return;
        }

        _styleSkin = GUI.skin;
        _customSkin = Instantiate(GUI.skin);
        _panelTexture = MakeRoundedTexture(Panel, 12);
        _cardTexture = MakeRoundedTexture(Card, 9);
        _cardAltTexture = MakeRoundedTexture(CardAlt, 9);
        _raisedTexture = MakeRoundedTexture(Raised, 8);
        _redTexture = MakeRoundedTexture(Red, 8);
        _blueTexture = MakeRoundedTexture(Blue, 8);
        _inkTexture = MakeTexture(new Color(0.19f, 0.23f, 0.29f, 1f));
        _lineTexture = MakeTexture(new Color(0.18f, 0.22f, 0.28f, 1f));
        _trackTexture = MakeTexture(new Color(0.12f, 0.15f, 0.19f, 1f));
        _gradientTexture = MakeGradientTexture(Red, Blue);
        _headerSheenTexture = MakeAtmosphericTexture();
        // Border sizes mark the nine-slice edges that do not stretch; each one is at least the
        // texture's corner radius, so rounded corners keep their shape at any size.
        _panelStyle = new GUIStyle(GUIStyle.none)
        {
            border = new RectOffset(14, 14, 14, 14),
        };
        _panelStyle.normal.background = _panelTexture;
        _titleStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 30,
            normal = {textColor = Ink},
        };
        _keyHintStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 12,
            normal = {textColor = Blue, background = _cardAltTexture},
        };
        _sectionStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 13,
            normal = {textColor = Ink},
            wordWrap = true,
        };
        _bodyStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 14,
            normal = {textColor = Ink},
        };
        _mutedStyle = new GUIStyle(GUI.skin.label)
        {
            fontSize = 10,
            normal = {textColor = MutedInk},
            wordWrap = true,
        };
        _tabStyle = FlatButtonStyle(_cardTexture, Ink, 12);
        _tabSelectedRed = FlatButtonStyle(_redTexture, Color.white, 12);
        _tabSelectedBlue = FlatButtonStyle(_blueTexture, Color.white, 12);
        _tabSelectedInk = FlatButtonStyle(_raisedTexture, Color.white, 12);
        _cardStyle = new GUIStyle(GUIStyle.none)
        {
            padding = new RectOffset(14, 14, 11, 11),
            margin = new RectOffset(0, 0, 0, 8),
        };
        _cardStyle.normal.background = _cardTexture;
        _cardStyle.border = new RectOffset(12, 12, 12, 12);
        // The copy constructor inherits the card background and border, then the initializer
        // narrows padding and margin for a switch row.
        _switchRowStyle = new GUIStyle(_cardStyle)
        {
            padding = new RectOffset(12, 12, 5, 5),
            margin = new RectOffset(0, 0, 0, 4),
        };
        _switchOnRedStyle = FlatButtonStyle(_redTexture, Color.white, 12);
        _switchOnBlueStyle = FlatButtonStyle(_blueTexture, Color.white, 12);
        _switchOffStyle = FlatButtonStyle(_raisedTexture, MutedInk, 11);
        _buttonStyle = FlatButtonStyle(_raisedTexture, Ink, 12);
        _inputStyle = new GUIStyle(GUI.skin.textField)
        {
            fontSize = 14,
            padding = new RectOffset(10, 10, 7, 7),
        };
        SetStyleBackground(_inputStyle, _cardAltTexture);
        _inputStyle.normal.textColor = Ink;
        _inputStyle.focused.textColor = Color.white;
        _sliderStyle = new GUIStyle(GUI.skin.horizontalSlider)
        {
            fixedHeight = 7f,
        };
        SetStyleBackground(_sliderStyle, _lineTexture);
        _sliderThumbStyle = new GUIStyle(GUI.skin.horizontalSliderThumb)
        {
            fixedWidth = 18f,
            fixedHeight = 18f,
        };
        SetStyleBackground(_sliderThumbStyle, _blueTexture);
        // Give the scrollbar style its own width so the textured track is visible.
        _scrollTrackStyle = new GUIStyle(GUI.skin.verticalScrollbar)
        {
            fixedWidth = 9f,
        };
        SetStyleBackground(_scrollTrackStyle, _trackTexture);
        // The thumb, track and arrow-button styles are set on the copied skin, which is the active
        // skin while the window draws.
        _customSkin.verticalScrollbarThumb.fixedWidth = 9f;
        _customSkin.verticalScrollbarThumb.fixedHeight = 24f;
        SetStyleBackground(_customSkin.verticalScrollbarThumb, _raisedTexture);
        _customSkin.verticalScrollbarThumb.hover.background = _blueTexture;
        _customSkin.verticalScrollbarThumb.active.background = _blueTexture;
        _customSkin.verticalScrollbarThumb.border = new RectOffset(9, 9, 9, 9);
        SetStyleBackground(_customSkin.verticalScrollbar, _trackTexture);
        SetStyleBackground(_customSkin.verticalScrollbarUpButton, _trackTexture);
        SetStyleBackground(_customSkin.verticalScrollbarDownButton, _trackTexture);
        _customSkin.verticalScrollbarUpButton.fixedHeight = 0f;
        _customSkin.verticalScrollbarDownButton.fixedHeight = 0f;
    }

    /// <summary>
    /// Flat button style: the same background in every state, and the same text colour except white
    /// while pressed; a border of 10 keeps the 8 px rounded corners from stretching.
    /// </summary>
    private static GUIStyle FlatButtonStyle(Texture2D background, Color text, int size)
    {
        var style = new GUIStyle(GUIStyle.none)
        {
            fontSize = size,
            padding = new RectOffset(12, 12, 7, 7),
            wordWrap = true,
        };
        SetStyleBackground(style, background);
        style.normal.textColor = text;
        style.hover.textColor = text;
        style.active.textColor = Color.white;
        style.focused.textColor = text;
        style.border = new RectOffset(10, 10, 10, 10);
        return style;
    }

    /// <summary>
    /// Uses one texture for normal, hover, active and focused, so the control looks the same under
    /// the pointer and with focus.
    /// </summary>
    private static void SetStyleBackground(GUIStyle style, Texture2D texture)
    {
        style.normal.background = texture;
        style.hover.background = texture;
        style.active.background = texture;
        style.focused.background = texture;
    }

    /// <summary>
    /// Fills a 32 by 32 texture with one colour and fades alpha in the four corner squares by
    /// distance from the corner circle's centre at (radius, radius) or its mirror. Example with
    /// radius 8: pixel (0,0) is 11.3 from (8,8), so the alpha factor is clamp01(8.5 - 11.3) = 0;
    /// pixel (7,7) is 1.4 away, so the factor is 1.
    /// </summary>
    private static Texture2D MakeRoundedTexture(Color color, int radius)
    {
        const int size = 32;
        var texture = new Texture2D(size, size, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        var pixels = new Color[size * size];
        var center = (float)radius;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                // The right and bottom corner centres sit at size - radius - 1, which is 23 for
                // radius 8, so those edges mirror the left and top ones pixel for pixel.
                var cx = x < radius ? radius : (x >= size - radius ? size - radius - 1 : x);
                var cy = y < radius ? radius : (y >= size - radius ? size - radius - 1 : y);
                var inCorner = (x < radius || x >= size - radius) && (y < radius || y >= size - radius);
                var pixel = color;
                if (inCorner)
                {
                    var dx = x - cx;
                    var dy = y - cy;
                    var distance = Mathf.Sqrt(dx * dx + dy * dy);
                    pixel.a *= Mathf.Clamp01(center + 0.5f - distance);
                }

                pixels[y * size + x] = pixel;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// One-row strip: x = 0 is pure left colour and x = 255 pure right colour, blended linearly
    /// between, with alpha fixed at 0.82; it is drawn stretched along the window's top edge.
    /// </summary>
    private static Texture2D MakeGradientTexture(Color left, Color right)
    {
        const int width = 256;
        const int height = 1;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        for (var x = 0; x < width; x++)
        {
            var color = Color.Lerp(left, right, x / (float)(width - 1));
            color.a = 0.82f;
            texture.SetPixel(x, 0, color);
        }

        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Two soft Gaussian patches, red centred near u 0.27 and blue near u 0.76, each with 2.5 times
    /// the squared normalised offset in the exponent. Colour is their weighted mix, and alpha is
    /// the stronger patch times 0.12, so at the red centre alpha is 0.12 and the blue weight is
    /// about 0.02. The 0.001 floor stops division by zero far from both.
    /// </summary>
    private static Texture2D MakeAtmosphericTexture()
    {
        const int width = 384;
        const int height = 88;
        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        var pixels = new Color[width * height];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var u = x / (float)width;
                var v = y / (float)height;
                var redWash = (u - 0.27f) / 0.42f;
                var redVertical = (v - 0.46f) / 0.9f;
                var blueWash = (u - 0.76f) / 0.4f;
                var blueVertical = (v - 0.52f) / 0.9f;
                var redAmount = Mathf.Exp(-(redWash * redWash + redVertical * redVertical) * 2.5f);
                var blueAmount = Mathf.Exp(-(blueWash * blueWash + blueVertical * blueVertical) * 2.5f);
                var color = Color.Lerp(Red, Blue, blueAmount / Mathf.Max(0.001f, redAmount + blueAmount));
                color.a = Mathf.Clamp01(Mathf.Max(redAmount, blueAmount) * 0.12f);
                pixels[y * width + x] = color;
            }
        }

        texture.SetPixels(pixels);
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// Single-pixel solid texture that IMGUI stretches to any rect; HideAndDontSave keeps these
    /// textures out of scene saves and unused-asset unloads.
    /// </summary>
    private static Texture2D MakeTexture(Color color)
    {
        var texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
        {
            hideFlags = HideFlags.HideAndDontSave,
        };
        texture.SetPixel(0, 0, color);
        texture.Apply();
        return texture;
    }

    /// <summary>
    /// For each formation snapshot from ArcherFormationRegistry, averages the ground positions of
    /// live members, draws a small box per member, then draws a coloured label 1.9 units above the
    /// centre. Off-screen members get at most one clamped edge marker per formation.
    /// </summary>
    private void DrawFormationOverlay()
    {
        var camera = Camera.main;
        // Camera.main is null when no camera is tagged main; MainCam's camera is the fallback.
        if (camera == null && MainCam.instance != null)
        {
            camera = MainCam.instance.m_camera;
        }

        if (camera == null || !camera.isActiveAndEnabled || !camera.gameObject.activeInHierarchy)
        {
            return;
        }

        var snapshots = ArcherFormationRegistry.GetSnapshots();
        if (snapshots == null)
        {
            return;
        }

        for (var s = 0; s < snapshots.Count; s++)
        {
            var formation = snapshots[s];
            if (formation == null || formation.Members == null || formation.Members.Count == 0)
            {
                continue;
            }

            var color = FormationColor(formation.StableId, formation.Team);
            var center = Vector3.zero;
            var liveUnits = 0;
            var drewEdgeOnlyMarker = false;
            for (var m = 0; m < formation.Members.Count; m++)
            {
                var unit = formation.Members[m];
                if (!IsLiveMember(unit))
                {
                    continue;
                }

                // Markers and the formation centre use the unit's cached
                // main body anchor.
                var root = GetGroundPosition(unit);
                center += root;
                liveUnits++;
                var offScreen = DrawMemberMarker(
                    camera,
                    root,
                    color,
                    !drewEdgeOnlyMarker);
                // DrawMemberMarker returns true for a member that is off screen or cannot be
                // projected, so after the first one, later off-screen members draw nothing;
                // on-screen members always draw.
                drewEdgeOnlyMarker |= offScreen;
            }

            if (liveUnits == 0)
            {
                continue;
            }

            // Example: live members at ground x 0, 2 and 4 give a centre x of 2.
            center /= liveUnits;
            var labelPosition = camera.WorldToScreenPoint(center + Vector3.up * 1.9f);
            // The label rect is clamped to the screen like the markers, so a formation out of view
            // still shows its label at the edge; only a NaN or infinite projection skips it.
            if (!TryGetScreenRect(camera, labelPosition, 250f, 32f, out var rect, out _))
            {
                continue;
            }
            // Example label: 'F3  <team>  12 archers  <status> / undecided' when no root has been
            // chosen.
            var rootText = formation.HasChosenRoot ? formation.ChosenRoot.ToString() : "undecided";
            var label = "F" + formation.StableId + "  " + formation.Team + "  " + liveUnits +
                        " archers  " + formation.Status + " / " + rootText;
            var previousColor = GUI.color;
            GUI.color = color;
            GUI.Label(rect, label);
            GUI.color = previousColor;
        }
    }

    /// <summary>
    /// Checks the unit's dead flag, its data's Dead flag and an active game object; the first test
    /// also catches destroyed units through Unity's null comparison.
    /// </summary>
    private static bool IsLiveMember(Landfall.TABS.Unit unit)
    {
        return unit != null && unit.gameObject.activeInHierarchy && !unit.dead && unit.data != null && !unit.data.Dead;
    }

    private static Vector3 GetMemberPosition(Landfall.TABS.Unit unit)
    {
        // The first lookup for a unit picks a body and caches it for the unit's lifetime; the
        // choice is never revisited.
        if (!MemberAnchors.TryGetValue(unit, out var anchor))
        {
            anchor = new MemberAnchor();

            // Cache the main body once per unit rather than walking the
            // unit hierarchy every repaint.
            anchor.Body = unit.data != null && unit.data.torso != null
                ? unit.data.torso.GetComponent<Rigidbody>()
                : null;
            if (anchor.Body == null)
            {
                // Otherwise prefer a hip or pelvis body, then any
                // non-kinematic body in the unit's children.
                var bodies = unit.GetComponentsInChildren<Rigidbody>(true);
                Rigidbody fallback = null;
                for (var i = 0; i < bodies.Length; i++)
                {
                    var candidate = bodies[i];
                    if (candidate == null)
                    {
                        continue;
                    }

                    // Keeps the first body seen, replaced by a non-kinematic one if the kept body
                    // is kinematic; a name containing hip or pelvis wins outright and ends the
                    // search. Example: kinematic A, dynamic B, then 'Hip_L' C gives A, then B,
                    // then C.
                    if (fallback == null || (!candidate.isKinematic && fallback.isKinematic))
                    {
                        fallback = candidate;
                    }

                    var name = candidate.name.ToLowerInvariant();
                    if (name.Contains("hip") || name.Contains("pelvis"))
                    {
                        fallback = candidate;
                        break;
                    }
                }

                anchor.Body = fallback;
            }

            MemberAnchors.Add(unit, anchor);
        }

        // A destroyed body compares equal to null in Unity, so the unit's transform position is
        // used then, just as when no body was found.
        return anchor.Body == null ? unit.transform.position : anchor.Body.position;
    }

    /// <summary>
    /// Example: a body at y 1.4 gives a ground point at y 0.4; the one-unit drop is fixed, not
    /// measured from the unit.
    /// </summary>
    private static Vector3 GetGroundPosition(Landfall.TABS.Unit unit)
    {
        // The body anchor sits above the visible feet.
        return GetMemberPosition(unit) - Vector3.up;
    }

    /// <summary>
    /// Draws an 8 px box at the projected point. Returns true when the point is off screen or
    /// cannot be projected, which the caller uses to limit edge markers.
    /// </summary>
    private static bool DrawMemberMarker(
        Camera camera, Vector3 worldPosition, Color color, bool allowEdgeMarker)
    {
        var point = camera.WorldToScreenPoint(worldPosition);
        if (!TryGetScreenRect(camera, point, 8f, 8f, out var rect, out var onScreen) ||
            (!onScreen && !allowEdgeMarker))
        {
            return !onScreen;
        }

        var previousColor = GUI.color;
        GUI.color = color;
        GUI.Box(rect, GUIContent.none);
        GUI.color = previousColor;
        return !onScreen;
    }

    /// <summary>
    /// Turns a WorldToScreenPoint result into a GUI rect of the given size, centred on the point
    /// and clamped inside the screen margin. Returns false only for a null camera or a NaN or
    /// infinite x or y.
    /// </summary>
    private static bool TryGetScreenRect(
        Camera camera, Vector3 point, float width, float height, out Rect rect, out bool onScreen)
    {
        rect = default;
        onScreen = false;
        if (camera == null || float.IsNaN(point.x) || float.IsNaN(point.y) ||
            float.IsInfinity(point.x) || float.IsInfinity(point.y))
        {
            return false;
        }

        var screenX = point.x;
        // WorldToScreenPoint measures y up from the bottom, while GUI rects measure it down from
        // the top. Example on 1920 by 1080: point (100, 50, 10) becomes (100, 1030) and is on
        // screen, since 1030 ≤ 1066.
        var screenY = Screen.height - point.y;
        onScreen = point.z > 0f && screenX >= ScreenMargin && screenX <= Screen.width - ScreenMargin &&
                   screenY >= ScreenMargin && screenY <= Screen.height - ScreenMargin;

        // Unity reports the mirrored x/y position for things that sit behind
        // the camera. Mirror it back and keep the marker in view.
        if (point.z <= 0f)
        {
            screenX = Screen.width - screenX;
            screenY = Screen.height - screenY;
        }

        // Example: an x of -200 clamps to 14, so an 8 px marker spans x 10 to 18.
        screenX = Mathf.Clamp(screenX, ScreenMargin, Screen.width - ScreenMargin);
        screenY = Mathf.Clamp(screenY, ScreenMargin, Screen.height - ScreenMargin);
        rect = new Rect(
            screenX - width * 0.5f, screenY - height * 0.5f, width, height);
        return true;
    }

    private static Color FormationColor(int stableId, Landfall.TABS.Team team)
    {
        // Keep unrelated formations visually distinct while keeping each
        // registered formation's colour stable from one repainted frame to
        // the next.
        uint hash = (uint)stableId * 747796405u + (uint)team * 2891336453u;
        hash = ((hash >> (int)((hash >> 28) + 4u)) ^ hash) * 277803737u;
        hash = (hash >> 22) ^ hash;
        // The hash becomes a hue in thousandths, with saturation fixed at 0.68 and full value.
        // Example: stable id 0 with a team whose value is 0 keeps the hash at 0, so hue 0 gives
        // (1, 0.32, 0.32).
        return Color.HSVToRGB((hash % 1000u) / 1000f, 0.68f, 1f);
    }

    /// <summary>
    /// Same-state calls return early, so the cursor state captured at the first open is not
    /// overwritten by the freed cursor. Opening records the cursor, switches InputService to UI
    /// only if it is not already there, and sets _ownsInput, so closing calls OnUIClose only for a
    /// switch made here.
    /// </summary>
    private void SetVisible(bool visible)
    {
        if (_visible == visible)
        {
            return;
        }

        _visible = visible;
        _instanceVisible = visible;
        if (_visible)
        {
            CaptureCursorState();
            var inputService = ServiceLocator.GetService<InputService>();
            if (inputService != null && inputService.CurrentState != InputService.InputState.UI)
            {
                inputService.OnUIOpen();
                _ownsInput = true;
            }

            SetOpenCursorMode();
            return;
        }

        ReleaseInputAndCursor();
    }

    /// <summary>
    /// Saves the cursor once per open; skipped while unfocused, because the focus handler captures
    /// it when focus returns.
    /// </summary>
    private void CaptureCursorState()
    {
        if (_cursorCaptured || !_focused)
        {
            return;
        }

        _previousCursorVisible = Cursor.visible;
        _previousCursorLockMode = Cursor.lockState;
        _cursorCaptured = true;
    }

    private static void SetOpenCursorMode()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }

    /// <summary>
    /// Losing focus hands back input and cursor but leaves _visible and _instanceVisible set;
    /// regaining focus while open takes them again, and the _ownsInput check keeps OnUIOpen from
    /// being called twice.
    /// </summary>
    private void OnApplicationFocus(bool hasFocus)
    {
        _focused = hasFocus;
        if (!hasFocus)
        {
            ReleaseInputAndCursor();
            return;
        }

        if (_visible)
        {
            _instanceVisible = true;
            CaptureCursorState();
            SetOpenCursorMode();
            var inputService = ServiceLocator.GetService<InputService>();
            if (inputService != null && !_ownsInput && inputService.CurrentState != InputService.InputState.UI)
            {
                inputService.OnUIOpen();
                _ownsInput = true;
            }
        }
    }

    /// <summary>
    /// Any change of active scene closes the panel and returns input and cursor.
    /// </summary>
    private void OnActiveSceneChanged(Scene previous, Scene next)
    {
        SetVisible(false);
    }

    /// <summary>
    /// Undoes only what was taken: OnUIClose when _ownsInput is set, and the saved cursor state
    /// when _cursorCaptured is set; both flags are reset, so repeat calls do nothing.
    /// </summary>
    private void ReleaseInputAndCursor()
    {
        if (_ownsInput)
        {
            var inputService = ServiceLocator.GetService<InputService>();
            if (inputService != null)
            {
                inputService.OnUIClose();
            }

            _ownsInput = false;
        }

        if (_cursorCaptured)
        {
            Cursor.visible = _previousCursorVisible;
            Cursor.lockState = _previousCursorLockMode;
            _cursorCaptured = false;
        }
    }

    /// <summary>
    /// Holder for the cached body; a null Body is cached too and means the unit's transform
    /// position is used.
    /// </summary>
    private sealed class MemberAnchor
    {
        internal Rigidbody Body;
    }
}
