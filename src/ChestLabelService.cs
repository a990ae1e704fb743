/*
 * Keeps floating name inscriptions and short glow pulses on chests in step with the world, doing
 * work at most once per 0.15 s of unscaled time. Update first drops labels whose chest is gone or
 * is neither named nor pulsing. It then builds a LabelPair for each chest that qualifies,
 * recolours every label's material and lights, and decides per text whether it is shown. Create
 * finds a front surface and a lid surface through geometry probes with a mesh-bounds fallback, and
 * builds two TextMeshPro objects that share one cloned material, each with a point light. Pulse
 * only records an end time, which GetPulseAmount turns into a rise and fall and discards once it
 * has passed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Hearthkeeper
{
    internal static class ChestLabelService
    {
        /// <summary>
        /// Live label objects per chest; an entry stays while its chest is named or pulsing, and is
        /// rebuilt from scratch after being removed.
        /// </summary>
        private static readonly Dictionary<Container, LabelPair> Labels = new Dictionary<Container, LabelPair>();
        /// <summary>
        /// Unscaled time at which each chest's pulse ends; Pulse overwrites the value, so a repeat
        /// call restarts the pulse rather than lengthening it.
        /// </summary>
        private static readonly Dictionary<Container, float> PulseEnds = new Dictionary<Container, float>();
        /// <summary>
        /// Prefab names whose surface report has already been logged, so each prefab is reported
        /// once.
        /// </summary>
        private static readonly HashSet<string> ReportedProfiles = new HashSet<string>();
        /// <summary>
        /// Shared ray buffer for ClearLine, which treats a full buffer as blocked.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[32];
        /// <summary>
        /// Scratch buffer for GetWorldCorners, reused so no array is allocated per label per tick.
        /// </summary>
        private static readonly Vector3[] Corners = new Vector3[4];
        /// <summary>
        /// Unscaled time before which Update does nothing.
        /// </summary>
        private static float _next;

        /// <summary>
        /// An active audition colour wins; otherwise the chest's own colour key if its settings
        /// turn the override on, else the default palette key.
        /// </summary>
        private static Color ResolveLabelColour(Container chest)
        {
            if (Squirrel.ColourAuditionActive) return Squirrel.ColourAuditionColour;
            var settings = ContainerRegistry.GetSettings(chest);
            return settings != null && settings.ColourOverride
                ? ColourPaletteOptions.Resolve(settings.ColourKey)
                : ColourPaletteOptions.Resolve("hearthkeeper_mist_blue");
        }

        /// <summary>
        /// Pulse lights use the audition colour when one is active, else the configured
        /// receiving-glow colour, whatever the chest's own colour.
        /// </summary>
        private static Color ResolvePulseColour(Container chest)
        {
            return Squirrel.ColourAuditionActive
                ? Squirrel.ColourAuditionColour
                : ColourPaletteOptions.Resolve(HearthkeeperPlugin.ReceivingGlowColourChoice.Value);
        }

        /// <summary>
        /// Destroys every label's objects and material and forgets all pulses, including ones still
        /// running.
        /// </summary>
        internal static void Clear()
        {
            foreach (LabelPair label in Labels.Values) label.Destroy();
            Labels.Clear();
            PulseEnds.Clear();
        }

        /// <summary>
        /// Only records when the glow ends; Update builds the label and lights on its next tick,
        /// even for an unnamed chest. Example: a duration of 2 at time 100 gives an end of 102.
        /// </summary>
        internal static void Pulse(Container container)
        {
            if (container == null) return;
            PulseEnds[container] = Time.unscaledTime + HearthkeeperPlugin.ReceivingGlowDuration.Value;
        }

        internal static void Update()
        {
            // Turning the feature off or losing the local player tears everything down, so labels
            // never outlive their settings.
            if (!HearthkeeperPlugin.Enabled.Value || !HearthkeeperPlugin.ChestNameLabelsEnabled.Value
                || Player.m_localPlayer == null) { if (Labels.Count > 0) Clear(); return; }
            if (Time.unscaledTime < _next) return;
            // Unscaled time keeps the throttle running while game time is paused or slowed.
            _next = Time.unscaledTime + 0.15f;
            Camera camera = Camera.main;
            // Labels borrow the font of the container name field, so nothing is drawn until the
            // inventory GUI exists.
            TMPro.TMP_FontAsset font = InventoryGui.instance != null
                ? InventoryGui.instance.m_containerName.font : null;
            if (camera == null || font == null) return;

            // Iterates a copy of the keys because entries are removed inside the loop. A destroyed
            // chest compares equal to null under Unity's overloaded operator yet still works as a
            // dictionary key, which lets its label be found and destroyed.
            foreach (Container key in new List<Container>(Labels.Keys))
                if (key == null) { Labels[key].Destroy(); Labels.Remove(key); }
                else
                {
                    bool named = !string.IsNullOrEmpty(ContainerNameService.GetCustomName(key));
                    bool pulsing = PulseEnds.TryGetValue(key, out float pulseEnd) && pulseEnd > Time.unscaledTime;
                    // Range is not checked here: a named chest keeps its label when the camera
                    // moves away, and Apply only hides the text.
                    if (!named && !pulsing) { Labels[key].Destroy(); Labels.Remove(key); PulseEnds.Remove(key); }
                }
            // Range is floored at 1 m, which also keeps the fade divisor in Apply positive.
            float range = Mathf.Max(1f, HearthkeeperPlugin.ChestNameLabelRange.Value);
            foreach (Container chest in ContainerRegistry.All())
            {
                if (chest == null) continue;
                string name = ContainerNameService.GetCustomName(chest);
                bool named = !string.IsNullOrEmpty(name);
                // Distance is measured from the camera, not the player, to the chest's pivot.
                bool nearby = Vector3.Distance(camera.transform.position, chest.transform.position) <= range;
                if (!Labels.TryGetValue(chest, out LabelPair label))
                {
                    bool pulsing = PulseEnds.TryGetValue(chest, out float end) && end > Time.unscaledTime;
                    // A label is only created for a chest the keep rule above would keep: a named
                    // chest in range, or a pulsing one. The chest must also not be in use and its
                    // closed model must be showing, so the label is not built against an open lid.
                    if ((!(named && nearby) && !pulsing) || chest.IsInUse() || (chest.m_closed != null && !chest.m_closed.activeInHierarchy)) continue;
                    label = Create(chest, font);
                    Labels[chest] = label;
                }
                // Negative intensity settings become zero; GetPulseAmount also discards an expired
                // pulse here.
                float pulseAmount = GetPulseAmount(chest) * Mathf.Max(0f, HearthkeeperPlugin.ReceivingGlowIntensity.Value);
                // Colours are reapplied every tick so palette or audition changes reach existing
                // labels without rebuilding them.
                Color labelColour = ResolveLabelColour(chest);
                Color pulseColour = ResolvePulseColour(chest);
                // The material is shared by front and lid text, so one update recolours both; the
                // glow keeps the face hue at a fixed 0.35 alpha.
                if (label.Material != null)
                {
                    if (label.Material.HasProperty("_FaceColor")) label.Material.SetColor("_FaceColor", labelColour);
                    if (label.Material.HasProperty("_GlowColor")) label.Material.SetColor("_GlowColor", new Color(labelColour.r, labelColour.g, labelColour.b, 0.35f));
                }
                if (label.FrontPulseLight != null) { label.FrontPulseLight.color = pulseColour; label.FrontPulseLight.intensity = pulseAmount; }
                if (label.LidPulseLight != null) { label.LidPulseLight.color = pulseColour; label.LidPulseLight.intensity = pulseAmount; }
                // A chest labelled only because it is pulsing shows its lights but keeps both
                // texts hidden.
                if (named) { Apply(label.Front, name, chest, camera, range, nearby); Apply(label.Lid, name, chest, camera, range, nearby); }
                else { if (label.Front != null) label.Front.gameObject.SetActive(false); if (label.Lid != null) label.Lid.gameObject.SetActive(false); }
            }
        }

        /// <summary>
        /// Builds both inscriptions and their lights once per chest, placing them from the prefab's
        /// profile and the chest's mesh bounds in chest-local space.
        /// </summary>
        private static LabelPair Create(Container chest, TMPro.TMP_FontAsset font)
        {
            Color colour = ResolveLabelColour(chest);
            Color pulseColour = ResolvePulseColour(chest);
            Bounds bounds = MeshBounds(chest.transform);
            ChestLabelProfile profile = ChestLabelProfiles.Get(ContainerRegistry.PrefabName(chest));
            // Cloned so property changes never touch the font's own material; LabelPair.Destroy
            // frees the clone.
            LabelPair pair = new LabelPair { Material = new Material(font.material) };
            pair.Material.name = "Hearthkeeper_ChestInscription";
            Shader shader = Shader.Find("TextMeshPro/Distance Field");
            if (shader != null) pair.Material.shader = shader;
            // Depth test and culling are set only when the shader exposes those properties, and
            // the glow block below follows the same rule.
            if (pair.Material.HasProperty("_ZTestMode")) pair.Material.SetFloat("_ZTestMode", 4f);
            if (pair.Material.HasProperty("_CullMode")) pair.Material.SetFloat("_CullMode", 2f);
            if (pair.Material.HasProperty("_FaceColor")) pair.Material.SetColor("_FaceColor", colour);
            if (pair.Material.HasProperty("_GlowColor"))
            { pair.Material.EnableKeyword("GLOW_ON"); pair.Material.SetColor("_GlowColor", new Color(colour.r, colour.g, colour.b, 0.35f)); pair.Material.SetFloat("_GlowPower", 0.15f); pair.Material.SetFloat("_GlowOuter", 0.04f); }
            float scale = HearthkeeperPlugin.ChestNameLabelSize.Value;
            // Width is clamped before the size setting is applied, so the final width can exceed
            // 1.2. Example: bounds 3 m wide with fraction 0.6 give 1.8, clamped to 1.2, times size
            // 1.5 gives 1.8.
            float width = Mathf.Clamp(bounds.size.x * profile.WidthFraction, 0.2f, 1.2f) * scale;
            float height = profile.HeightMetres * scale;
            Vector3 frontDir = chest.transform.TransformDirection(profile.FrontDirection.normalized);
            // A zero profile direction normalizes to zero, so the sqrMagnitude test falls back to
            // -forward.
            if (frontDir.sqrMagnitude < .5f) frontDir = -chest.transform.forward;
            // Ray length for the surface probes: the bounds diagonal scaled by the transform, plus
            // 1 m. Example: bounds 1 x 0.7 x 0.6 (diagonal about 1.36) at unit scale (magnitude
            // about 1.73) give about 3.36.
            float reach = bounds.size.magnitude * chest.transform.lossyScale.magnitude + 1f;
            Vector3 frontPoint = chest.transform.TransformPoint(ChestLabelGeometry.FrontPoint(bounds, profile));
            ChestLabelGeometry.Surface frontSurface = Surface(chest.transform, frontPoint, frontDir, reach);
            // The front text is parented to the chest, lifted off the surface by the profile
            // clearance, then shifted by the profile offset in chest space.
            pair.Front = Make(chest.transform, "Hearthkeeper_FrontName", font, pair.Material, frontSurface.Point + frontSurface.Normal * profile.SurfaceClearance + chest.transform.TransformVector(profile.FrontOffset), frontSurface.Normal, chest.transform.up, width, height, profile.FrontRotation);
            if (pair.Front != null)
            {
                pair.FrontPulseLightObject = new GameObject("Hearthkeeper_FrontPulseLight");
                pair.FrontPulseLightObject.transform.SetParent(chest.transform, false);
                // The light sits 0.08 further out than the text and stays dark until a pulse
                // drives its intensity.
                pair.FrontPulseLightObject.transform.position = frontSurface.Point + frontSurface.Normal * (profile.SurfaceClearance + .08f) + chest.transform.TransformVector(profile.FrontOffset);
                pair.FrontPulseLight = pair.FrontPulseLightObject.AddComponent<Light>(); pair.FrontPulseLight.type = LightType.Point; pair.FrontPulseLight.shadows = LightShadows.None; pair.FrontPulseLight.renderMode = LightRenderMode.Auto; pair.FrontPulseLight.color = pulseColour; pair.FrontPulseLight.range = .55f; pair.FrontPulseLight.intensity = 0f;
            }
            Vector3 lidPoint = chest.transform.TransformPoint(ChestLabelGeometry.LidPoint(bounds, profile));
            // A profile lid path takes precedence over the name search; a path that finds nothing
            // yields null and drops to the fallbacks.
            Transform lidModel = !string.IsNullOrEmpty(profile.LidPath) ? chest.transform.Find(profile.LidPath) : FindLid(chest.transform);
            ChestLabelGeometry.Surface lidSurface;
            // Probe order: lid model, then the closed model or chest root, then the bounds
            // fallback in Surface, which always returns a point.
            if (lidModel == null || !ChestLabelGeometry.TrySurface(lidModel, lidPoint, chest.transform.up, reach, out lidSurface))
            {
                if (!ChestLabelGeometry.TrySurface(chest.m_closed != null ? chest.m_closed.transform : chest.transform, lidPoint, chest.transform.up, reach, out lidSurface))
                    lidSurface = Surface(chest.transform, lidPoint, chest.transform.up, reach);
            }
            // The lid text's up points away from the front. If the front direction is parallel to
            // the lid normal, the projection vanishes and the chest's forward is used instead.
            Vector3 lidUp = Vector3.ProjectOnPlane(-frontDir, lidSurface.Normal).normalized;
            if (lidUp.sqrMagnitude < .5f) lidUp = Vector3.ProjectOnPlane(chest.transform.forward, lidSurface.Normal).normalized;
            // Parented to the surface's own transform, so the text follows that transform, such as
            // a lid, when it moves.
            pair.Lid = Make(lidSurface.Parent, "Hearthkeeper_LidName", font, pair.Material, lidSurface.Point + lidSurface.Normal * profile.SurfaceClearance + lidSurface.Parent.TransformVector(profile.LidOffset), lidSurface.Normal, lidUp, width, height, profile.LidRotation);
            if (pair.Lid != null)
            {
                pair.LidPulseLightObject = new GameObject("Hearthkeeper_LidPulseLight");
                pair.LidPulseLightObject.transform.SetParent(lidSurface.Parent, false);
                pair.LidPulseLightObject.transform.position = lidSurface.Point + lidSurface.Normal * (profile.SurfaceClearance + .04f) + lidSurface.Parent.TransformVector(profile.LidOffset);
                pair.LidPulseLight = pair.LidPulseLightObject.AddComponent<Light>(); pair.LidPulseLight.type = LightType.Point; pair.LidPulseLight.shadows = LightShadows.None; pair.LidPulseLight.renderMode = LightRenderMode.Auto; pair.LidPulseLight.color = pulseColour; pair.LidPulseLight.range = .35f; pair.LidPulseLight.intensity = 0f;
            }
            string prefab = ContainerRegistry.PrefabName(chest);
            // Diagnostics print the chosen probe methods and their chest-local hit points once per
            // prefab.
            if (ReportedProfiles.Add(prefab) && Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector))
                HearthkeeperPlugin.Log.LogInfo("Chest label surfaces [" + prefab + "]: front direction=" + profile.FrontDirection + ", front=" + frontSurface.Method + " at " + chest.transform.InverseTransformPoint(frontSurface.Point) + ", lid=" + lidSurface.Method + " at " + chest.transform.InverseTransformPoint(lidSurface.Point) + ", lid parent=" + TransformPath(chest.transform, lidSurface.Parent) + ".");
            return pair;
        }

        /// <summary>
        /// Returns the geometry hit if there is one; otherwise projects the probe centre onto the
        /// face of the mesh bounds that lies in the outward direction.
        /// </summary>
        private static ChestLabelGeometry.Surface Surface(Transform model, Vector3 center, Vector3 outward, float reach)
        {
            if (ChestLabelGeometry.TrySurface(model, center, outward, reach, out ChestLabelGeometry.Surface surface)) return surface;
            Bounds bounds = MeshBounds(model);
            Vector3 localDir = model.InverseTransformDirection(outward).normalized;
            // Support distance of the box along the direction, meaning how far the bounds reach
            // from their centre that way. Example: extents 0.5, 0.35, 0.3 and direction +z give
            // 0.3.
            float radius = Mathf.Abs(localDir.x) * bounds.extents.x + Mathf.Abs(localDir.y) * bounds.extents.y + Mathf.Abs(localDir.z) * bounds.extents.z;
            Vector3 local = model.InverseTransformPoint(center);
            // Slides the centre along the direction until its offset from the bounds centre equals
            // that distance. Example: a centre at z 0.1 with bounds centred at z 0 moves 0.2 to z
            // 0.3. The normal is the requested outward vector, not a measured one.
            return new ChestLabelGeometry.Surface { Point = model.TransformPoint(local + localDir * (radius - Vector3.Dot(local - bounds.center, localDir))), Normal = outward, Parent = model, Method = "model bounds fallback" };
        }

        /// <summary>
        /// Slash-separated names from root down to child; if child is not under root, the path runs
        /// up to the scene root.
        /// </summary>
        private static string TransformPath(Transform root, Transform child)
        {
            string path = child.name;
            while (child != root && child.parent != null) { child = child.parent; path = child.name + "/" + path; }
            return path;
        }

        /// <summary>
        /// Creates one TextMeshPro label facing along the given normal, with its rect sized in
        /// world metres.
        /// </summary>
        private static TMPro.TextMeshPro Make(Transform parent, string name, TMPro.TMP_FontAsset font, Material material, Vector3 position, Vector3 normal, Vector3 up, float width, float height, Vector3 rotation)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.SetActive(false);
            go.transform.SetParent(parent, false);
            go.transform.position = position;
            go.transform.rotation = ChestLabelGeometry.TextRotation(normal, up, rotation);
            TMPro.TextMeshPro text = go.AddComponent<TMPro.TextMeshPro>();
            text.font = font;
            text.fontSharedMaterial = material; text.fontSize = 2f; go.SetActive(true);
            text.richText = false; text.alignment = TMPro.TextAlignmentOptions.Center; text.isOrthographic = false;
            text.autoSizeTextContainer = false;
            text.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            text.overflowMode = TMPro.TextOverflowModes.Truncate;
            // Auto sizing fits the name into the fixed rect at sizes from 0.05 to 2.2; long names
            // are truncated rather than wrapped.
            text.fontSize = 2f; text.fontSizeMin = .05f; text.fontSizeMax = 2.2f; text.enableAutoSizing = true;
            text.rectTransform.pivot = new Vector2(.5f, .5f);
            text.rectTransform.sizeDelta = new Vector2(width, height); go.transform.position = position; go.transform.rotation = ChestLabelGeometry.TextRotation(normal, up, rotation);
            go.transform.localScale = Vector3.one;
            // Cancels inherited scale: local scale is reset, the world length of each axis is
            // measured, and its inverse is applied so the text's world scale is about 1. Example:
            // a parent scaled 2 gives a local 0.5. The 0.0001 floor avoids dividing by zero.
            float lossyX = go.transform.TransformVector(Vector3.right).magnitude, lossyY = go.transform.TransformVector(Vector3.up).magnitude, lossyZ = go.transform.TransformVector(Vector3.forward).magnitude;
            go.transform.localScale = new Vector3(1f / Mathf.Max(.0001f, lossyX), 1f / Mathf.Max(.0001f, lossyY), 1f / Mathf.Max(.0001f, lossyZ));
            // Vertex colour stays white so the material face colour sets the hue; Apply changes
            // only alpha.
            text.color = Color.white;
            text.renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; text.renderer.receiveShadows = false;
            return text;
        }

        /// <summary>
        /// Rises and falls as a sine over the pulse: 0 at the start, 1 halfway, 0 at the end.
        /// Example: duration 2 with 1.5 s left gives progress 0.25 and sin(0.25 pi), about 0.71.
        /// </summary>
        private static float GetPulseAmount(Container chest)
        {
            if (chest == null || !PulseEnds.TryGetValue(chest, out float end)) return 0f;
            float remaining = end - Time.unscaledTime;
            if (remaining <= 0f) { PulseEnds.Remove(chest); return 0f; }
            // Floored at 0.1 to avoid dividing by zero; if the duration setting drops below the
            // time left, progress clamps to 0 and so does the amount.
            float duration = Mathf.Max(.1f, HearthkeeperPlugin.ReceivingGlowDuration.Value);
            return Mathf.Sin((1f - Mathf.Clamp01(remaining / duration)) * Mathf.PI);
        }

        /// <summary>
        /// Shows a text only when the chest is in range, the text faces the camera and three sight
        /// lines are clear, then fades it by distance and angle.
        /// </summary>
        private static void Apply(TMPro.TextMeshPro text, string name, Container chest,
            Camera camera, float range, bool nearby)
        {
            if (text == null) return;
            Vector3 toCamera = camera.transform.position - text.transform.position;
            float distance = toCamera.magnitude;
            // The text is read from its -forward side, so facing is the cosine between that side
            // and the camera direction, with 1 meaning head-on.
            float facing = distance > .001f ? Vector3.Dot(-text.transform.forward, toCamera / distance) : 0f;
            bool visible = nearby && distance <= range && facing > .3f;
            if (visible)
            {
                text.rectTransform.GetWorldCorners(Corners);
                // Sight lines go to the centre and to points 65% of the way toward the bottom-left
                // and top-right corners, so a label partly behind cover is hidden.
                visible = ClearLine(camera.transform.position, text.transform.position)
                    && ClearLine(camera.transform.position, Vector3.Lerp(text.transform.position, Corners[0], .65f))
                    && ClearLine(camera.transform.position, Vector3.Lerp(text.transform.position, Corners[2], .65f));
            }
            text.gameObject.SetActive(visible);
            if (!visible) return;
            text.text = name;
            // Fades over the last 30% of range (at least 1 m) and as facing rises from 0.3 to 0.6.
            // Example: range 10, distance 8 and facing 0.45 give 0.67 times 0.5, about 0.33.
            float alpha = Mathf.Clamp01((range - distance) / Mathf.Max(1f, range * .3f))
                * Mathf.Clamp01((facing - .3f) / .3f);
            text.color = new Color(1f, 1f, 1f, alpha);
        }

        /// <summary>
        /// True when nothing but the local player lies between the two points.
        /// </summary>
        private static bool ClearLine(Vector3 from, Vector3 target)
        {
            Vector3 delta = target - from;
            // Stops 6 mm short of the target so a collider at the target point itself is not
            // counted; every layer is tested and triggers are ignored.
            int hitCount = Physics.RaycastNonAlloc(from, delta.normalized, Hits,
                Mathf.Max(0f, delta.magnitude - .006f), ~0,
                QueryTriggerInteraction.Ignore);
            // A full buffer may hide further hits, so it counts as blocked.
            if (hitCount == Hits.Length) return false;
            for (int i = 0; i < hitCount; i++)
            {
                Transform hit = Hits[i].collider.transform;
                // Hits on the local player or its children are ignored; with no local player, any
                // hit blocks.
                if (Player.m_localPlayer == null || hit != Player.m_localPlayer.transform
                    && !hit.IsChildOf(Player.m_localPlayer.transform)) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns the first active transform, root included, whose lowercase name contains lid or
        /// is exactly top or cover.
        /// </summary>
        private static Transform FindLid(Transform root)
        {
            foreach (Transform candidate in root.GetComponentsInChildren<Transform>(true))
            {
                string name = candidate.name.ToLowerInvariant();
                // Skips this service's own objects, since names such as Hearthkeeper_LidName would
                // otherwise match lid.
                if (candidate.gameObject.activeInHierarchy
                    && (name.Contains("lid") || name == "top" || name == "cover")
                    && !name.StartsWith("hearthkeeper")) return candidate;
            }
            return null;
        }

        /// <summary>
        /// Owns everything built for one chest; Front and Lid share Material, which is destroyed
        /// once with the pair.
        /// </summary>
        private sealed class LabelPair
        {
            internal TMPro.TextMeshPro Front;
            internal TMPro.TextMeshPro Lid;
            internal Material Material;
            internal GameObject FrontPulseLightObject;
            internal Light FrontPulseLight;
            internal GameObject LidPulseLightObject;
            internal Light LidPulseLight;

            /// <summary>
            /// The null checks let a pair be cleaned up after its objects were already destroyed
            /// along with the chest.
            /// </summary>
            internal void Destroy()
            {
                if (Front != null) Object.Destroy(Front.gameObject);
                if (Lid != null) Object.Destroy(Lid.gameObject);
                if (FrontPulseLightObject != null) Object.Destroy(FrontPulseLightObject);
                if (LidPulseLightObject != null) Object.Destroy(LidPulseLightObject);
                if (Material != null) Object.Destroy(Material);
            }
        }

        /// <summary>
        /// Union of every model mesh's bounds in root-local space; with no model mesh, a default 1
        /// x 0.7 x 0.6 box resting on the origin is returned.
        /// </summary>
        private static Bounds MeshBounds(Transform root)
        {
            Bounds bounds = new Bounds(new Vector3(0f, .35f, 0f), new Vector3(1f, .7f, .6f));
            bool first = true;
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!ChestLabelGeometry.IsModelMesh(filter)) continue;
                Bounds local = filter.sharedMesh.bounds;
                for (int c = 0; c < 8; c++)
                {
                    // Bits 0, 1 and 2 of c pick the sign on x, y and z, giving all eight corners
                    // of the mesh box.
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    // Corners pass through each mesh's own transform into root space, so rotated
                    // or offset parts are covered.
                    Vector3 point = root.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (first)
                    {
                        // The first corner replaces the default box instead of being merged into
                        // it.
                        bounds = new Bounds(point, Vector3.zero);
                        first = false;
                    }
                    else bounds.Encapsulate(point);
                }
            }
            return bounds;
        }
    }
}
