/*
 * Draws a formation debug overlay with immediate-mode GUI calls, so Draw must run inside an OnGUI
 * pass. It merges member views from TestudoController and PhalanxController, groups them by label
 * prefix, team and group id, and orders each group by row then column. Each visible member gets a
 * box at its slot, a label above the soldier and a line joining the two, all in the group's
 * colour.
 */
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Landfall.TABS;

namespace Testudo
{
    internal static class TestudoOverlay
    {
        /// <summary>
        /// One-pixel white texture, created on first draw and reused; DrawLine stretches and tints
        /// it into each connector line.
        /// </summary>
        static Texture2D _lineTexture;

        internal static void Draw()
        {
            Camera camera = Camera.main;
            if (camera == null && MainCam.instance != null) camera = MainCam.instance.m_camera;
            // Prefers Camera.main and falls back to MainCam's camera; nothing is drawn without an
            // active, enabled camera.
            if (camera == null || !camera.isActiveAndEnabled || !camera.gameObject.activeInHierarchy) return;
            var members = new System.Collections.Generic.List<MemberView>();
            members.AddRange(TestudoController.GetOverlayViews());
            members.AddRange(PhalanxController.GetOverlayViews());
            if (members == null || members.Count == 0) return;
            if (_lineTexture == null)
            {
                _lineTexture = new Texture2D(1, 1, TextureFormat.ARGB32, false) { hideFlags = HideFlags.HideAndDontSave };
                _lineTexture.SetPixel(0, 0, Color.white);
                _lineTexture.Apply();
            }
            // The null character keeps adjacent key parts from merging: prefix "A" with team "B1"
            // and prefix "AB" with team "1" give different keys.
            foreach (var group in members.GroupBy(member => (member.LabelPrefix ?? string.Empty) + "\0" + (member.Team ?? string.Empty) + "\0" + member.GroupId))
            {
                var ordered = group.OrderBy(member => member.Row).ThenBy(member => member.Column).ToList();
                Color color = GroupColor(ordered[0].GroupId, ordered[0].Team);
                foreach (var member in ordered)
                {
                    Vector3 screenTarget = camera.WorldToScreenPoint(member.SlotPosition + Vector3.up * 0.08f);
                    Vector3 screenMember = camera.WorldToScreenPoint(member.Position + Vector3.up * 0.9f);
                    Rect markerRect;
                    Rect labelRect;
                    if (!TryRect(screenTarget, 10f, 10f, out markerRect) || !TryRect(screenMember, 210f, 42f, out labelRect)) continue;
                    var markerPoint = new Vector2(markerRect.center.x, markerRect.center.y);
                    var labelPoint = new Vector2(labelRect.center.x, labelRect.center.y);
                    DrawLine(markerPoint, labelPoint, color);
                    Color oldColor = GUI.color;
                    GUI.color = color;
                    GUI.Box(markerRect, GUIContent.none);
                    GUI.Label(labelRect, member.Team + " " + (string.IsNullOrEmpty(member.LabelPrefix) ? "T" : member.LabelPrefix) + member.GroupId + "  col " + member.Column + " row " + member.Row + "  front-slot " + (member.PredecessorKey < 0 ? "-" : member.PredecessorKey.ToString()) + "\nrequest " + member.Requested + " / measured " + member.Measured + (string.IsNullOrEmpty(member.Reason) ? string.Empty : " / " + member.Reason));
                    GUI.color = oldColor;
                }
            }
        }

        static bool TryRect(Vector3 screenPoint, float width, float height, out Rect rect)
        {
            rect = default(Rect);
            // A point with z at or below zero is behind the camera; otherwise up to one rect width
            // or height past a screen edge is still accepted, so partly visible rects are drawn.
            if (screenPoint.z <= 0f || screenPoint.x < -width || screenPoint.x > Screen.width + width || screenPoint.y < -height || screenPoint.y > Screen.height + height) return false;
            // Screen points count y up from the bottom while GUI rects count down from the top, so
            // y is flipped: a 1080-pixel screen, y 1000 and height 42 give a top of 1080 - 1000 -
            // 21 = 59.
            rect = new Rect(screenPoint.x - width * 0.5f, Screen.height - screenPoint.y - height * 0.5f, width, height);
            return true;
        }

        static void DrawLine(Vector2 a, Vector2 b, Color color)
        {
            Vector2 delta = b - a;
            float length = delta.magnitude;
            if (length < 1f) return;
            Matrix4x4 oldMatrix = GUI.matrix;
            Color oldColor = GUI.color;
            GUI.color = color;
            // Rotating the GUI matrix about a lets a plain horizontal 2-pixel strip of the line's
            // length reach b; the old matrix and colour are restored afterwards.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(delta.y, delta.x) * Mathf.Rad2Deg, a);
            GUI.DrawTexture(new Rect(a.x, a.y - 1f, length, 2f), _lineTexture);
            GUI.matrix = oldMatrix;
            GUI.color = oldColor;
        }

        static Color GroupColor(int id, string team)
        {
            // The id is multiplied by a large constant and the team's hash code is added; the
            // unchecked cast to uint wraps negative sums, so modulo 997 always gives 0 to 996 and
            // the hue falls in [0, 1).
            return Color.HSVToRGB(unchecked((uint)(id * 2654435761L + (team == null ? 0 : team.GetHashCode())) % 997u) / 997f, 0.75f, 1f);
        }

        internal sealed class MemberView
        {
            internal Unit Unit;
            internal int GroupId;
            internal string LabelPrefix;
            internal string Team;
            internal int Row;
            internal int Column;
            internal int PredecessorKey;
            internal string Requested;
            internal string Measured;
            internal string Reason;
            internal Vector3 Position;
            internal Vector3 SlotPosition;
        }
    }
}
