/*
 * Places world-space name text on the front and lid of registered chests that have a custom name,
 * and drives a short point-light glow on chests flagged by Pulse. Update runs at most every 0.15
 * seconds of unscaled time: it first drops labels whose chest is gone or has neither a custom name
 * nor an active glow, then walks the container registry, building labels for chests that are near
 * or glowing and refreshing colours, light intensities and per-text visibility. Create copies the
 * font material, probes the model for front and lid surfaces with bounds fallbacks, and spawns
 * text and lights under the chest. Labels and PulseEnds are shared static state keyed by
 * container, and Clear tears all of it down.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
namespace Hearthkeeper
{
internal static class ChestLabelService {
    /// <summary>
    /// Everything spawned for one chest; the material is a per-chest copy used by both texts, so
    /// Destroy removes it along with the text and light objects.
    /// </summary>
    private sealed class LabelPair { internal TextMeshPro Front;internal TextMeshPro Lid;internal Material Material;internal GameObject FrontPulseLightObject;internal Light FrontPulseLight;internal GameObject LidPulseLightObject;internal Light LidPulseLight;
        internal void Destroy(){if(Front!=null)Object.Destroy(Front.gameObject);if(Lid!=null)Object.Destroy(Lid.gameObject);if(FrontPulseLightObject!=null)Object.Destroy(FrontPulseLightObject);if(LidPulseLightObject!=null)Object.Destroy(LidPulseLightObject);if(Material!=null)Object.Destroy(Material);}}
    /// <summary>
    /// An entry exists only after Create and is removed once its chest is destroyed or has neither
    /// a custom name nor an active glow.
    /// </summary>
    private static readonly Dictionary<Container,LabelPair> Labels=new();
    /// <summary>
    /// Unscaled time at which each chest's glow ends; Pulse sets it and GetPulseAmount drops
    /// entries that have expired.
    /// </summary>
    private static readonly Dictionary<Container,float> PulseEnds=new();
    /// <summary>
    /// HashSet.Add makes the surface log fire at most once per prefab name. Hits is a shared
    /// 32-slot raycast buffer, and ClearLine treats a full buffer as blocked.
    /// </summary>
    private static readonly HashSet<string> ReportedProfiles=new();private static readonly RaycastHit[] Hits=new RaycastHit[32];
    /// <summary>
    /// Unscaled time before which Update returns at once.
    /// </summary>
    private static float _next;
    /// <summary>
    /// Audition colour wins; otherwise the chest's own palette key if its settings enable an
    /// override, else the fixed mist-blue key.
    /// </summary>
    private static Color ResolveLabelColour(Container chest)
    {
        if(Squirrel.ColourAuditionActive)return Squirrel.ColourAuditionColour;
        var settings=ContainerRegistry.GetSettings(chest);
        return settings!=null&&settings.ColourOverride?ColourPaletteOptions.Resolve(settings.ColourKey):ColourPaletteOptions.Resolve("hearthkeeper_mist_blue");
    }
    private static Color ResolvePulseColour(Container chest)
    {
        // Why: colour audition is deliberately temporary and chest-only. When
        // it ends these values revert to the existing inventory Settings
        // Option through this same resolver, so no stale audition colour can
        // escape into UI or other Hearthkeeper systems.
        if(Squirrel.ColourAuditionActive)return Squirrel.ColourAuditionColour;
        return ColourPaletteOptions.Resolve(HearthkeeperPlugin.ReceivingGlowColourChoice.Value);
    }
    /// <summary>
    /// Unity objects are destroyed before both maps are emptied; ReportedProfiles is left as it is.
    /// </summary>
    internal static void Clear(){foreach(var l in Labels.Values)l.Destroy();Labels.Clear();PulseEnds.Clear();}
    /// <summary>
    /// A second call while a glow runs restarts the window rather than stacking it; with duration 2
    /// at time 10 the glow ends at 12.
    /// </summary>
    internal static void Pulse(Container container){if(container==null)return;PulseEnds[container]=Time.unscaledTime+HearthkeeperPlugin.ReceivingGlowDuration.Value;}
    internal static void Update()
    {
        // When disabled or with no local player, labels are destroyed outright rather than hidden.
        if(!HearthkeeperPlugin.Enabled.Value||!HearthkeeperPlugin.ChestNameLabelsEnabled.Value||Player.m_localPlayer==null){if(Labels.Count>0)Clear();return;}
        // Unscaled time keeps the throttle running whatever the time scale.
        if(Time.unscaledTime<_next)return;_next=Time.unscaledTime+0.15f;
        // Without a camera or the inventory container-name font nothing is updated, though the
        // throttle has already advanced.
        var camera=Camera.main;var font=InventoryGui.instance!=null?InventoryGui.instance.m_containerName.font:null;if(camera==null||font==null)return;
        // Iterates over a copy because entries are removed inside the loop.
        foreach(var chest in new List<Container>(Labels.Keys))
        {
            // A destroyed chest passes Unity's overloaded null check, so its objects are destroyed
            // and its entry dropped.
            if(chest==null){Labels[chest].Destroy();Labels.Remove(chest);continue;}bool hasCustom=!string.IsNullOrEmpty(ContainerNameService.GetCustomName(chest));
            // A nameless chest keeps its pair only while its glow is still running.
            bool pulsing=PulseEnds.TryGetValue(chest,out var until)&&until>Time.unscaledTime;if(!hasCustom&&!pulsing){Labels[chest].Destroy();Labels.Remove(chest);PulseEnds.Remove(chest);}
        }
        // Range never drops below one metre.
        float range=Mathf.Max(1f,HearthkeeperPlugin.ChestNameLabelRange.Value);
        foreach(var chest in ContainerRegistry.All())
        {
            if(chest==null)continue;string customName=ContainerNameService.GetCustomName(chest);bool hasCustom=!string.IsNullOrEmpty(customName);
            // Distance is measured from the camera, not the player.
            bool near=Vector3.Distance(camera.transform.position,chest.transform.position)<=range;
            // A new pair is built only when the chest is near or glowing, not in use, and not
            // while m_closed exists but is inactive in the hierarchy.
            if(!Labels.TryGetValue(chest,out var pair)){bool pulsing=PulseEnds.TryGetValue(chest,out var until)&&until>Time.unscaledTime;if((!near&&!pulsing)||chest.IsInUse()||(chest.m_closed!=null&&!chest.m_closed.activeInHierarchy))continue;pair=Create(chest,font);Labels[chest]=pair;}
            // Glow curve scaled by the configured intensity, with negative settings treated as
            // zero.
            float pulse=GetPulseAmount(chest)*Mathf.Max(0f,HearthkeeperPlugin.ReceivingGlowIntensity.Value);
            Color labelColour=ResolveLabelColour(chest);
            Color pulseColour=ResolvePulseColour(chest);
            // Colours are reapplied every tick, so audition or setting changes appear without
            // rebuilding the pair.
            if(pair.Material!=null){if(pair.Material.HasProperty("_FaceColor"))pair.Material.SetColor("_FaceColor",labelColour);if(pair.Material.HasProperty("_GlowColor"))pair.Material.SetColor("_GlowColor",new Color(labelColour.r,labelColour.g,labelColour.b,0.35f));}
            if(pair.FrontPulseLight!=null){pair.FrontPulseLight.color=pulseColour;pair.FrontPulseLight.intensity=pulse;}if(pair.LidPulseLight!=null){pair.LidPulseLight.color=pulseColour;pair.LidPulseLight.intensity=pulse;}
            // With no custom name the pair serves only the lights, and both texts are hidden.
            if(hasCustom){Apply(pair.Front,customName,chest,camera,range,near);Apply(pair.Lid,customName,chest,camera,range,near);}
            else{if(pair.Front!=null)pair.Front.gameObject.SetActive(false);if(pair.Lid!=null)pair.Lid.gameObject.SetActive(false);}
        }
    }
    private static LabelPair Create(Container chest, TMP_FontAsset font)
    {
        Color colour=ResolveLabelColour(chest);
        Color pulseColour=ResolvePulseColour(chest);
        // Bounds are in chest-local space; the profile is chosen by prefab name.
        var bounds=MeshBounds(chest.transform);var profile=ChestLabelProfiles.Get(ContainerRegistry.PrefabName(chest));
        // A copied material keeps per-chest colour changes off the font's shared material.
        var pair=new LabelPair{Material=new Material(font.material)};pair.Material.name="Hearthkeeper_ChestInscription";
        var shader=Shader.Find("TextMeshPro/Distance Field");if(shader!=null)pair.Material.shader=shader;
        // LessEqual depth testing and back-face culling let chest geometry hide the text and keep
        // it from showing from behind.
        if(pair.Material.HasProperty("_ZTestMode"))pair.Material.SetFloat("_ZTestMode",(float)UnityEngine.Rendering.CompareFunction.LessEqual);
        if(pair.Material.HasProperty("_CullMode"))pair.Material.SetFloat("_CullMode",(float)UnityEngine.Rendering.CullMode.Back);
        if(pair.Material.HasProperty("_FaceColor"))pair.Material.SetColor("_FaceColor",colour);
        if(pair.Material.HasProperty("_GlowColor")){pair.Material.EnableKeyword("GLOW_ON");pair.Material.SetColor("_GlowColor",new Color(colour.r,colour.g,colour.b,0.35f));pair.Material.SetFloat("_GlowPower",0.15f);pair.Material.SetFloat("_GlowOuter",0.04f);}
        float scale=HearthkeeperPlugin.ChestNameLabelSize.Value;
        // With bounds width 1.0, WidthFraction 0.6 and size 1.5: 0.6 stays inside the 0.2 to 1.2
        // clamp, giving 0.9 metres.
        float width=Mathf.Clamp(bounds.size.x*profile.WidthFraction,0.2f,1.2f)*scale;
        float height=profile.HeightMetres*scale;
        Vector3 frontDirection=chest.transform.TransformDirection(profile.FrontDirection.normalized);
        // A zero profile direction normalizes to zero, which this length test catches.
        if(frontDirection.sqrMagnitude<0.5f)frontDirection=-chest.transform.forward;
        // Probe distance long enough to cross the whole scaled model, plus one metre.
        float reach=bounds.size.magnitude*chest.transform.lossyScale.magnitude+1f;
        var frontCenter=chest.transform.TransformPoint(ChestLabelGeometry.FrontPoint(bounds,profile));
        var frontSurface=Surface(chest.transform,frontCenter,frontDirection,reach);
        pair.Front=Make(chest.transform,"Hearthkeeper_FrontName",font,pair.Material,frontSurface.Point+frontSurface.Normal*profile.SurfaceClearance+chest.transform.TransformVector(profile.FrontOffset),frontSurface.Normal,chest.transform.up,width,height,profile.FrontRotation);
        if(pair.Front!=null)
        {
            pair.FrontPulseLightObject=new GameObject("Hearthkeeper_FrontPulseLight");pair.FrontPulseLightObject.transform.SetParent(chest.transform,false);
            // The light sits 0.08 m further out than the text and starts dark; Update sets its
            // intensity.
            pair.FrontPulseLightObject.transform.position=frontSurface.Point+frontSurface.Normal*(profile.SurfaceClearance+0.08f)+chest.transform.TransformVector(profile.FrontOffset);pair.FrontPulseLight=pair.FrontPulseLightObject.AddComponent<Light>();
            pair.FrontPulseLight.type=LightType.Point;pair.FrontPulseLight.shadows=LightShadows.None;pair.FrontPulseLight.renderMode=LightRenderMode.Auto;pair.FrontPulseLight.color=pulseColour;pair.FrontPulseLight.range=0.55f;pair.FrontPulseLight.intensity=0f;
        }
        var lidCenter=chest.transform.TransformPoint(ChestLabelGeometry.LidPoint(bounds,profile));
        // An empty profile lid path falls back to a search by name.
        Transform lid=string.IsNullOrEmpty(profile.LidPath)?FindLid(chest.transform):chest.transform.Find(profile.LidPath);
        // Order of attempts: the lid transform, then m_closed or the chest itself, then the bounds
        // fallback in Surface.
        if(lid==null||!ChestLabelGeometry.TrySurface(lid,lidCenter,chest.transform.up,reach,out var lidSurface))
        {
            var fallbackTransform=chest.m_closed!=null?chest.m_closed.transform:chest.transform;
            if(!ChestLabelGeometry.TrySurface(fallbackTransform,lidCenter,chest.transform.up,reach,out lidSurface))
                lidSurface=Surface(chest.transform,lidCenter,chest.transform.up,reach);
        }
        // Why: project the reversed front direction onto the lid surface so
        // the lid text reads upright, unmirrored, when seen from the front.
        var lidUp=Vector3.ProjectOnPlane(-frontDirection,lidSurface.Normal).normalized;
        // If the front direction is parallel to the lid normal the projection collapses to zero,
        // so the chest's forward axis is used instead.
        if(lidUp.sqrMagnitude<0.5f)lidUp=Vector3.ProjectOnPlane(chest.transform.forward,lidSurface.Normal).normalized;
        // The lid text is parented to the transform whose surface was hit, so it follows that
        // transform when it moves.
        pair.Lid=Make(lidSurface.Parent,"Hearthkeeper_LidName",font,pair.Material,lidSurface.Point+lidSurface.Normal*profile.SurfaceClearance+lidSurface.Parent.TransformVector(profile.LidOffset),lidSurface.Normal,lidUp,width,height,profile.LidRotation);
        if(pair.Lid!=null)
        {
            pair.LidPulseLightObject=new GameObject("Hearthkeeper_LidPulseLight");pair.LidPulseLightObject.transform.SetParent(lidSurface.Parent,false);
            // The lid light sits 0.04 m past the clearance with a 0.35 m range, and also starts
            // dark.
            pair.LidPulseLightObject.transform.position=lidSurface.Point+lidSurface.Normal*(profile.SurfaceClearance+0.04f)+lidSurface.Parent.TransformVector(profile.LidOffset);pair.LidPulseLight=pair.LidPulseLightObject.AddComponent<Light>();
            pair.LidPulseLight.type=LightType.Point;pair.LidPulseLight.shadows=LightShadows.None;pair.LidPulseLight.renderMode=LightRenderMode.Auto;pair.LidPulseLight.color=pulseColour;pair.LidPulseLight.range=0.35f;pair.LidPulseLight.intensity=0f;
        }
        string prefabName=ContainerRegistry.PrefabName(chest);
        // The prefab is marked as seen even while diagnostics are off, so turning them on later
        // skips prefabs already built.
        if(ReportedProfiles.Add(prefabName)&&Squirrel.DiagnosticsEnabled(HearthkeeperPlugin.DiagnosticVisualInspector))
            HearthkeeperPlugin.Log.LogInfo("Chest label surfaces ["+prefabName+"]: front direction="+profile.FrontDirection+", front="+frontSurface.Method+" at "+chest.transform.InverseTransformPoint(frontSurface.Point)+", lid="+lidSurface.Method+" at "+chest.transform.InverseTransformPoint(lidSurface.Point)+", lid parent="+TransformPath(chest.transform,lidSurface.Parent)+".");
        return pair;
    }
    // Why: the highest front vertex belongs to the lid/peak on the native model and its top point lies above the lid plane on many convex chests.
    // Use the actual front face centre and outward normal so the text sits on the physical seam/front panel.
    private static ChestLabelGeometry.Surface Surface(Transform model, Vector3 center, Vector3 outward, float reach)
    {
        // When the probe fails, the chest-local bounds box stands in for the model.
        if(ChestLabelGeometry.TrySurface(model,center,outward,reach,out var surface))return surface;
        var bounds=MeshBounds(model);
        var localNormal=model.InverseTransformDirection(outward).normalized;
        // Half-size of the box measured along the normal; for local normal (0,0,1) and z extent
        // 0.3 this is 0.3.
        float extent=Mathf.Abs(localNormal.x)*bounds.extents.x+Mathf.Abs(localNormal.y)*bounds.extents.y+Mathf.Abs(localNormal.z)*bounds.extents.z;
        var localCenter=model.InverseTransformPoint(center);
        // Slides the centre along the normal onto the box face: centre z 0.1 with box centre z 0
        // gives 0.1 + (0.3 − 0.1) = 0.3.
        var localPoint=localCenter+localNormal*(extent-Vector3.Dot(localCenter-bounds.center,localNormal));
        return new ChestLabelGeometry.Surface{Point=model.TransformPoint(localPoint),Normal=outward,Parent=model,Method="model bounds fallback"};
    }
    private static string TransformPath(Transform root, Transform child)
    {
        // Builds a slash-joined path from child up to root, or to the scene root if child is not
        // under root.
        string path=child.name;while(child!=root&&child.parent!=null){child=child.parent;path=child.name+"/"+path;}return path;
    }
    private static TextMeshPro Make(Transform parent,string name,TMP_FontAsset font,Material material,Vector3 position,Vector3 normal,Vector3 up,float width,float height,Vector3 rotation)
    {
        var obj=new GameObject(name,typeof(RectTransform));
        // The object stays inactive while it is parented and posed.
        obj.SetActive(false);
        obj.transform.SetParent(parent,false);obj.transform.position=position;obj.transform.rotation=ChestLabelGeometry.TextRotation(normal,up,rotation);
        var text=obj.AddComponent<TextMeshPro>();text.font=font;text.fontSharedMaterial=material;text.fontSize=2f;obj.SetActive(true);
        text.richText=false;text.alignment=TextAlignmentOptions.Center;text.isOrthographic=false;text.autoSizeTextContainer=false;
        // Auto-sizing fits one unwrapped line into the rect at 0.05 to 2.2, truncating beyond
        // that.
        text.textWrappingMode=TextWrappingModes.NoWrap;text.overflowMode=TextOverflowModes.Truncate;text.fontSize=2f;text.fontSizeMin=0.05f;text.fontSizeMax=2.2f;text.enableAutoSizing=true;
        text.rectTransform.pivot=new Vector2(0.5f,0.5f);
        text.rectTransform.sizeDelta=new Vector2(width,height);obj.transform.position=position;obj.transform.rotation=ChestLabelGeometry.TextRotation(normal,up,rotation);
        // Reset to unit scale so the measured axes reflect only the parent's
        // world scale.
        obj.transform.localScale=Vector3.one;
        // Cancel the parent's world scale on each axis so the requested
        // width and height are in world metres.
        float lossyX=obj.transform.TransformVector(Vector3.right).magnitude;
        float lossyY=obj.transform.TransformVector(Vector3.up).magnitude;
        float lossyZ=obj.transform.TransformVector(Vector3.forward).magnitude;
        // A parent with world scale 2 gives local scale 0.5; the 0.0001 floor avoids division by
        // zero.
        obj.transform.localScale=new Vector3(1f/Mathf.Max(0.0001f,lossyX),1f/Mathf.Max(0.0001f,lossyY),1f/Mathf.Max(0.0001f,lossyZ));
        // White base colour; Apply replaces it with the faded alpha.
        text.color=Color.white;
        text.renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;text.renderer.receiveShadows=false;
        return text;
    }
    private static float GetPulseAmount(Container chest)
    {
        if(chest==null||!PulseEnds.TryGetValue(chest,out var end))return 0f;
        float remaining=end-Time.unscaledTime;if(remaining<=0f){PulseEnds.Remove(chest);return 0f;}
        float duration=Mathf.Max(0.1f,HearthkeeperPlugin.ReceivingGlowDuration.Value);
        // Sine hump over the glow: 0 at start, 1 at the midpoint, 0 at the end. With duration 2
        // and 1 second left, sin(0.5π) = 1.
        return Mathf.Sin((1f-Mathf.Clamp01(remaining/duration))*Mathf.PI);
    }
    private static void Apply(TextMeshPro text, string name, Container chest, Camera camera, float range, bool nearby)
    {
        if(text==null)return;var d=camera.transform.position-text.transform.position;float dist=d.magnitude;
        // Text faces along −forward, so it is visible only within about 72 degrees of head-on (dot
        // above 0.3).
        float dot=dist>0.001f?Vector3.Dot(-text.transform.forward,d/dist):0f;bool visible=nearby&&dist<=range&&dot>0.3f;
        // Three rays, to the centre and to points 65% of the way toward the bottom-left and
        // top-right corners, must all be unobstructed.
        if(visible){text.rectTransform.GetWorldCorners(Corners);visible=ClearLine(camera.transform.position,text.transform.position)&&ClearLine(camera.transform.position,Vector3.Lerp(text.transform.position,Corners[0],0.65f))&&ClearLine(camera.transform.position,Vector3.Lerp(text.transform.position,Corners[2],0.65f));}
        text.gameObject.SetActive(visible);if(!visible)return;
        // Fades over the last 30% of range (at least 1 m) and over dot 0.3 to 0.6. With range 10,
        // distance 8.5 and dot 0.45: 0.5 × 0.5 = 0.25 alpha.
        text.text=name;float alpha=Mathf.Clamp01((range-dist)/Mathf.Max(1f,range*0.3f))*Mathf.Clamp01((dot-0.3f)/0.3f);text.color=new Color(1f,1f,1f,alpha);
    }
    /// <summary>
    /// Shared scratch buffer for GetWorldCorners.
    /// </summary>
    private static readonly Vector3[] Corners=new Vector3[4];
    // Why: a label must never show through a nearby wall. Only the local
    // player's own colliders are ignored; triggers never block the view.
    private static bool ClearLine(Vector3 from,Vector3 target)
    {
        // Casts against all layers and stops 0.006 m short, so a hit exactly at the target does
        // not count.
        var path=target-from;int hits=Physics.RaycastNonAlloc(from,path.normalized,Hits,Mathf.Max(0f,path.magnitude-0.006f),~0,QueryTriggerInteraction.Ignore);
        // A full buffer may hide further hits, so it counts as blocked; with no local player, any
        // hit blocks.
        if(hits==Hits.Length)return false;for(int i=0;i<hits;i++){var hit=Hits[i].collider.transform;if(Player.m_localPlayer==null||(hit!=Player.m_localPlayer.transform&&!hit.IsChildOf(Player.m_localPlayer.transform)))return false;}return true;
    }
    private static Transform FindLid(Transform root)
    {
        // Returns the first active transform, the root included, whose name contains "lid" or is
        // exactly "top" or "cover", skipping objects named with the hearthkeeper prefix.
        foreach(var child in root.GetComponentsInChildren<Transform>(true)){string n=child.name.ToLowerInvariant();if(child.gameObject.activeInHierarchy&&(n.Contains("lid")||n=="top"||n=="cover")&&!n.StartsWith("hearthkeeper"))return child;}return null;
    }
    /// <summary>
    /// Chest-local bounds built from the corners of each model mesh's own bounds.
    /// </summary>
    private static Bounds MeshBounds(Transform root)
    {
        // Only meshes accepted as part of the chest model contribute, while
        // the default box is kept if a model has no matching mesh.
        var bounds=new Bounds(new Vector3(0f,0.35f,0f),new Vector3(1f,0.7f,0.6f));bool has=false;
        foreach(var filter in root.GetComponentsInChildren<MeshFilter>(true))
        {
            if(!ChestLabelGeometry.IsModelMesh(filter))continue;
            var meshBounds=filter.sharedMesh.bounds;
            // Eight corners are enough for mesh-local chest bounds and avoid
            // stalling the initial placard/placement pass on large vertices.
            for(int i=0;i<8;i++)
            {
                // Bits 0, 1 and 2 of i pick the sign on x, y and z; i = 5 gives (+, −, +).
                Vector3 unscaled=meshBounds.center+Vector3.Scale(meshBounds.extents,new Vector3((i&1)==0?-1:1,(i&2)==0?-1:1,(i&4)==0?-1:1));
                Vector3 p=root.InverseTransformPoint(filter.transform.TransformPoint(unscaled));
                // The first corner resets the bounds to a point, discarding the default box.
                if(!has){bounds=new Bounds(p,Vector3.zero);has=true;}else bounds.Encapsulate(p);
            }
        }
        return bounds;
    }
}
}
