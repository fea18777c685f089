// Plain stand-in for the game's unit placement (brush, cursor, placement camera), written from the
// plug-in's callers. Not the game's code: a left click on the ground places the selected unit for
// the team whose half it is, a right click removes a unit; there are no menus.
// Patched methods whose names the plug-in does not give (stand-in choices):
// UnitPlacementBrush.Update, SandboxPlacementCamera.Update.
using Landfall.TABS.GameState;
using UnityEngine;

namespace Landfall.TABS.UnitPlacement
{
    /// <summary>What a click does in a game mode.</summary>
    public abstract class BrushBehaviourBase
    {
        protected readonly UnitPlacementBrush brush;

        protected BrushBehaviourBase(UnitPlacementBrush brush) { this.brush = brush; }

        public abstract void PrimaryActionOnObject(GameObject target, Vector3 position);

        public abstract void SecondaryActionOnObject(GameObject target, Vector3 position);

        /// <summary>Red places on the negative-x half, blue on the positive-x half.</summary>
        public Team GetTeamAreaAtPosition(Vector3 position, out int areaIndex)
        {
            areaIndex = position.x < 0f ? 0 : 1;
            return position.x < 0f ? Team.Red : Team.Blue;
        }

        /// <summary>Places the brush's unit unless the target is not placeable ground.</summary>
        protected void Place(GameObject target, Vector3 position)
        {
            if (brush.UnitToSpawn == null || target == null ||
                (brush.Cursor.InvalidUnitPlacementMask.value & (1 << target.layer)) != 0) return;
            int area;
            Team team = GetTeamAreaAtPosition(position, out area);
            StandInGame.SpawnUnit(brush.UnitToSpawn, team, position, team == Team.Red ? Vector3.right : Vector3.left);
        }

        protected static void Remove(GameObject target)
        {
            Unit unit = target == null ? null : target.GetComponentInParent<Unit>();
            if (unit != null) Object.Destroy(unit.gameObject);
        }
    }

    public class BrushBehaviourSandbox : BrushBehaviourBase
    {
        public BrushBehaviourSandbox(UnitPlacementBrush brush) : base(brush) { }

        public override void PrimaryActionOnObject(GameObject target, Vector3 position) { Place(target, position); }

        public override void SecondaryActionOnObject(GameObject target, Vector3 position) { Remove(target); }
    }

    public class BrushBehaviourCampaign : BrushBehaviourBase
    {
        public BrushBehaviourCampaign(UnitPlacementBrush brush) : base(brush) { }

        public override void PrimaryActionOnObject(GameObject target, Vector3 position) { Place(target, position); }

        public override void SecondaryActionOnObject(GameObject target, Vector3 position) { Remove(target); }
    }

    /// <summary>The placement cursor's ray masks and slope limit.</summary>
    public class PlacementCursor : MonoBehaviour
    {
        public LayerMask PrimaryActionMask;
        public LayerMask InvalidUnitPlacementMask;
        public float MaxPlacementAngleEuler = 45f;
    }

    /// <summary>Tells whether the mouse is over a UI element (the stand-in has none).</summary>
    public class CursorController : MonoBehaviour
    {
        public bool IsPointerOverGameObject()
        {
            return false;
        }
    }

    /// <summary>The scene's camera sequence; gives the ray under the mouse.</summary>
    public class GameSceneSequencer : MonoBehaviour
    {
        private Camera cam;

        internal void SetCamera(Camera camera) { cam = camera; }

        public Ray GetCameraRay()
        {
            return cam.ScreenPointToRay(Input.mousePosition);
        }
    }

    public class MapSettingsUI : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }
    }

    public class UIMapSelector : MonoBehaviour
    {
        public static bool IsOpen { get; private set; }
    }

    public class SceneSettings : MonoBehaviour
    {
        public static bool IsEditingLine { get; private set; }
    }

    /// <summary>The placement camera: moves with W, A, S and D.</summary>
    public class SandboxPlacementCamera : MonoBehaviour
    {
        public float speed = 10f;
        public bool IsReturning { get; private set; }
        public bool IsResettingRotation { get; private set; }

        public bool IsInFreeLook() { return false; }

        private void Update()
        {
            Vector3 move = Vector3.zero;
            if (Input.GetKey(KeyCode.W)) move += Vector3.forward;
            if (Input.GetKey(KeyCode.S)) move += Vector3.back;
            if (Input.GetKey(KeyCode.A)) move += Vector3.left;
            if (Input.GetKey(KeyCode.D)) move += Vector3.right;
            transform.position += move * speed * Time.unscaledDeltaTime;
        }
    }

    /// <summary>Places the selected unit where the player clicks during placement.</summary>
    public class UnitPlacementBrush : MonoBehaviour
    {
        private CursorController m_cursorController;
        private GameSceneSequencer m_sequencer;
        private SandboxPlacementCamera m_placementCamera;
        private bool m_shouldUpdate;
        private bool needToUpFirst;
        private bool allowPlacement = true;

        public BrushBehaviourBase BrushBehaviour { get; set; }
        public PlacementCursor Cursor { get; set; }
        public UnitBlueprint UnitToSpawn { get; set; }

        internal void Setup(CursorController cursorController, GameSceneSequencer sequencer, SandboxPlacementCamera placementCamera)
        {
            m_cursorController = cursorController;
            m_sequencer = sequencer;
            m_placementCamera = placementCamera;
        }

        private void Update()
        {
            GameStateManager state = ServiceLocator.GetService<GameStateManager>();
            m_shouldUpdate = state != null && state.GameState == Landfall.TABS.GameState.GameState.PlacementState;
            if (!m_shouldUpdate || BrushBehaviour == null || Cursor == null || m_sequencer == null) return;
            if (needToUpFirst)
            {
                needToUpFirst = Input.GetMouseButton(0) || Input.GetMouseButton(1);
                return;
            }
            bool primary = Input.GetMouseButtonDown(0), secondary = Input.GetMouseButtonDown(1);
            RaycastHit hit;
            if ((!primary && !secondary) || m_cursorController.IsPointerOverGameObject() ||
                !Physics.Raycast(m_sequencer.GetCameraRay(), out hit, float.PositiveInfinity,
                    Cursor.PrimaryActionMask.value | Cursor.InvalidUnitPlacementMask.value)) return;
            if (primary && allowPlacement) BrushBehaviour.PrimaryActionOnObject(hit.transform.gameObject, hit.point);
            else if (secondary) BrushBehaviour.SecondaryActionOnObject(hit.transform.gameObject, hit.point);
        }
    }
}
