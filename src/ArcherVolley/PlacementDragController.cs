/*
 * Turns a left-button drag with the configured key held, during troop placement, into a
 * rectangular grid of the selected unit. A static prefix on the brush update feeds each frame into
 * the single live controller. That controller records the press point and camera-aligned axes,
 * follows the ground point under the cursor, and previews the rectangle on the ground overlay. On
 * release the grid is built from both points and the unit's footprint spacing. It is then walked a
 * few points per frame, and each point is projected to the ground and handed to the brush's own
 * primary action. While the press is captured, native brush actions are blocked except for those
 * calls.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.ExceptionServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitPlacement;
using Landfall.TABS.GameState;
using TFBGames;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArcherVolley;

/// <summary>
/// Drag-places a batch of the selected unit in a square grid aligned to the camera's horizontal
/// direction. The native brush remains the only authority for ground validity and unit spawning.
/// </summary>
internal sealed class PlacementDragController : MonoBehaviour
{
    /// <summary>
    /// Private members of the game's brush, sequencer and UI types, looked up once by name. Each
    /// may be null if not found, so every use below checks for null before reading.
    /// </summary>
    private static readonly FieldInfo CursorControllerField = AccessTools.Field(typeof(UnitPlacementBrush), "m_cursorController");
    private static readonly FieldInfo ShouldUpdateField = AccessTools.Field(typeof(UnitPlacementBrush), "m_shouldUpdate");
    private static readonly FieldInfo NeedToUpFirstField = AccessTools.Field(typeof(UnitPlacementBrush), "needToUpFirst");
    private static readonly FieldInfo AllowPlacementField = AccessTools.Field(typeof(UnitPlacementBrush), "allowPlacement");
    private static readonly FieldInfo SequencerField = AccessTools.Field(typeof(UnitPlacementBrush), "m_sequencer");
    private static readonly FieldInfo SequencerCameraField = AccessTools.Field(typeof(GameSceneSequencer), "cam");
    private static readonly FieldInfo PlacementCameraField = AccessTools.Field(typeof(UnitPlacementBrush), "m_placementCamera");
    private static readonly MethodInfo CameraRayMethod = AccessTools.Method(typeof(GameSceneSequencer), "GetCameraRay");
    private static readonly MethodInfo PointerOverMethod = AccessTools.Method(typeof(CursorController), "IsPointerOverGameObject");
    private static readonly PropertyInfo MapSettingsOpenProperty = AccessTools.Property(typeof(MapSettingsUI), "IsOpen");
    private static readonly PropertyInfo MapSelectorOpenProperty = AccessTools.Property(typeof(UIMapSelector), "IsOpen");
    private static readonly PropertyInfo EditingLineProperty = AccessTools.Property(typeof(SceneSettings), "IsEditingLine");

    /// <summary>
    /// The single live controller. The static prefixes reach instance state only through it, and
    /// they leave native behaviour untouched when it is null.
    /// </summary>
    private static PlacementDragController _instance;
    private UnitPlacementBrush _brush;
    /// <summary>
    /// Brush, unit, scene handle and game state recorded at the press. CanContinueGesture cancels
    /// the gesture as soon as any of them differs.
    /// </summary>
    private UnitBlueprint _selectedUnit;
    private Team _startingTeam;
    private int _sceneHandle;
    private string _stateAtStart;
    /// <summary>
    /// Ground hit points of the press and the current cursor. _axisX points to the camera's right
    /// and _axisZ along its view, both flattened onto the horizontal plane.
    /// </summary>
    private Vector3 _start;
    private Vector3 _end;
    private Vector3 _axisX;
    private Vector3 _axisZ;
    private float _spacing;
    /// <summary>
    /// _captured means this controller owns the current press. _cancelled keeps the press owned but
    /// inert until the buttons are released, so it is not handed back to the native brush
    /// mid-click.
    /// </summary>
    private bool _captured;
    private bool _validEnd;
    private bool _placementRibbonVisible;
    private float _nextPlacementRibbonAt;
    private Vector3 _placementRibbonEnd;
    private bool _cancelled;
    /// <summary>
    /// Set only around the brush action calls made from ProcessPlacementBatch, so the action
    /// prefixes let exactly those through.
    /// </summary>
    private bool _issuingNativeAction;
    private bool _placing;
    private PlacementDragGrid _grid;
    private int _nextPoint;
    private int _lastAttemptCount;
    /// <summary>
    /// Frame of the last placement batch, so that a batch runs at most once per frame.
    /// </summary>
    private int _lastPlacementBatchFrame = -1;
    /// <summary>
    /// At most six grid points are tried per frame. The loop also stops once four milliseconds have
    /// passed after its first point.
    /// </summary>
    private const int PlacementBatchPerFrame = 6;
    private const int PlacementBatchBudgetMilliseconds = 4;
    private const float GroundRayStartHeight = 1000f;
    /// <summary>
    /// Added to the largest footprint extent so that neighbouring units do not touch.
    /// </summary>
    private const float FootprintClearance = 0.12f;

    /// <summary>
    /// Always returns true, so the native update still runs after the gesture has been driven.
    /// </summary>
    internal static bool UpdatePrefix(UnitPlacementBrush __instance)
    {
        var controller = _instance;
        if (controller == null || __instance == null)
            return true;

        controller.HandleBrushUpdate(__instance);
        return true;
    }

    /// <summary>
    /// Returning false skips the native primary action, so the brush cannot place units from its
    /// own clicks while a press is captured. Only calls flagged by _issuingNativeAction get
    /// through.
    /// </summary>
    internal static bool PrimaryActionPrefix(BrushBehaviourBase __instance, GameObject __0, Vector3 __1)
    {
        var controller = _instance;
        return controller == null || !controller._captured || controller._issuingNativeAction;
    }

    /// <summary>
    /// Same rule for the secondary action while a press is captured.
    /// </summary>
    internal static bool SecondaryActionPrefix(BrushBehaviourBase __instance, GameObject __0, Vector3 __1)
    {
        var controller = _instance;
        return controller == null || !controller._captured || controller._issuingNativeAction;
    }

    private void Awake()
    {
        _instance = this;
        GroundRibbonOverlay.Ensure(gameObject);
    }

    /// <summary>
    /// Clears the static reference only while it still points here, so destroying another instance
    /// does not detach the live controller.
    /// </summary>
    private void OnDestroy()
    {
        if (_instance == this)
            _instance = null;
        ClearCapture();
    }

    private void HandleBrushUpdate(UnitPlacementBrush brush)
    {
        // A different brush updating mid-gesture cancels it. The capture is dropped here only if
        // the left button is already up; otherwise it is dropped at release.
        if (_captured && brush != _brush)
        {
            CancelGesture();
            if (!Input.GetMouseButton(0))
                ClearCapture();
        }

        // A gesture starts only on the frame the left button goes down with the key held. It
        // returns at once, so the press frame does nothing else.
        if (!_captured && Input.GetKey(ArcherConfig.PlacementDragKey.Value) &&
            Input.GetMouseButtonDown(0) && IsSupportedBrush(brush))
        {
            CapturePress(brush);
            return;
        }

        // Updates from any other brush instance are ignored while one is captured.
        if (!_captured || brush != _brush)
            return;

        // Right-click or any cancel condition abandons the drag, and releasing the left button
        // tries to build and start the grid. Otherwise the end follows the cursor. When the cursor
        // misses valid ground, the previous end is kept but _validEnd hides the preview.
        if (!_placing && !_cancelled)
        {
            if (Input.GetMouseButtonDown(1))
                CancelGesture();
            else if (MustCancel(brush))
                CancelGesture();
            else if (Input.GetMouseButtonUp(0))
                FinishGesture();
            else
            {
                _validEnd = TryGetGroundPoint(brush, out var updatedEnd);
                if (_validEnd)
                    _end = updatedEnd;
            }
        }

        if (_placing)
            ProcessPlacementBatch();

        UpdatePlacementRibbon();
        // The capture is released only when both buttons are up and no batch is pending. A
        // cancelled press keeps blocking native clicks until release, and placement continues
        // after release.
        if (_captured && !Input.GetMouseButton(0) && !Input.GetMouseButton(1) && !_placing)
            ClearCapture();
    }

    private void CapturePress(UnitPlacementBrush brush)
    {
        // The press is captured and marked cancelled before any check. If a check below fails, the
        // click is still swallowed and ends at release without placing anything.
        _brush = brush;
        _captured = true;
        _cancelled = true;
        _placing = false;
        _lastAttemptCount = 0;
        if (brush == null)
            return;
        _selectedUnit = brush.UnitToSpawn;
        _sceneHandle = SceneManager.GetActiveScene().handle;
        _stateAtStart = CurrentStateName();

        if (!CanStartGesture(brush) || !TryGetGroundPoint(brush, out var start))
            return;
        var camera = GetPlacementCamera(brush);
        if (camera == null)
            return;

        // The view direction is flattened to the ground. A camera looking straight down leaves
        // almost nothing, so world forward is used instead. For example, (0, -1, 0) flattens to
        // length 0 and becomes (0, 0, 1).
        var cameraForward = camera.transform.forward;
        cameraForward.y = 0f;
        if (cameraForward.sqrMagnitude < 0.0001f)
            cameraForward = Vector3.forward;
        cameraForward.Normalize();

        // Up × forward gives the right direction, and right × up gives forward again. For forward
        // (0, 0, 1), _axisX is (1, 0, 0) and _axisZ is (0, 0, 1).
        _axisX = Vector3.Cross(Vector3.up, cameraForward).normalized;
        _axisZ = Vector3.Cross(_axisX, Vector3.up).normalized;
        _start = start;
        _end = start;
        // The team area under the start point is kept so that grid points on another team's area
        // are skipped.
        _startingTeam = brush.BrushBehaviour.GetTeamAreaAtPosition(start, out _);
        _validEnd = true;
        _spacing = GetFootprintSpacing(_selectedUnit);
        _cancelled = false;
    }

    private void FinishGesture()
    {
        // The end is read again at release rather than taken from the last tracked value. If it
        // misses ground, if a cancel condition holds, or if the grid cannot be built, the gesture
        // is cancelled.
        if (!_cancelled && !MustCancel(_brush) && _validEnd && TryGetGroundPoint(_brush, out _end) &&
            PlacementDragGeometry.TryBuild(_start, _end, _axisX, _axisZ, _spacing, out _grid))
        {
            _placing = true;
            _cancelled = false;
            _nextPoint = 0;
            _lastAttemptCount = 0;
        }
        else
            CancelGesture();
    }

    private void ProcessPlacementBatch()
    {
        var frame = Time.frameCount;
        if (_lastPlacementBatchFrame == frame)
            return;
        _lastPlacementBatchFrame = frame;

        if (MustCancel(_brush))
        {
            CancelGesture();
            return;
        }

        // The time budget is converted to Stopwatch ticks, with a minimum of one tick. The first
        // point of each batch is always tried, so placement advances even if a single placement
        // overruns the budget.
        var started = Stopwatch.GetTimestamp();
        var budget = Math.Max(1L, Stopwatch.Frequency * PlacementBatchBudgetMilliseconds / 1000L);
        var end = Math.Min(_grid.Count, _nextPoint + PlacementBatchPerFrame);
        var processed = 0;

        while (_nextPoint < end &&
            (processed == 0 || Stopwatch.GetTimestamp() - started < budget))
        {
            // The index advances whether or not the point is placed, so rejected points are never
            // retried.
            var proposed = _grid.PointAt(_nextPoint++);
            processed++;
            // A point is passed on only if valid ground lies below it in the start point's team
            // area. The brush action then applies the game's own placement rules, which may still
            // reject it.
            if (TryGetGroundAtWorldPoint(_brush, proposed, out var groundObject, out var point) &&
                _brush.BrushBehaviour.GetTeamAreaAtPosition(point, out _) == _startingTeam)
            {
                _issuingNativeAction = true;
                try
                {
                    _brush.BrushBehaviour.PrimaryActionOnObject(groundObject, point);
                    // Pushes transform changes to physics immediately, so the next point's
                    // raycasts and checks in the same frame see whatever the action just moved or
                    // created.
                    Physics.SyncTransforms();
                }
                finally
                {
                    // Reset in finally, so an exception from the brush action cannot leave the
                    // prefixes letting native clicks through.
                    _issuingNativeAction = false;
                }
                _lastAttemptCount++;
            }
        }

        // After the last point the capture is released, which also clears the preview.
        if (_nextPoint >= _grid.Count)
        {
            _placing = false;
            ClearCapture();
        }
    }

    private void CancelGesture()
    {
        _cancelled = true;
        _placing = false;
    }

    /// <summary>
    /// Checked on every drag frame and before each batch. Losing focus, Escape, right-click,
    /// anything CanContinueGesture rejects, or releasing the left button over UI stops the gesture.
    /// </summary>
    private bool MustCancel(UnitPlacementBrush brush) =>
        !Application.isFocused || Input.GetKeyDown(KeyCode.Escape) || Input.GetMouseButtonDown(1) ||
        !CanContinueGesture(brush) || (Input.GetMouseButtonUp(0) && IsPointerOverUi(brush));

    /// <summary>
    /// Resets every gesture flag. The empty Begin/Commit on overlay id 2, the id the preview draws
    /// on, runs only when a preview was shown.
    /// </summary>
    private void ClearCapture()
    {
        _brush = null;
        _selectedUnit = null;
        _captured = false;
        _cancelled = false;
        _placing = false;
        _validEnd = false;
        _issuingNativeAction = false;
        if (_placementRibbonVisible)
        {
            GroundRibbonOverlay.Begin(2);
            GroundRibbonOverlay.Commit(2);
            _placementRibbonVisible = false;
        }
    }

    private void UpdatePlacementRibbon()
    {
        var visible = _captured && !_cancelled && !_placing && _validEnd && _brush != null;
        if (!visible)
        {
            if (_placementRibbonVisible)
            {
                GroundRibbonOverlay.Begin(2);
                GroundRibbonOverlay.Commit(2);
                _placementRibbonVisible = false;
            }
            return;
        }

        // Redraws at most 30 times per unscaled second, and skips ends that moved less than 0.05
        // units (0.0025 squared) since the last draw.
        var sameEnd = (_end - _placementRibbonEnd).sqrMagnitude < 0.0025f;
        if (_placementRibbonVisible && (Time.unscaledTime < _nextPlacementRibbonAt || sameEnd))
            return;

        GroundRibbonOverlay.Begin(2);
        if (PlacementDragGeometry.TryBuild(_start, _end, _axisX, _axisZ, _spacing, out var grid))
        {
            // For example, 3 columns and 2 rows at spacing 1.62 give half sizes 2.43 and 1.62 and
            // a corner radius of min(0.567, 0.81) = 0.567. No half size is drawn below 0.25.
            var halfWidth = Mathf.Max(0.25f, grid.Columns * grid.Spacing * 0.5f);
            var halfDepth = Mathf.Max(0.25f, grid.Rows * grid.Spacing * 0.5f);
            GroundRibbonOverlay.AddRoundedRect(
                2, grid.Origin, grid.AxisZ,
                halfWidth, halfDepth, Mathf.Min(grid.Spacing * 0.35f, Mathf.Min(halfWidth, halfDepth) * 0.5f),
                new Color(0.20f, 0.95f, 0.40f, 0.92f));
            _placementRibbonVisible = true;
        }
        else
            _placementRibbonVisible = false;

        GroundRibbonOverlay.Commit(2);
        _nextPlacementRibbonAt = Time.unscaledTime + 1f / 30f;
        _placementRibbonEnd = _end;
    }

    private bool TryGetGroundPoint(UnitPlacementBrush brush, out Vector3 point)
    {
        point = Vector3.zero;
        if (GetPlacementCamera(_brush) == null || brush == null || IsPointerOverUi(brush))
            return false;
        if (!TryGetNativeRay(brush, out var ray))
            return false;

        var cursor = brush.Cursor;
        // Invalid placement layers are in the mask so that the ray stops on them instead of
        // passing through to ground beneath. Such hits are then rejected, as are surfaces steeper
        // than the cursor's maximum placement angle.
        var mask = cursor.PrimaryActionMask.value | cursor.InvalidUnitPlacementMask.value;
        if (!Physics.Raycast(ray, out var hit, float.PositiveInfinity, mask) ||
            IsInvalidLayer(cursor, hit.transform.gameObject.layer) ||
            Vector3.Angle(hit.normal, Vector3.up) > cursor.MaxPlacementAngleEuler)
            return false;

        point = hit.point;
        return true;
    }

    private bool TryGetGroundAtWorldPoint(UnitPlacementBrush brush, Vector3 proposed, out GameObject groundObject, out Vector3 groundPoint)
    {
        groundObject = null;
        groundPoint = Vector3.zero;
        if (brush == null || brush.Cursor == null)
            return false;

        var mask = brush.Cursor.PrimaryActionMask.value | brush.Cursor.InvalidUnitPlacementMask.value;
        // Casts straight down from 1000 units above the grid point. Points laid out at the
        // averaged height of start and end therefore land on the terrain actually below them.
        var start = new Vector3(proposed.x, proposed.y + GroundRayStartHeight, proposed.z);
        if (!Physics.Raycast(start, Vector3.down, out var hit, float.PositiveInfinity, mask) ||
            IsInvalidLayer(brush.Cursor, hit.transform.gameObject.layer) ||
            Vector3.Angle(hit.normal, Vector3.up) > brush.Cursor.MaxPlacementAngleEuler)
            return false;

        groundObject = hit.transform.gameObject;
        groundPoint = hit.point;
        return true;
    }

    private static bool IsInvalidLayer(PlacementCursor cursor, int layer) =>
        (cursor.InvalidUnitPlacementMask.value & (1 << layer)) != 0;

    private static float GetFootprintSpacing(UnitBlueprint blueprint)
    {
        // With no Unit on the blueprint base, the spacing is 1.5. Otherwise it is the larger of
        // the actor square and the scaled or mesh footprint on the wider horizontal axis, plus
        // clearance, and at least 0.5. For example, a 1 × 0.8 square with sizeMultiplier 1.5
        // scales to 1.5 × 1.2, giving 1.5 + 0.12 = 1.62.
        var unitBase = blueprint.UnitBase == null ? null : blueprint.UnitBase.GetComponent<Unit>();
        if (unitBase == null)
            return 1.5f;
        var actorFootprint = unitBase.PlacementSquare.Size;
        var entityFootprint = actorFootprint * Mathf.Max(0.01f, blueprint.sizeMultiplier);
        var placementMesh = blueprint.PlacementMesh;
        if (placementMesh != null)
            entityFootprint = placementMesh.bounds.size;

        var largestHorizontalExtent = Mathf.Max(actorFootprint.x, entityFootprint.x);
        var largestDepthExtent = Mathf.Max(actorFootprint.z, entityFootprint.z);
        return Mathf.Max(0.5f, Mathf.Max(largestHorizontalExtent, largestDepthExtent) + FootprintClearance);
    }

    /// <summary>
    /// A missing member, a null controller or an exception all count as over UI, which blocks
    /// starting, tracking and ground hits.
    /// </summary>
    private static bool IsPointerOverUi(UnitPlacementBrush brush)
    {
        if (brush == null || CursorControllerField == null || PointerOverMethod == null)
            return true;
        var controller = CursorControllerField.GetValue(brush);
        if (controller == null)
            return true;
        try { return Convert.ToBoolean(PointerOverMethod.Invoke(controller, null)); }
        catch { return true; }
    }

    private static Camera GetPlacementCamera(UnitPlacementBrush brush)
    {
        var sequencer = brush == null || SequencerField == null ? null : SequencerField.GetValue(brush) as GameSceneSequencer;
        return sequencer == null || SequencerCameraField == null ? null : SequencerCameraField.GetValue(sequencer) as Camera;
    }

    /// <summary>
    /// Takes the ray from the sequencer's own method rather than building one from the mouse
    /// position. Any failure yields no ray.
    /// </summary>
    private static bool TryGetNativeRay(UnitPlacementBrush brush, out Ray ray)
    {
        ray = default(Ray);
        if (brush == null || SequencerField == null || CameraRayMethod == null)
            return false;
        var sequencer = SequencerField.GetValue(brush);
        if (sequencer == null)
            return false;
        try { ray = (Ray)CameraRayMethod.Invoke(sequencer, null); return true; }
        catch { return false; }
    }

    private static bool CanStartGesture(UnitPlacementBrush brush)
    {
        // Every UI, state and private brush flag must allow placement. Missing reflected members
        // make this false.
        return IsSupportedBrush(brush) && brush.UnitToSpawn != null && Application.isFocused &&
            SceneManager.GetActiveScene().handle == _instance._sceneHandle &&
            CurrentStateName() == "PlacementState" && !MapIsOpen() && !IsEditingLine() &&
            !LaunchSpeedDebugUI.IsVisible && !BattleCommandUI.OwnsInput &&
            !IsPointerOverUi(brush) && ShouldUpdateField != null && NeedToUpFirstField != null &&
            AllowPlacementField != null && Convert.ToBoolean(ShouldUpdateField.GetValue(brush)) &&
            !Convert.ToBoolean(NeedToUpFirstField.GetValue(brush)) &&
            Convert.ToBoolean(AllowPlacementField.GetValue(brush)) &&
            CanStartNativeUpdate(brush);
    }

    private static bool IsSupportedBrush(UnitPlacementBrush brush)
    {
        return brush != null && brush.Cursor != null && brush.BrushBehaviour != null &&
            (brush.BrushBehaviour is BrushBehaviourSandbox || brush.BrushBehaviour is BrushBehaviourCampaign);
    }

    /// <summary>
    /// Unlike the start check, this also requires the same brush, the same selected unit and the
    /// state recorded at the press.
    /// </summary>
    private bool CanContinueGesture(UnitPlacementBrush brush)
    {
        var nativeUpdateAllowed = brush != null && ShouldUpdateField != null &&
            NeedToUpFirstField != null && AllowPlacementField != null &&
            Convert.ToBoolean(ShouldUpdateField.GetValue(brush)) &&
            !Convert.ToBoolean(NeedToUpFirstField.GetValue(brush)) &&
            Convert.ToBoolean(AllowPlacementField.GetValue(brush));
        return brush != null && brush == _brush && brush.Cursor != null && brush.BrushBehaviour != null &&
            brush.UnitToSpawn == _selectedUnit && Application.isFocused &&
            SceneManager.GetActiveScene().handle == _sceneHandle && CurrentStateName() == _stateAtStart &&
            _stateAtStart == "PlacementState" && !MapIsOpen() && !IsEditingLine() &&
            !LaunchSpeedDebugUI.IsVisible && !BattleCommandUI.OwnsInput &&
            nativeUpdateAllowed && CanStartNativeUpdate(brush);
    }

    private static bool CanStartNativeUpdate(UnitPlacementBrush brush)
    {
        // The placement camera must be under normal control: not in free look, not returning and
        // not resetting its rotation.
        if (ShouldUpdateField == null || !Convert.ToBoolean(ShouldUpdateField.GetValue(brush)))
            return false;
        var camera = PlacementCameraField == null ? null : PlacementCameraField.GetValue(brush) as SandboxPlacementCamera;
        return camera != null && !camera.IsInFreeLook() && !camera.IsReturning && !camera.IsResettingRotation;
    }

    private static bool MapIsOpen()
    {
        // Read failures count as open, which blocks the gesture. IsEditingLine below follows the
        // same rule.
        try
        {
            return MapSettingsOpenProperty != null && Convert.ToBoolean(MapSettingsOpenProperty.GetValue(null, null)) ||
                MapSelectorOpenProperty != null && Convert.ToBoolean(MapSelectorOpenProperty.GetValue(null, null));
        }
        catch { return true; }
    }

    private static bool IsEditingLine()
    {
        try { return EditingLineProperty != null && Convert.ToBoolean(EditingLineProperty.GetValue(null, null)); }
        catch { return true; }
    }

    private static string CurrentStateName()
    {
        // Returns an empty name when the state manager is missing or throws. That never equals
        // "PlacementState", so start and continue checks fail.
        try
        {
            var manager = ServiceLocator.GetService<GameStateManager>();
            return manager == null ? string.Empty : manager.GameState.ToString();
        }
        catch { return string.Empty; }
    }

    private void OnGUI()
    {
        // The spot count is drawn only while the ground preview is shown.
        if (!_captured || _cancelled || _placing || !_validEnd || _brush == null)
            return;
        if (PlacementDragGeometry.TryBuild(_start, _end, _axisX, _axisZ, _spacing, out var grid))
        {
            GUI.Label(new Rect(12f, 12f, 340f, 28f), "Grid spots: " + grid.Count + " (native rules may reject some)");
        }
    }
}

/// <summary>
/// Columns × Rows points centred on Origin, filled row by row along AxisX.
/// </summary>
internal struct PlacementDragGrid
{
    internal Vector3 Origin;
    internal Vector3 AxisX;
    internal Vector3 AxisZ;
    internal int Columns;
    internal int Rows;
    internal float Spacing;
    internal int Count { get { return Columns * Rows; } }
    /// <summary>
    /// For example, with 3 columns, 2 rows and spacing 1.62, index 4 is column 1, row 1. That gives
    /// x = (1 − 1) × 1.62 = 0 and z = (1 − 0.5) × 1.62 = 0.81 along AxisZ.
    /// </summary>
    internal Vector3 PointAt(int index)
    {
        var column = index % Columns;
        var row = index / Columns;
        var x = (column - (Columns - 1) * 0.5f) * Spacing;
        var z = (row - (Rows - 1) * 0.5f) * Spacing;
        return Origin + AxisX * x + AxisZ * z;
    }
}

internal static class PlacementDragGeometry
{
    internal static bool TryBuild(Vector3 start, Vector3 end, Vector3 axisX, Vector3 axisZ, float spacing, out PlacementDragGrid grid)
    {
        grid = default(PlacementDragGrid);
        // Only axisX's horizontal direction matters, because axisZ is rebuilt from it and only
        // needs to be non-zero. The grid is centred between start and end at their average height.
        axisX.y = 0f;
        axisZ.y = 0f;
        if (axisX.sqrMagnitude < 0.0001f || axisZ.sqrMagnitude < 0.0001f ||
            float.IsNaN(spacing) || float.IsInfinity(spacing) || spacing <= 0f)
            return false;
        axisX.Normalize();
        axisZ = Vector3.Cross(axisX, Vector3.up).normalized;
        // For example, offsets of 4.1 along axisX and −2 along axisZ at spacing 1.62 give
        // floor(2.53) + 1 = 3 columns and floor(1.23) + 1 = 2 rows. The sign only moves the
        // centre.
        var width = Vector3.Dot(end - start, axisX);
        var depth = Vector3.Dot(end - start, axisZ);
        var columns = CountForExtent(Mathf.Abs(width), spacing);
        var rows = CountForExtent(Mathf.Abs(depth), spacing);
        // The long product rejects grids whose point count would overflow Count.
        if (columns <= 0 || rows <= 0 || (long)columns * (long)rows > int.MaxValue)
            return false;
        var origin = start + axisX * (width * 0.5f) + axisZ * (depth * 0.5f);
        origin.y = (start.y + end.y) * 0.5f;
        grid = new PlacementDragGrid { Origin = origin, AxisX = axisX, AxisZ = axisZ, Columns = columns, Rows = rows, Spacing = spacing };
        return true;
    }

    private static int CountForExtent(float extent, float spacing)
    {
        // A drag shorter than 0.0001 along an axis still yields one point on that axis, so a plain
        // click gives a single spot. Counts beyond int range return -1, which TryBuild rejects.
        if (extent <= 0.0001f)
            return 1;
        var count = Math.Floor(extent / spacing) + 1d;
        return count > int.MaxValue ? -1 : Math.Max(1, (int)count);
    }
}
