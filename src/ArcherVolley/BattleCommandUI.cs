/*
 * Runs an in-battle command window for one team. Every 0.35 s of unscaled time, Update pulls
 * formation snapshots from BattleOrders, caches each one's name and portrait, drops selected ids
 * that can no longer be commanded, and rebuilds the ground outlines. While the window is open,
 * world clicks and drags pick formations or issue move, face and attack orders, and OnGUI draws
 * the window, minimap and selection box and records the screen rectangles that world input must
 * ignore. The selection is a set of ids; every order first copies the commandable ones into a
 * reusable buffer. Opening claims the game's input service and frees the cursor; closing, losing
 * focus or changing scene gives it back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ArcherVolley {
    /// <summary>
    /// A single live instance is kept in _instance so that static CloseForDebug can reach it.
    /// </summary>
    internal sealed class BattleCommandUI : MonoBehaviour {
        const int WindowId = 742221;
        /// <summary>
        /// SlotSpacing is the fallback spacing in metres when no formation is selected or a view
        /// reports none; DragPixels is how far the pointer must travel before a press counts as a
        /// drag.
        /// </summary>
        const float RefreshSeconds = .35f, SlotSpacing = 1.35f, DragPixels = 9f;
        /// <summary>
        /// Speeds and SpeedLabels are paired by index, so both arrays must keep the same length and
        /// order.
        /// </summary>
        static readonly float[] Speeds = { .5f, 1f, 1.5f, 2f };
        static readonly string[] SpeedLabels = { "0.5×", "1×", "1.5×", "2×" };
        /// <summary>
        /// Reflection handle to MainCam's camera root, which Focus moves; it may be null, and Focus
        /// falls back to the camera's parent.
        /// </summary>
        static readonly FieldInfo CameraRootField = AccessTools.Field(typeof(MainCam), "m_cameraRootTransform");
        /// <summary>
        /// Hit buffer shared by TryGround and UnitAt; each call overwrites it, so hits must be read
        /// before the next raycast.
        /// </summary>
        static readonly RaycastHit[] Hits = new RaycastHit[64];

        /// <summary>
        /// May briefly hold ids that are no longer commandable; RefreshViews prunes them and
        /// BuildSelection filters them again before any order.
        /// </summary>
        readonly HashSet<int> _selected = new HashSet<int>();
        readonly Dictionary<int, Sprite> _portraits = new Dictionary<int, Sprite>();
        readonly Dictionary<int, string> _names = new Dictionary<int, string>();
        readonly List<BattleFormationView> _views = new List<BattleFormationView>();
        /// <summary>
        /// Rebuilt by BuildSelection before each use, and its first entry supplies the default
        /// facing, width and spacing; which id comes first follows the HashSet's enumeration order.
        /// </summary>
        readonly List<int> _selectedBuffer = new List<int>(64);
        static Texture2D _pixel;
        static BattleCommandUI _instance;
        /// <summary>
        /// GUI.Window returns the dragged rectangle, so _window carries the window's position from
        /// frame to frame.
        /// </summary>
        Rect _mapRect, _window = new Rect(14f, 90f, 350f, 590f);
        Vector2 _scroll;
        float _nextRefresh, _lastCardClickAt;
        /// <summary>
        /// _ownsInput is true only between a call to OnUIOpen and its matching OnUIClose, so
        /// ReleaseInput never closes twice.
        /// </summary>
        bool _visible, _dragRibbonVisible, _ownsInput;
        bool _leftDown, _leftDrag, _rightDown, _rightDrag, _rightDownOnHud;
        /// <summary>
        /// Together with the four fields below, this records the last drag ribbon drawn, so an
        /// unchanged preview is not rebuilt.
        /// </summary>
        float _nextDragRibbonAt;
        Vector3 _dragRibbonCenter, _dragRibbonFacing;
        int _dragRibbonWidth, _dragRibbonCount;
        float _dragRibbonSpacing;
        bool _hasRightStart;
        Vector2 _leftStart, _rightStartScreen;
        Vector3 _rightStartWorld, _previewFacing = Vector3.forward;
        /// <summary>
        /// Last clicked card and time, used to spot a double click that focuses the camera.
        /// </summary>
        int _lastCardId = -1, _previewWidth = 1;
        bool _focused = true;
        /// <summary>
        /// Screen rectangles of the window and minimap; cleared at the start of each OnGUI, so
        /// world input in Update tests against the layout from the latest GUI pass.
        /// </summary>
        static readonly List<Rect> HudRects = new List<Rect>(4);
        static bool _visibleStatic;
        /// <summary>
        /// Both properties read the static flag, which ReleaseInput also clears when focus is lost
        /// even though _visible stays true.
        /// </summary>
        internal static bool OwnsInput { get { return _visibleStatic; } }
        internal static bool IsVisible { get { return _visibleStatic; } }
        internal static void CloseForDebug() { if (_instance != null) _instance.SetVisible(false); }

        /// <summary>
        /// Hooks scene changes so stale state is dropped, creates the shared white pixel, and makes
        /// sure a ground overlay exists on this object.
        /// </summary>
        void OnEnable() {
            _instance = this;
            SceneManager.activeSceneChanged += OnSceneChanged;
            EnsurePixel();
            GroundRibbonOverlay.Ensure(gameObject);
        }
        void OnDisable() { SceneManager.activeSceneChanged -= OnSceneChanged; SetVisible(false); _selected.Clear(); }
        /// <summary>
        /// _pixel is static, so destroying it here affects every caller; EnsurePixel recreates it
        /// on the next draw.
        /// </summary>
        void OnDestroy() { SceneManager.activeSceneChanged -= OnSceneChanged; SetVisible(false); if (_pixel != null) Destroy(_pixel); _pixel = null; if (_instance == this) _instance = null; }

        /// <summary>
        /// Deployment is refreshed before anything else, and the view refresh is timed on unscaled
        /// time so it keeps running while the game is paused or slowed.
        /// </summary>
        void Update() {
            BattleOrders.RefreshDeployment();
            // F7 only toggles while the other debug panel is hidden and battle orders are active.
            if (Input.GetKeyDown(KeyCode.F7) && !LaunchSpeedDebugUI.IsVisible && BattleOrders.Active) SetVisible(!_visible);
            if (_visible && Input.GetKeyDown(KeyCode.Escape)) SetVisible(false);
            if (Time.unscaledTime >= _nextRefresh) { _nextRefresh = Time.unscaledTime + RefreshSeconds; RefreshViews(); UpdateFormationRibbons(); }
            UpdateDragRibbon();
            // World input runs only while focused and open, and the cursor is forced free every
            // frame in case the game locks it again.
            if (_focused && _visible) { HandleWorldInput(); SetOpenCursorMode(); }
        }
        /// <summary>
        /// Rebuilds the view list and the name and portrait caches from scratch, so formations that
        /// have disappeared leave no entries behind.
        /// </summary>
        void RefreshViews() {
            IList<BattleFormationView> views = BattleOrders.GetViews();
            _views.Clear(); _portraits.Clear(); _names.Clear();
            for (int i = 0; i < views.Count; i++) {
                BattleFormationView v = views[i];
                if (v == null) continue;
                _views.Add(v);
                Unit representative = null;
                // The first member with a blueprint stands for the whole formation's name and
                // portrait.
                if (v.Members != null) for (int m=0;m<v.Members.Count;m++) if (v.Members[m] != null && v.Members[m].unitBlueprint != null) { representative = v.Members[m]; break; }
                // With no such member, the formation gets a generic name and no portrait, and its
                // card shows a team letter instead.
                if (representative == null) { _names[v.Id] = "Formation " + v.Id; continue; }
                _names[v.Id] = LocalizedUnitName(representative.unitBlueprint);
                if (representative.unitBlueprint.Entity != null) { Sprite s = representative.unitBlueprint.Entity.SmallSpriteIcon; if (s != null) _portraits[v.Id] = s; }
            }
            _selected.RemoveWhere(id => !BattleOrders.CanCommandFormation(id));
        }
        /// <summary>
        /// Works in GUI coordinates, with y pointing down, to match HudRects; a left press that
        /// starts over the HUD is ignored entirely.
        /// </summary>
        void HandleWorldInput() {
            Vector2 mouse = GuiMouse(); bool overHud = IsHudPointer(mouse);
            if (Input.GetMouseButtonDown(0) && !overHud) { _leftDown=true; _leftDrag=false; _leftStart=mouse; }
            // Compared squared, so the press becomes a drag once the pointer has moved DragPixels
            // from where it started.
            if (_leftDown && Input.GetMouseButton(0) && (mouse-_leftStart).sqrMagnitude>=DragPixels*DragPixels) _leftDrag=true;
            // On release, a drag selects by rectangle and a click selects by picking; holding Ctrl
            // adds to the selection instead of replacing it.
            if (_leftDown && Input.GetMouseButtonUp(0)) { if(_leftDrag)SelectRectangle(_leftStart,mouse,ControlDown());else SelectWorld(mouse,ControlDown()); _leftDown=_leftDrag=false; }
            // A right press snapshots the ground point under the cursor and the first selected
            // formation's facing and width, which serve as the preview until the drag changes
            // them.
            if (Input.GetMouseButtonDown(1)) { _rightDownOnHud=overHud; if(!overHud){ _rightDown=true;_rightDrag=false;_rightStartScreen=mouse; _hasRightStart=TryGround(mouse,out _rightStartWorld); _previewFacing=SelectedFacing();_previewWidth=SelectedWidth(); } }
            // Facing points from the start to the current ground point, and width is the drag
            // length divided by spacing; moves under 0.5 m are ignored. Example: 8.1 m at 1.35 m
            // spacing gives 6, clamped to 1–100.
            if (_rightDown && Input.GetMouseButton(1) && (mouse-_rightStartScreen).sqrMagnitude>=DragPixels*DragPixels) { _rightDrag=true; Vector3 p; if(_hasRightStart&&TryGround(mouse,out p)){ Vector3 d=Flat(p-_rightStartWorld); if(d.sqrMagnitude>.25f){ _previewFacing=d.normalized; _previewWidth=Mathf.Clamp(Mathf.RoundToInt(d.magnitude/SelectedSpacing()),1,100); } } }
            if (_rightDown && Input.GetMouseButtonUp(1)) { if(!_rightDownOnHud)IssueRightClick(mouse); _rightDown=_rightDrag=false;_hasRightStart=false; }
        }
        /// <summary>
        /// A plain click on a unit not on the command team orders an attack; otherwise it is a
        /// move. A drag anchors at its start point with the preview facing and width, and a click
        /// anchors at the cursor with the current ones. A missed ground ray issues nothing.
        /// </summary>
        void IssueRightClick(Vector2 mouse) {
            BuildSelection(); if(_selectedBuffer.Count==0)return; Unit target=UnitAt(mouse);
            if(!_rightDrag&&target!=null&&target.Team!=BattleOrders.CommandTeam){ for(int i=0;i<_selectedBuffer.Count;i++)BattleOrders.SetAttack(_selectedBuffer[i],target); return; }
            Vector3 p; if(_rightDrag&&_hasRightStart)p=_rightStartWorld; else if(!TryGround(mouse,out p))return;
            BattleOrders.SetMoveMany(_selectedBuffer,p,_rightDrag?_previewFacing:SelectedFacing(),_rightDrag?_previewWidth:SelectedWidth());
        }
        /// <summary>
        /// Clicking empty ground or a formation that can't be commanded clears the selection,
        /// unless Ctrl is held.
        /// </summary>
        void SelectWorld(Vector2 mouse,bool additive) { Unit u=UnitAt(mouse); int f=u==null?-1:BattleOrders.FormationId(u); if(f>=0&&BattleOrders.CanCommandFormation(f))Select(f,additive);else if(!additive)_selected.Clear(); }
        /// <summary>
        /// Projects each formation anchor to the screen and flips y into GUI space; s.z &gt; 0
        /// skips anchors behind the camera.
        /// </summary>
        void SelectRectangle(Vector2 a,Vector2 b,bool additive) { if(!additive)_selected.Clear(); Camera cam=GetCamera(); if(cam==null)return; float minX=Mathf.Min(a.x,b.x),maxX=Mathf.Max(a.x,b.x),minY=Mathf.Min(a.y,b.y),maxY=Mathf.Max(a.y,b.y); for(int i=0;i<_views.Count;i++){ BattleFormationView v=_views[i]; if(v.Team!=BattleOrders.CommandTeam||!BattleOrders.CanCommandFormation(v.Id))continue; Vector3 s=cam.WorldToScreenPoint(v.Anchor); float x=s.x,y=Screen.height-s.y; if(s.z>0&&x>=minX&&x<=maxX&&y>=minY&&y<=maxY)_selected.Add(v.Id);} }
        /// <summary>
        /// In additive mode, clicking an id already selected removes it, so Ctrl-click toggles.
        /// </summary>
        void Select(int id,bool additive) { if(!additive)_selected.Clear(); if(additive&&_selected.Contains(id))_selected.Remove(id);else _selected.Add(id); }
        /// <summary>
        /// The window is drawn before the map, so both rectangles are in HudRects before the
        /// pointer test at the end.
        /// </summary>
        void OnGUI() {
            Event e=Event.current; HudRects.Clear();
            if(BattleOrders.Active&&_visible){ _window=GUI.Window(WindowId,_window,DrawWindow,"Battle Orders · F7"); HudRects.Add(_window); DrawMap(); }
            if(e!=null&&e.type==EventType.Repaint&&_leftDown&&_leftDrag)DrawSelectionRect(_leftStart,GuiMouse());
            // Consuming pointer events over the HUD keeps other IMGUI handlers from reacting to
            // clicks meant for the window.
            if(e!=null&&_visible&&IsPointerEvent(e.type)&&IsHudPointer(e.mousePosition))e.Use();
        }
        void DrawWindow(int id) {
            GUILayout.BeginVertical();
            int alive=0,blue=0,red=0,total=0;
            // The Blue and Red totals count every formation, while the Army figures count only the
            // command team's alive and starting strength.
            for(int i=0;i<_views.Count;i++){ BattleFormationView v=_views[i]; if(v.Team==Team.Blue)blue+=v.AliveCount; else if(v.Team==Team.Red)red+=v.AliveCount; if(v.Team==BattleOrders.CommandTeam){alive+=v.AliveCount;total+=v.StartingStrength;}}
            GUILayout.Label("Army "+alive+"/"+total+"     Blue "+blue+" · Red "+red);
            GUILayout.BeginHorizontal();
            // Hold and Auto go through local wrappers that loop over ids, while Halt passes the
            // BattleOrders batch call directly.
            if(GUILayout.Button("Halt",GUILayout.Height(27f)))WithSelected(BattleOrders.SetHaltMany); if(GUILayout.Button("Hold",GUILayout.Height(27f)))WithSelected(HoldMany); if(GUILayout.Button("Auto",GUILayout.Height(27f)))WithSelected(AutoMany);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            if(GUILayout.Button("Line"))SetShapeMany(BattleFormationShape.Line); if(GUILayout.Button("Column"))SetShapeMany(BattleFormationShape.Column); if(GUILayout.Button("Block"))SetShapeMany(BattleFormationShape.Block);
            if(GUILayout.Button("Width −"))ChangeWidth(-1); if(GUILayout.Button("Width +"))ChangeWidth(1);
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            GUILayout.Label("Spacing",GUILayout.Width(55f));
            float oldSpacing=SelectedSpacing();
            // The slider range stretches to include the current value, so spacing outside 0.75–2.5
            // is not snapped. Example: at 3.0 the range becomes 0.75–3.0.
            float newSpacing=GUILayout.HorizontalSlider(oldSpacing,Mathf.Min(oldSpacing,.75f),Mathf.Max(oldSpacing,2.5f));
            GUILayout.Label(newSpacing.ToString("0.00")+" m",GUILayout.Width(48f));
            // The small threshold keeps repeated layout and repaint passes from resending the same
            // spacing.
            if(Mathf.Abs(newSpacing-oldSpacing)>.015f)SetSpacingMany(newSpacing);
            GUILayout.EndHorizontal();
            DrawSpeedControls();
            GUILayout.Label("Right click: move / attack    ·    right drag: face / frontage"); GUILayout.Label("Ctrl-click adds groups    ·    drag ground to select several");
            _scroll=GUILayout.BeginScrollView(_scroll,GUILayout.ExpandHeight(true));
            for(int i=0;i<_views.Count;i++)if(_views[i].Team==BattleOrders.CommandTeam)DrawCard(_views[i]);
            // Only the top 22 pixels of the window act as its drag handle.
            GUILayout.EndScrollView(); GUI.DragWindow(new Rect(0,0,10000,22)); GUILayout.EndVertical();
        }
        /// <summary>
        /// GUI colours are global, so they are saved at the start and restored at the end to keep
        /// the card's tint off later controls.
        /// </summary>
        void DrawCard(BattleFormationView view) {
            Color oldColor=GUI.color, oldContent=GUI.contentColor, oldBackground=GUI.backgroundColor;
            GUI.color=Color.white; GUI.contentColor=Color.white; GUI.backgroundColor=new Color(.105f,.12f,.15f,1f);
            GUILayout.BeginHorizontal("box",GUILayout.Height(55f));
            Rect team=GUILayoutUtility.GetRect(7f,42f,GUILayout.Width(7f),GUILayout.Height(42f));
            GUI.color=TeamColor(view.Team,false); GUI.DrawTexture(team,_pixel); GUI.color=Color.white;
            Sprite portrait;
            // The sprite's pixel rect is divided by the texture size to get normalised UVs.
            // Example: a 64 px sprite at x = 128 in a 512 px texture gives u = 0.25 and width
            // 0.125.
            if(_portraits.TryGetValue(view.Id,out portrait) && portrait!=null){ Rect r=GUILayoutUtility.GetRect(42f,42f,GUILayout.Width(42f),GUILayout.Height(42f)); Rect tex=portrait.textureRect; Rect uv=new Rect(tex.x/portrait.texture.width,tex.y/portrait.texture.height,tex.width/portrait.texture.width,tex.height/portrait.texture.height); GUI.DrawTextureWithTexCoords(r,portrait.texture,uv,true); }
            else GUILayout.Box(view.Team==Team.Blue?"B":"R",GUILayout.Width(42f),GUILayout.Height(42f));
            string name; if(!_names.TryGetValue(view.Id,out name))name="Formation "+view.Id;
            string mode=view.Broken?"BROKEN":view.Order.ToString();
            string text=name+"  "+view.AliveCount+"/"+view.StartingStrength+"\n"+mode+"   morale "+Mathf.RoundToInt(view.Morale*100f)+"%";
            if(GUILayout.Button((_selected.Contains(view.Id)?"✓ ":"")+text,GUILayout.ExpandWidth(true),GUILayout.Height(46f))) {
                // Ctrl or Command toggles the card in or out of the selection; a plain click
                // selects only this card.
                bool add=Event.current!=null&&(Event.current.control||Event.current.command); Select(view.Id,add);
                // A second click on the same card within 0.45 s moves the camera to that
                // formation.
                if(_lastCardId==view.Id&&Time.unscaledTime-_lastCardClickAt<.45f)Focus(view.Anchor); _lastCardId=view.Id; _lastCardClickAt=Time.unscaledTime;
            }
            GUILayout.EndHorizontal(); GUI.color=oldColor; GUI.contentColor=oldContent; GUI.backgroundColor=oldBackground;
        }
        void DrawSpeedControls() {
            // If the time service is missing, no speed row is drawn.
            ITimeService time=ServiceLocator.GetService<ITimeService>(); if(time==null)return;
            GUILayout.BeginHorizontal();
            if(GUILayout.Button(time.IsPaused()?"Resume":"Pause",GUILayout.Width(82f))){if(time.IsPaused())time.UnPause();else time.Pause();}
            for(int i=0;i<Speeds.Length;i++)if(GUILayout.Button(SpeedLabels[i]))time.SetState(Speeds[i],.18f,false);
            GUILayout.EndHorizontal();
        }
        /// <summary>
        /// The map is at most 270 × 190 px or 24% of the screen, whichever is smaller, and sits 18
        /// px from the bottom-right corner.
        /// </summary>
        void DrawMap() {
            float size=Mathf.Min(270f,Screen.width*.24f), height=Mathf.Min(190f,Screen.height*.24f);
            _mapRect=new Rect(Screen.width-size-18f,Screen.height-height-18f,size,height);
            Color oldBackground=GUI.backgroundColor, oldContent=GUI.contentColor, oldColor=GUI.color;
            GUI.color=new Color(.06f,.075f,.095f,.96f); GUI.DrawTexture(_mapRect,_pixel); GUI.color=Color.white; GUI.contentColor=Color.white;
            GUI.Label(new Rect(_mapRect.x+7f,_mapRect.y+4f,_mapRect.width-14f,22f),"Battle map · "+BattleOrders.CommandTeam);
            GUI.backgroundColor=oldBackground; GUI.contentColor=oldContent; GUI.color=oldColor;
            DrawLine(new Vector2(_mapRect.x,_mapRect.y),new Vector2(_mapRect.xMax,_mapRect.y),Color.white,1f);
            // Adding the map rectangle here means world input also ignores clicks on the minimap.
            HudRects.Add(_mapRect);
            Bounds b=MapBounds();
            // For each formation, the map draws a line to its attack target or destination, a 3 m
            // facing tick, a square marker, and a white box when it is selected.
            for(int i=0;i<_views.Count;i++){ BattleFormationView v=_views[i]; Vector2 p=MapPoint(v.Anchor,b,_mapRect); Vector2 d=MapPoint(v.Order==BattleOrderMode.Attack&&v.Target!=null?v.Target.transform.position:v.Destination,b,_mapRect); Color c=TeamColor(v.Team,false); DrawLine(p,d,new Color(c.r,c.g,c.b,.8f),2f); Vector2 f=MapPoint(v.Anchor+v.Facing*3f,b,_mapRect); DrawLine(p,f,c,2.5f); DrawSolidRect(new Rect(p.x-6f,p.y-6f,12f,12f),Color.black); DrawSolidRect(new Rect(p.x-4f,p.y-4f,8f,8f),c); if(_selected.Contains(v.Id)){ DrawLine(new Vector2(p.x-7,p.y-7),new Vector2(p.x+7,p.y-7),Color.white,1.2f); DrawLine(new Vector2(p.x+7,p.y-7),new Vector2(p.x+7,p.y+7),Color.white,1.2f); DrawLine(new Vector2(p.x+7,p.y+7),new Vector2(p.x-7,p.y+7),Color.white,1.2f); DrawLine(new Vector2(p.x-7,p.y+7),new Vector2(p.x-7,p.y-7),Color.white,1.2f);} }
        }
        /// <summary>
        /// Encloses all anchors, pads each horizontal axis by 25 m and keeps it at least 35 m; with
        /// no views it falls back to 60 × 60 m around the origin.
        /// </summary>
        Bounds MapBounds() { if(_views.Count==0)return new Bounds(Vector3.zero,new Vector3(60,1,60)); Bounds b=new Bounds(_views[0].Anchor,Vector3.zero); for(int i=1;i<_views.Count;i++)b.Encapsulate(_views[i].Anchor); Vector3 s=b.size; s.x=Mathf.Max(35f,s.x+25f); s.z=Mathf.Max(35f,s.z+25f); s.y=1f; b.size=s; return b; }
        /// <summary>
        /// InverseLerp clamps, so points outside the bounds stick to the edge. World z is inverted
        /// so larger z draws higher, and 42 px of height are held back for the title strip.
        /// </summary>
        static Vector2 MapPoint(Vector3 p,Bounds b,Rect r) { return new Vector2(r.x+10f+Mathf.InverseLerp(b.min.x,b.max.x,p.x)*(r.width-20f),r.yMax-10f-Mathf.InverseLerp(b.min.z,b.max.z,p.z)*(r.height-42f)); }
        /// <summary>
        /// Overlay channel 0 holds the outlines for every formation and is fully rebuilt between
        /// Begin and Commit on each refresh.
        /// </summary>
        void UpdateFormationRibbons() {
            GroundRibbonOverlay.Begin(0);
            // Before battle, a formation with deployment bounds is outlined by those bounds;
            // otherwise the size comes from width and alive count. Example: 10 alive, width 4,
            // spacing 1.35 gives halfSide 2.7 and 3 rows, so halfFront is 2.025.
            if(ArcherConfig.ShowFormations!=null&&ArcherConfig.ShowFormations.Value)for(int i=0;i<_views.Count;i++){ BattleFormationView view=_views[i]; if(view==null||view.AliveCount<=0||view.Broken)continue; Vector3 facing=Flat(view.Facing).normalized; if(facing.sqrMagnitude<.1f)facing=Vector3.forward; float side=Mathf.Clamp(view.Spacing>0f?view.Spacing:SlotSpacing,.5f,5f); float front=Mathf.Clamp(view.UseDepthSpacing&&view.DepthSpacing>0f?view.DepthSpacing:side,.5f,5f); Vector3 center=view.Anchor; float halfSide,halfFront; if(!BattleOrders.Active&&view.HasDeploymentBounds){ center=view.DeploymentBoundsCenter; halfSide=Mathf.Max(.3f,(view.DeploymentMaxSide-view.DeploymentMinSide)*.5f+.3f); halfFront=Mathf.Max(.3f,(view.DeploymentMaxFront-view.DeploymentMinFront)*.5f+.3f); } else { int intendedWidth=Mathf.Clamp(view.Width,1,view.AliveCount); halfSide=Mathf.Max(side*.5f,intendedWidth*side*.5f); halfFront=Mathf.Max(front*.5f,Mathf.CeilToInt(view.AliveCount/(float)intendedWidth)*front*.5f); } GroundRibbonOverlay.AddRoundedRect(0,center,facing,halfSide,halfFront,Mathf.Min(side*.35f,Mathf.Min(halfSide*.5f,halfFront*.5f)),TeamColor(view.Team,false)); }
            GroundRibbonOverlay.Commit(0);
        }
        /// <summary>
        /// Channel 1 holds the right-drag preview and is separate from the formation outlines.
        /// </summary>
        void UpdateDragRibbon() {
            bool dragging=_visible&&_focused&&_rightDown&&_rightDrag&&_hasRightStart&&BattleOrders.Active;
            // When not dragging, the channel is cleared once and then left alone.
            if(!dragging){ if(_dragRibbonVisible){ GroundRibbonOverlay.Begin(1); GroundRibbonOverlay.Commit(1); _dragRibbonVisible=false; } return; }
            int count=0;
            for(int i=0;i<_views.Count;i++)if(_selected.Contains(_views[i].Id))count+=_views[i].AliveCount;
            Vector3 baseFacing=Flat(_previewFacing).normalized; if(baseFacing.sqrMagnitude<.1f)baseFacing=Vector3.forward;
            float side=SelectedSpacing(); float front=side;
            bool unchanged=(_rightStartWorld-_dragRibbonCenter).sqrMagnitude<.0025f&&Vector3.Dot(baseFacing,_dragRibbonFacing)>.9999f&&_previewWidth==_dragRibbonWidth&&count==_dragRibbonCount&&Mathf.Abs(side-_dragRibbonSpacing)<.01f;
            // Once the preview is visible, it is redrawn at most every 1/30 s and only when the
            // anchor, facing, width, count or spacing has changed.
            if(_dragRibbonVisible&&(Time.unscaledTime<_nextDragRibbonAt||unchanged))return;
            GroundRibbonOverlay.Begin(1);
            // The rectangle is sized for every alive unit in the selection, and the white line
            // shows the facing, reaching 2 m past the front edge.
            if(count>0){ float halfSide=Mathf.Max(1f,_previewWidth*side*.5f),halfFront=Mathf.Max(1f,Mathf.CeilToInt(count/(float)_previewWidth)*front*.5f); GroundRibbonOverlay.AddRoundedRect(1,_rightStartWorld,baseFacing,halfSide,halfFront,Mathf.Min(side*.35f,Mathf.Min(halfSide*.5f,halfFront*.5f)),TeamColor(BattleOrders.CommandTeam,true)); GroundRibbonOverlay.AddLine(1,_rightStartWorld,_rightStartWorld+baseFacing*(halfFront+2f),Color.white);} GroundRibbonOverlay.Commit(1);
            _dragRibbonVisible=count>0; _nextDragRibbonAt=Time.unscaledTime+.033333335f; _dragRibbonCenter=_rightStartWorld; _dragRibbonFacing=baseFacing; _dragRibbonWidth=_previewWidth; _dragRibbonCount=count; _dragRibbonSpacing=side;
        }
        /// <summary>
        /// Returns the nearest hit that does not belong to a unit, so the move point lands on
        /// terrain rather than on a soldier.
        /// </summary>
        static bool TryGround(Vector2 gui,out Vector3 point) { point=Vector3.zero; Camera cam=GetCamera(); if(cam==null)return false; int count=Physics.RaycastNonAlloc(cam.ScreenPointToRay(new Vector3(gui.x,Screen.height-gui.y,0f)),Hits,2000f,-5,QueryTriggerInteraction.Ignore); float best=float.PositiveInfinity; bool found=false; for(int i=0;i<count;i++){ RaycastHit hit=Hits[i]; if(hit.collider==null||hit.collider.GetComponentInParent<Unit>()!=null||hit.distance>=best)continue; best=hit.distance; point=hit.point; found=true; } return found; }
        /// <summary>
        /// Returns the unit owning the nearest hit collider; colliders without a Unit parent are
        /// skipped.
        /// </summary>
        static Unit UnitAt(Vector2 gui) { Camera cam=GetCamera(); if(cam==null)return null; int count=Physics.RaycastNonAlloc(cam.ScreenPointToRay(new Vector3(gui.x,Screen.height-gui.y,0f)),Hits,2000f,-5,QueryTriggerInteraction.Ignore); float best=float.PositiveInfinity; Unit result=null; for(int i=0;i<count;i++){ Unit u=Hits[i].collider==null?null:Hits[i].collider.GetComponentInParent<Unit>(); if(u!=null&&Hits[i].distance<best){best=Hits[i].distance;result=u;} } return result; }
        /// <summary>
        /// Rotates the GUI matrix around the start point and draws a stretched pixel; the matrix
        /// and colour are restored afterwards.
        /// </summary>
        static void DrawLine(Vector2 a,Vector2 b,Color color,float thickness) { EnsurePixel(); Vector2 d=b-a; float length=d.magnitude; if(length<.5f)return; Matrix4x4 old=GUI.matrix; Color oldColor=GUI.color; GUI.color=color; GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y,d.x)*Mathf.Rad2Deg,a); GUI.DrawTexture(new Rect(a.x,a.y-thickness*.5f,length,thickness),_pixel); GUI.matrix=old; GUI.color=oldColor; }
        static void DrawSolidRect(Rect rect,Color color){EnsurePixel();Color old=GUI.color;GUI.color=color;GUI.DrawTexture(rect,_pixel);GUI.color=old;}
        static void DrawSelectionRect(Vector2 a,Vector2 b){Rect r=Rect.MinMaxRect(Mathf.Min(a.x,b.x),Mathf.Min(a.y,b.y),Mathf.Max(a.x,b.x),Mathf.Max(a.y,b.y));Color old=GUI.color;GUI.color=new Color(.25f,.7f,1,.12f);GUI.DrawTexture(r,_pixel);GUI.color=new Color(.4f,.8f,1,.9f);DrawLine(r.min,new Vector2(r.xMax,r.yMin),GUI.color,2f);DrawLine(new Vector2(r.xMax,r.yMin),r.max,GUI.color,2f);DrawLine(r.max,new Vector2(r.xMin,r.yMax),GUI.color,2f);DrawLine(new Vector2(r.xMin,r.yMax),r.min,GUI.color,2f);GUI.color=old;}
        /// <summary>
        /// BuildSelection refreshes the buffer from the set on every call, so helpers that call it
        /// in turn each see the same ids.
        /// </summary>
        void WithSelected(Func<IList<int>,bool> action){BuildSelection();action(_selectedBuffer);} void BuildSelection(){_selectedBuffer.Clear();foreach(int id in _selected)if(BattleOrders.CanCommandFormation(id))_selectedBuffer.Add(id);}
        /// <summary>
        /// Each wrapper reports whether any formation changed; WithSelected ignores that result.
        /// </summary>
        bool HoldMany(IList<int> ids){bool c=false;for(int i=0;i<ids.Count;i++)c|=BattleOrders.SetHold(ids[i]);return c;} bool AutoMany(IList<int> ids){bool c=false;for(int i=0;i<ids.Count;i++)c|=BattleOrders.SetAuto(ids[i]);return c;}
        void SetShapeMany(BattleFormationShape s){BuildSelection();for(int i=0;i<_selectedBuffer.Count;i++)BattleOrders.SetShape(_selectedBuffer[i],s);}
        void SetSpacingMany(float s){BuildSelection();for(int i=0;i<_selectedBuffer.Count;i++)BattleOrders.SetSpacing(_selectedBuffer[i],s);}
        /// <summary>
        /// Width is stepped from each formation's own cached width and clamped to between 1 and its
        /// alive count.
        /// </summary>
        void ChangeWidth(int c){BuildSelection();for(int i=0;i<_selectedBuffer.Count;i++){BattleFormationView v=FindView(_selectedBuffer[i]);if(v!=null)BattleOrders.SetWidth(v.Id,Mathf.Clamp(v.Width+c,1,Mathf.Max(1,v.AliveCount)));}}
        BattleFormationView FindView(int id){for(int i=0;i<_views.Count;i++)if(_views[i].Id==id)return _views[i];return null;}
        Vector3 SelectedFacing(){BuildSelection();BattleFormationView v=_selectedBuffer.Count==0?null:FindView(_selectedBuffer[0]);return v==null?Vector3.forward:v.Facing;}
        /// <summary>
        /// Spacing never drops below 0.25, even if the view reports less.
        /// </summary>
        int SelectedWidth(){BuildSelection();BattleFormationView v=_selectedBuffer.Count==0?null:FindView(_selectedBuffer[0]);return v==null?1:Mathf.Max(1,v.Width);} float SelectedSpacing(){BuildSelection();BattleFormationView v=_selectedBuffer.Count==0?null:FindView(_selectedBuffer[0]);return v==null?SlotSpacing:Mathf.Max(.25f,v.Spacing);}
        /// <summary>
        /// Moves the camera root only horizontally, keeping its height.
        /// </summary>
        void Focus(Vector3 point){Transform root=MainCam.instance==null||CameraRootField==null?null:CameraRootField.GetValue(MainCam.instance) as Transform;Camera cam=GetCamera();if(root==null&&cam!=null)root=cam.transform.parent;if(root!=null)root.position=new Vector3(point.x,root.position.y,point.z);}
        /// <summary>
        /// Tries the localizer first; if it fails or returns the key unchanged, the key is turned
        /// into a title. Example: UNIT_FOO_BAR becomes Foo Bar.
        /// </summary>
        static string LocalizedUnitName(UnitBlueprint blueprint) {
            if (blueprint == null) return "Unit"; string raw=blueprint.Name; if (string.IsNullOrEmpty(raw)) return "Unit";
            try { string loc=Localizer.GetSinglePhrase(raw,null); if (!string.IsNullOrEmpty(loc)&&loc!=raw)return loc; } catch {}
            string fallback=raw.StartsWith("UNIT_",StringComparison.OrdinalIgnoreCase)?raw.Substring(5):raw; return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(fallback.Replace('_',' ').ToLowerInvariant());
        }
        /// <summary>
        /// Opening claims the input service and frees the cursor; closing releases input and clears
        /// the drag preview channel.
        /// </summary>
        void SetVisible(bool visible){if(_visible==visible)return;_visible=visible;_visibleStatic=visible;if(visible){InputService input=ServiceLocator.GetService<InputService>();if(input!=null){input.OnUIOpen();_ownsInput=true;}Cursor.lockState=CursorLockMode.None;Cursor.visible=true;}else{ReleaseInput();GroundRibbonOverlay.Begin(1);GroundRibbonOverlay.Commit(1);_dragRibbonVisible=false;}}
        void ReleaseInput(){if(_ownsInput){InputService input=ServiceLocator.GetService<InputService>();if(input!=null)input.OnUIClose();_ownsInput=false;}_visibleStatic=false;}
        /// <summary>
        /// Losing focus releases input but keeps the window open; regaining focus claims input
        /// again if the window is still open.
        /// </summary>
        void OnApplicationFocus(bool focused){_focused=focused;if(!focused){ReleaseInput();return;}if(_visible){InputService input=ServiceLocator.GetService<InputService>();if(input!=null&&!_ownsInput){input.OnUIOpen();_ownsInput=true;}Cursor.lockState=CursorLockMode.None;Cursor.visible=true;_visibleStatic=true;}}
        /// <summary>
        /// Clears the selection, the caches and both overlay channels, so no ids or outlines carry
        /// over into the next scene.
        /// </summary>
        void OnSceneChanged(Scene previous,Scene next){SetVisible(false);_selected.Clear();_views.Clear();_portraits.Clear();_names.Clear();GroundRibbonOverlay.Begin(0);GroundRibbonOverlay.Commit(0);GroundRibbonOverlay.Begin(1);GroundRibbonOverlay.Commit(1);_dragRibbonVisible=false;}
        static bool ControlDown(){return Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl);} static bool IsPointerEvent(EventType t){return t==EventType.MouseDown||t==EventType.MouseUp||t==EventType.MouseDrag||t==EventType.ScrollWheel;}
        static bool IsHudPointer(Vector2 point){for(int i=0;i<HudRects.Count;i++)if(HudRects[i].Contains(point))return true;return false;}
        static Vector2 GuiMouse(){Vector3 m=Input.mousePosition;return new Vector2(m.x,Screen.height-m.y);} static Vector3 Flat(Vector3 v){v.y=0f;return v;} static void SetOpenCursorMode(){ Cursor.lockState=CursorLockMode.None;Cursor.visible=true; }
        static Camera GetCamera(){Camera c=Camera.main;if(c==null&&MainCam.instance!=null)c=MainCam.instance.m_camera;return c;}
        /// <summary>
        /// The selected variant blends 38% toward white; any team other than Blue or Red gets the
        /// third colour.
        /// </summary>
        static Color TeamColor(Team t,bool selected){Color c=t==Team.Blue?new Color(.25f,.6f,1,.92f):t==Team.Red?new Color(1,.31f,.25f,.92f):new Color(.9f,.75f,.25f,.92f);return selected?Color.Lerp(c,Color.white,.38f):c;}
        /// <summary>
        /// A 1×1 white texture that the draw helpers tint with GUI.color; it is hidden and not
        /// saved with the scene.
        /// </summary>
        static void EnsurePixel(){if(_pixel!=null)return;_pixel=new Texture2D(1,1,TextureFormat.ARGB32,false){hideFlags=HideFlags.HideAndDontSave};_pixel.SetPixel(0,0,Color.white);_pixel.Apply();}
    }
}
