/*
 * Builds thin ribbon meshes that hug the ground, in three independent channels, and draws them
 * every frame. A caller opens a channel with Begin, adds rounded rectangles or lines, then calls
 * Commit to copy that geometry into the channel's mesh; OnRenderObject keeps drawing every
 * non-empty mesh until the next Commit replaces it. Each shape becomes a flat outline of samples,
 * which AppendProjectedRibbon subdivides and drops onto terrain with downward raycasts before
 * emitting one quad per usable segment. One component instance, held in a static field, owns the
 * buffers, the per-channel sample budget and the material.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using Landfall.TABS;
using System.Reflection;

namespace ArcherVolley
{
    internal sealed class GroundRibbonOverlay : MonoBehaviour
    {
        /// <summary>
        /// Per-channel scratch and output storage; Samples holds the flat outline of the shape
        /// being added, and the three fixed arrays hold, at matching indices, each projected point,
        /// its ground height and whether its ray found ground.
        /// </summary>
        private sealed class Buffer
        {
            internal Mesh Mesh;
            internal readonly List<Vector3> Vertices = new List<Vector3>(512);
            internal readonly List<Color> Colors = new List<Color>(512);
            internal readonly List<int> Triangles = new List<int>(768);
            internal readonly List<Vector3> Samples = new List<Vector3>(64);
            internal readonly Vector3[] Projected = new Vector3[MaxSamplesPerCommit];
            internal readonly float[] Heights = new float[MaxSamplesPerCommit];
            internal readonly bool[] Valid = new bool[MaxSamplesPerCommit];
        }

        private const int ChannelCount = 3;
        /// <summary>
        /// Caps projected points per channel between Begin calls, and per shape through the fixed
        /// arrays' length.
        /// </summary>
        private const int MaxSamplesPerCommit = 320;
        /// <summary>
        /// Rays start 120 units above a sample and reach 320 down, so ground up to 200 units below
        /// the sample is still found.
        /// </summary>
        private const float RayHeight = 120f;
        private const float RayDistance = 320f;
        /// <summary>
        /// Neighbouring points whose ground heights differ by more than this get no segment, so the
        /// ribbon breaks at a cliff instead of drawing a wall.
        /// </summary>
        private const float MaxStepHeight = 2.4f;
        /// <summary>
        /// A hit whose normal has y below this, steeper than about 63 degrees from flat, does not
        /// count as ground.
        /// </summary>
        private const float MinUpDot = 0.45f;
        private const float RibbonWidth = 0.075f;
        private const float SurfaceLift = 0.025f;
        private static GroundRibbonOverlay _instance;
        private static readonly RaycastHit[] Hits = new RaycastHit[24];
        /// <summary>
        /// Resolved once by type name; if neither name resolves it stays null and IsRagdoll never
        /// rejects anything.
        /// </summary>
        private static readonly Type RagdollType = Type.GetType("Landfall.TABS.RagdollHandler, Assembly-CSharp") ?? Type.GetType("TFBGames.RagdollHandler, Assembly-CSharp");
        /// <summary>
        /// Corner 0 is (+right, +forward) and sweeps 0 to 90 degrees, corner 1 sweeps 90 to 180,
        /// and so on around the rectangle.
        /// </summary>
        private static readonly Vector2[] CornerSigns = { new Vector2(1f, 1f), new Vector2(-1f, 1f), new Vector2(-1f, -1f), new Vector2(1f, -1f) };
        private static readonly float[] CornerStartAngles = { 0f, 90f, 180f, 270f };
        private readonly Buffer[] _buffers = { new Buffer(), new Buffer(), new Buffer() };
        /// <summary>
        /// AppendProjectedRibbon takes one from a channel's entry for each projected point; Begin
        /// restores it.
        /// </summary>
        private readonly int[] _remainingSamples = { MaxSamplesPerCommit, MaxSamplesPerCommit, MaxSamplesPerCommit };
        private Material _material;

        /// <summary>
        /// Returns the existing instance, otherwise finds or adds the component on host, and
        /// returns null when there is neither an instance nor a host.
        /// </summary>
        internal static GroundRibbonOverlay Ensure(GameObject host)
        {
            if (_instance != null) return _instance;
            if (host == null) return null;
            _instance = host.GetComponent<GroundRibbonOverlay>();
            if (_instance == null) _instance = host.AddComponent<GroundRibbonOverlay>();
            return _instance;
        }

        /// <summary>
        /// Only clears the pending geometry and restores the budget; the mesh on screen stays as it
        /// was until Commit.
        /// </summary>
        internal static void Begin(int channel)
        {
            var overlay = _instance;
            if (overlay == null || channel < 0 || channel >= ChannelCount) return;
            var buffer = overlay._buffers[channel];
            buffer.Vertices.Clear(); buffer.Colors.Clear(); buffer.Triangles.Clear(); buffer.Samples.Clear();
            overlay._remainingSamples[channel] = MaxSamplesPerCommit;
        }

        /// <summary>
        /// Shapes are skipped once fewer than four samples of budget remain.
        /// </summary>
        internal static void AddRoundedRect(int channel, Vector3 center, Vector3 forward,
            float halfWidth, float halfDepth, float radius, Color color)
        {
            var overlay = _instance;
            if (overlay == null || channel < 0 || channel >= ChannelCount || overlay._remainingSamples[channel] < 4) return;
            var buffer = overlay._buffers[channel];
            // forward is flattened; a vertical or zero vector falls back to world forward so that
            // right stays defined.
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.0001f) forward = Vector3.forward;
            forward.Normalize();
            var right = Vector3.Cross(Vector3.up, forward).normalized;
            // Keeps corner centres from crossing; halfWidth 3, halfDepth 1 and radius 2 give a
            // radius of 1.
            radius = Mathf.Clamp(radius, 0.02f, Mathf.Min(halfWidth, halfDepth));
            buffer.Samples.Clear();
            for (var corner = 0; corner < 4; corner++)
            {
                float xSign = CornerSigns[corner].x;
                float zSign = CornerSigns[corner].y;
                var cornerCenter = center + right * (xSign * (halfWidth - radius))
                    + forward * (zSign * (halfDepth - radius));
                float start = CornerStartAngles[corner];
                // Five points per corner, at 0, 22.5, 45, 67.5 and 90 degrees past the start
                // angle, give 20 outline points; the closed ribbon joins each corner's last point
                // to the next corner's first with a straight edge.
                for (var step = 0; step < 5; step++)
                {
                    float angle = (start + 90f * step / 4f) * Mathf.Deg2Rad;
                    float x = Mathf.Cos(angle) * radius;
                    float z = Mathf.Sin(angle) * radius;
                    buffer.Samples.Add(cornerCenter + right * x + forward * z);
                }
            }
            overlay.AppendProjectedRibbon(channel, buffer, color, true);
        }

        internal static void AddLine(int channel, Vector3 start, Vector3 end, Color color)
        {
            var overlay = _instance;
            if (overlay == null || channel < 0 || channel >= ChannelCount || overlay._remainingSamples[channel] < 2) return;
            var buffer = overlay._buffers[channel];
            buffer.Samples.Clear();
            var offset = end - start; offset.y = 0f;
            // One sample per 1.5 units of horizontal length, from 2 to 24 points: a 9-unit line
            // gives ceil(6)+1 = 7.
            int sampleCount = Mathf.Clamp(Mathf.CeilToInt(offset.magnitude / 1.5f) + 1, 2, 24);
            for (var i = 0; i < sampleCount; i++)
                buffer.Samples.Add(Vector3.Lerp(start, end, i / (float)(sampleCount - 1)));
            overlay.AppendProjectedRibbon(channel, buffer, color, false);
        }

        /// <summary>
        /// Splits each outline segment into pieces of at most 1.25 units (1 to 16 per segment),
        /// drops every point onto the ground, then adds a two-triangle quad between consecutive
        /// points that both found ground.
        /// </summary>
        private void AppendProjectedRibbon(int channel, Buffer buffer, Color color, bool closed)
        {
            int inputCount = buffer.Samples.Count;
            int projectedCount = 0;
            bool remainedInBudget = true;
            int sourceSegments = closed ? inputCount : inputCount - 1;
            for (var sourceIndex = 0; sourceIndex < sourceSegments; sourceIndex++)
            {
                var from = buffer.Samples[sourceIndex];
                var to = buffer.Samples[(sourceIndex + 1) % inputCount];
                var flatSpan = to - from; flatSpan.y = 0f;
                int subdivisions = Mathf.Clamp(Mathf.CeilToInt(flatSpan.magnitude / 1.25f), 1, 16);
                // A closed outline leaves out each segment's end point, because the next segment
                // starts there; an open one includes it. An open 2.6-unit segment gets 3
                // subdivisions and points at 0, 1/3, 2/3 and 1.
                int pointCount = subdivisions + (closed ? 0 : 1);
                for (var point = 0; point < pointCount; point++)
                {
                    // Once the budget or the arrays run out, the shape keeps only the points
                    // projected so far.
                    if (_remainingSamples[channel] <= 0 || projectedCount >= MaxSamplesPerCommit)
                    {
                        remainedInBudget = false;
                        break;
                    }
                    var flat = Vector3.Lerp(from, to, point / (float)subdivisions);
                    Vector3 projected;
                    float height;
                    buffer.Valid[projectedCount] = TryGround(flat, out projected, out height);
                    buffer.Projected[projectedCount] = projected;
                    buffer.Heights[projectedCount] = height;
                    projectedCount++;
                    _remainingSamples[channel]--;
                }
                if (!remainedInBudget) break;
            }
            // A truncated closed outline is drawn open, so its last point is not joined back to
            // the first.
            int segmentCount = remainedInBudget && closed ? projectedCount : projectedCount - 1;
            for (var segment = 0; segment < segmentCount; segment++)
            {
                var nextIndex = segment + 1 < projectedCount ? segment + 1 : 0;
                // A miss at either end or too big a height step leaves a gap.
                if (!buffer.Valid[segment] || !buffer.Valid[nextIndex]
                    || Mathf.Abs(buffer.Heights[segment] - buffer.Heights[nextIndex]) > MaxStepHeight) continue;
                var span = buffer.Projected[nextIndex] - buffer.Projected[segment]; span.y = 0f;
                // Points with no horizontal separation give no direction to build a side vector
                // from.
                if (span.sqrMagnitude < 0.0001f) continue;
                // side is horizontal, so each quad is a flat strip RibbonWidth wide.
                var side = Vector3.Cross(Vector3.up, span.normalized) * (RibbonWidth * 0.5f);
                int vertexStart = buffer.Vertices.Count;
                buffer.Vertices.Add(buffer.Projected[segment] + side);
                buffer.Vertices.Add(buffer.Projected[segment] - side);
                buffer.Vertices.Add(buffer.Projected[nextIndex] - side);
                buffer.Vertices.Add(buffer.Projected[nextIndex] + side);
                buffer.Colors.Add(color); buffer.Colors.Add(color); buffer.Colors.Add(color); buffer.Colors.Add(color);
                buffer.Triangles.Add(vertexStart); buffer.Triangles.Add(vertexStart + 1);
                buffer.Triangles.Add(vertexStart + 2); buffer.Triangles.Add(vertexStart);
                buffer.Triangles.Add(vertexStart + 2); buffer.Triangles.Add(vertexStart + 3);
            }
        }

        /// <summary>
        /// Of the acceptable hits, picks the one whose height is closest to p's own height, not the
        /// topmost one, so a sample under an overhang lands on the surface at its own level.
        /// </summary>
        private static bool TryGround(Vector3 p, out Vector3 point, out float height)
        {
            point = Vector3.zero; height = 0f;
            var src = new Vector3(p.x, p.y + RayHeight, p.z);
            // Uses every layer except layer 2 and ignores triggers.
            int count = Physics.RaycastNonAlloc(src, Vector3.down, Hits, RayDistance, ~(1 << 2), QueryTriggerInteraction.Ignore);
            float best = float.PositiveInfinity; RaycastHit bh = default;
            for (var i = 0; i < count; i++)
            {
                var h = Hits[i];
                // Rejects steep faces, unit parts, anything with a rigidbody and ragdoll parts, so
                // the ribbon follows static ground.
                if (h.collider == null || h.normal.y < MinUpDot ||
                    h.collider.transform.GetComponentInParent<Unit>() != null || h.rigidbody != null ||
                    IsRagdoll(h.collider.gameObject)) continue;
                float diff = Mathf.Abs(h.point.y - p.y);
                if (diff >= best) continue;
                best = diff; bh = h;
            }
            if (float.IsInfinity(best)) return false;
            point = bh.point + bh.normal * SurfaceLift; height = bh.point.y;
            return true;
        }

        private static bool IsRagdoll(GameObject target)
        {
            if (RagdollType == null || target == null) return false;
            // Any exception from the lookup counts as not a ragdoll.
            try { return target.GetComponentInParent(RagdollType) != null; }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Mesh.Clear runs first, so committing an empty batch leaves an empty mesh and the channel
        /// stops drawing.
        /// </summary>
        internal static void Commit(int channel)
        {
            var overlay = _instance;
            if (overlay == null || channel < 0 || channel >= ChannelCount) return;
            var buffer = overlay._buffers[channel];
            if (buffer.Mesh == null)
            {
                buffer.Mesh = new Mesh { name = "Formation ground ribbons", hideFlags = HideFlags.HideAndDontSave };
                buffer.Mesh.MarkDynamic();
            }
            buffer.Mesh.Clear();
            if (buffer.Vertices.Count > 0)
            {
                buffer.Mesh.SetVertices(buffer.Vertices); buffer.Mesh.SetColors(buffer.Colors);
                buffer.Mesh.SetTriangles(buffer.Triangles, 0, true);
            }
        }

        /// <summary>
        /// If neither shader is found, _material stays null and OnRenderObject draws nothing.
        /// </summary>
        private void Awake()
        {
            _instance = this;
            SceneManager.activeSceneChanged += OnSceneChanged;
            var sh = Shader.Find("Sprites/Default");
            if (sh == null) sh = Shader.Find("Unlit/Color");
            if (sh != null)
            {
                _material = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
                if (_material.HasProperty("_MainTex")) _material.mainTexture = Texture2D.whiteTexture;
                // Depth writes are off and the render queue is 3000, so ribbons draw as
                // transparent geometry without hiding what is behind them.
                if (_material.HasProperty("_ZWrite")) _material.SetInt("_ZWrite", 0);
                if (_material.HasProperty("_Cull")) _material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                _material.renderQueue = 3000;
            }
        }

        /// <summary>
        /// Vertices are already in world space, so each mesh is drawn with the identity matrix.
        /// </summary>
        private void OnRenderObject()
        {
            if (_material == null) return;
            for (var i = 0; i < _buffers.Length; i++)
            {
                var mesh = _buffers[i].Mesh;
                if (mesh == null || mesh.vertexCount == 0) continue;
                _material.color = Color.white;
                if (!_material.SetPass(0)) continue;
                Graphics.DrawMeshNow(mesh, Matrix4x4.identity);
            }
        }
        /// <summary>
        /// Empties all buffers and meshes so that outlines from the old scene are not drawn in the
        /// new one.
        /// </summary>
        private void OnSceneChanged(Scene previous, Scene next)
        {
            for (var i = 0; i < _buffers.Length; i++)
            {
                _buffers[i].Vertices.Clear(); _buffers[i].Colors.Clear();
                _buffers[i].Triangles.Clear(); _buffers[i].Samples.Clear();
                if (_buffers[i].Mesh != null) _buffers[i].Mesh.Clear();
            }
        }

        /// <summary>
        /// The material and meshes are HideAndDontSave, so they are destroyed here explicitly; the
        /// static field is cleared only if it still points to this instance.
        /// </summary>
        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            if (_material != null) Destroy(_material);
            for (var i = 0; i < _buffers.Length; i++)
                if (_buffers[i].Mesh != null) Destroy(_buffers[i].Mesh);
            if (_instance == this) _instance = null;
        }
    }
}
