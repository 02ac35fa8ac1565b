/*
 * Replaces the Necrobinder rest-site sprite with a layered picture built at runtime. The _Ready
 * postfix hides the original sprite and fire, then builds Control nodes under ControlRoot. A
 * SubViewport sized to the final display holds a scaled base layer, an overlay layer swayed by a
 * looping AnimationPlayer, and a shader-driven glow layer. A TextureRect shows the viewport's
 * texture through a softening shader. The HideFlameGlow postfix finds the glow material and base
 * layer again by fixed node paths, stops the glow pulse and dims both, so the node-name constants
 * and those paths must stay in step.
 */
using Godot;
using HarmonyLib;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.RestSite;

[HarmonyPatch(typeof(NRestSiteCharacter), "_Ready")]
public static class PatchNecrobinderRestSite
{
    private const string ArtRootName = "BoobaArtRoot";
    private const string BaseLayerName = "BoobaBaseLayer";
    private const string OverlayLayerName = "BoobaOverlayLayer";
    private const string GlowLayerName = "BoobaGlowLayer";
    private const string OverlayAnimatorName = "BoobaOverlayAnimator";
    private const string SofteningShaderPath = "res://shaders/rest_site/restsite_soften.gdshader";
    private const string GlowShaderPath = "res://shaders/rest_site/restsite_glow_mask.gdshader";
    private const string ViewportName = "BoobaViewport";
    private const string ViewRootName = "BoobaViewRoot";
    private const string DisplayName = "BoobaDisplay";
    /// <summary>
    /// This is the layer_brightness the glow shader is faded to when the flame glow is hidden; it
    /// starts at 1.
    /// </summary>
    internal const float FlameOffGlowBrightness = 0.7f;
    // Tint of the base layer while the flame glow is off.
    internal static readonly Color FlameOffBaseTint = new Color(0.70f, 0.70f, 0.70f, 1f);

    // The layers are drawn at ArtScale into a viewport of the final display size, and the
    // viewport's texture is shown through the softening display.
    private static readonly Vector2 ArtOffset = new Vector2(-320.0f, -526.0f);
    /// <summary>
    /// The layers are TextureSize at this scale: 2317 x 0.312 is about 722.9 and 2877 x 0.312 about
    /// 897.6, which fills the 723 x 898 viewport.
    /// </summary>
    private static readonly Vector2 ArtScale = new Vector2(0.312f, 0.312f);
    private static readonly Vector2 TextureSize = new Vector2(2317f, 2877f);
    private static readonly Vector2 FinalDisplaySize = new Vector2(723.0f, 898.0f);
    /// <summary>
    /// This is the integer twin of FinalDisplaySize, because SubViewport.Size takes whole pixels.
    /// </summary>
    private static readonly Vector2I FinalViewportSize = new Vector2I(723, 898);

    [HarmonyPostfix]
    public static void Postfix(NRestSiteCharacter __instance)
    {
        // Other characters keep their stock rest-site visuals.
        if (__instance.Player?.Character is not Necrobinder)
            return;

        // Any exception while building nodes is logged rather than thrown back into the game's
        // _Ready, and whatever was built before it stays in place.
        try
        {
            HideOriginalVisuals(__instance);
            InjectBoobaLayers(__instance);
        }
        catch (System.Exception e)
        {
            GD.PrintErr("[SELROVIK] Rest site patch failed: " + e.Message);
        }
    }

    private static void HideOriginalVisuals(NRestSiteCharacter root)
    {
        // Hide the original rest-site sprite and its fire layer.
        foreach (var path in new[] { "Necro", "%NecroFire" })
        {
            // GetNodeOrNull lets a scene that lacks either node pass; the %NecroFire path is a
            // scene-unique name lookup.
            var node = root.GetNodeOrNull<CanvasItem>(path);
            if (node != null)
                node.Visible = false;
        }
    }

    private static void InjectBoobaLayers(NRestSiteCharacter root)
    {
        var controlRoot = root.GetNodeOrNull<Control>("ControlRoot");
        if (controlRoot == null)
            return;

        // If _Ready runs again on a node that already has the art root, the existing layers are
        // just made visible, so they are never built twice.
        var existing = controlRoot.GetNodeOrNull<Control>(ArtRootName);
        if (existing != null)
        {
            existing.Visible = true;
            return;
        }

        // Reuse lets repeated loads share the cached texture. If any of the three textures fails
        // to load, the method stops before any node is added.
        var baseTexture = ResourceLoader.Load<Texture2D>(
            "res://animations/rest_site/necrobinder/123.png",
            null,
            ResourceLoader.CacheMode.Reuse);
        var overlayTexture = ResourceLoader.Load<Texture2D>(
            "res://animations/rest_site/necrobinder/restsite_necrobinder_02.png",
            null,
            ResourceLoader.CacheMode.Reuse);
        var glowTexture = ResourceLoader.Load<Texture2D>(
            "res://animations/rest_site/necrobinder/restsite_necrobinder_03.png",
            null,
            ResourceLoader.CacheMode.Reuse);
        if (baseTexture == null || overlayTexture == null || glowTexture == null)
        {
            GD.PrintErr("[SELROVIK] Rest site patch missing booba textures");
            return;
        }

        var artRoot = new Control
        {
            Name = ArtRootName,
            Position = ArtOffset,
            Size = FinalDisplaySize,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        controlRoot.AddChild(artRoot);
        // Moving the art root to the first child draws it before, and so behind, the other
        // ControlRoot children.
        controlRoot.MoveChild(artRoot, 0);

        // Always redraws the viewport each frame, so the sway animation and the glow shader keep
        // updating; no 3D and no input are handled inside it.
        var viewport = new SubViewport
        {
            Name = ViewportName,
            TransparentBg = true,
            Disable3D = true,
            HandleInputLocally = false,
            RenderTargetUpdateMode = SubViewport.UpdateMode.Always,
            Size = FinalViewportSize
        };
        artRoot.AddChild(viewport);

        // All layers inherit ArtScale from this root, so they can keep the full texture size.
        var viewRoot = new Control
        {
            Name = ViewRootName,
            Scale = ArtScale,
            MouseFilter = Control.MouseFilterEnum.Ignore
        };
        viewport.AddChild(viewRoot);

        var baseLayer = CreateLayer(BaseLayerName, baseTexture);
        var overlayLayer = CreateLayer(OverlayLayerName, overlayTexture);
        var glowLayer = CreateGlowLayer(glowTexture);
        // Add order is draw order: base, then the swaying overlay, then the glow on top. The
        // animator is a sibling of the layers, and its track paths rely on that.
        viewRoot.AddChild(baseLayer);
        viewRoot.AddChild(overlayLayer);
        viewRoot.AddChild(glowLayer);
        viewRoot.AddChild(CreateOverlayAnimator(overlayLayer));
        // The display is what puts the viewport's rendered picture into the rest-site scene.
        artRoot.AddChild(CreateDisplay(viewport));

    }

    private static TextureRect CreateLayer(string name, Texture2D texture)
    {
        // IgnoreSize with Scale stretch makes each layer take exactly the Size given here, so all
        // the layers share the same 2317 x 2877 frame.
        return new TextureRect
        {
            Name = name,
            Texture = texture,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Size = TextureSize
        };
    }

    private static TextureRect CreateDisplay(SubViewport viewport)
    {
        var display = new TextureRect
        {
            Name = DisplayName,
            Texture = viewport.GetTexture(),
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Size = FinalDisplaySize
        };

        var shader = ResourceLoader.Load<Shader>(
            SofteningShaderPath,
            null,
            ResourceLoader.CacheMode.Reuse);
        // Without the shader the display still shows the viewport, just unsoftened.
        if (shader != null)
        {
            var material = new ShaderMaterial
            {
                Shader = shader
            };
            material.SetShaderParameter("soften_amount", 0.35f);
            material.SetShaderParameter("sharpen_amount", 0.08f);
            material.SetShaderParameter("sample_radius", 1.6f);
            material.SetShaderParameter("brightness", 1.0f);
            display.Material = material;
        }

        return display;
    }

    private static TextureRect CreateGlowLayer(Texture2D texture)
    {
        var glowLayer = new TextureRect
        {
            Name = GlowLayerName,
            Texture = texture,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.Scale,
            Size = TextureSize,
            SelfModulate = new Color(1f, 1f, 1f, 1f)
        };

        var shader = ResourceLoader.Load<Shader>(
            GlowShaderPath,
            null,
            ResourceLoader.CacheMode.Reuse);
        // pulse_amount starts at 1 here and is set to 0 by the HideFlameGlow postfix;
        // layer_brightness starts at 1 and is faded to FlameOffGlowBrightness there.
        if (shader != null)
        {
            var material = new ShaderMaterial
            {
                Shader = shader
            };
            material.SetShaderParameter("glow_color", new Color(0.72f, 1.0f, 0.46f, 0.52f));
            material.SetShaderParameter("glow_intensity", 1.34f);
            material.SetShaderParameter("base_strength", 0.28f);
            material.SetShaderParameter("pulse_amount", 1f);
            material.SetShaderParameter("layer_brightness", 1f);
            glowLayer.Material = material;
        }

        return glowLayer;
    }

    private static AnimationPlayer CreateOverlayAnimator(TextureRect overlayLayer)
    {
        var animator = new AnimationPlayer
        {
            Name = OverlayAnimatorName
        };

        // This is a 4.8 second linear loop. Every track starts and ends at the layer's rest pose,
        // so the wrap from 4.8 back to 0 has no jump.
        var animation = new Animation
        {
            Length = 4.8f,
            LoopMode = Animation.LoopModeEnum.Linear
        };

        var posTrack = animation.AddTrack(Animation.TrackType.Value);
        // The path is relative to the animator's default root, its parent viewRoot, where the
        // overlay layer is a sibling named by OverlayLayerName.
        animation.TrackSetPath(posTrack, $"{overlayLayer.Name}:position");
        animation.TrackInsertKey(posTrack, 0.0, Vector2.Zero);
        animation.TrackInsertKey(posTrack, 1.1, new Vector2(34f, -14f));
        animation.TrackInsertKey(posTrack, 2.4, new Vector2(-30f, 12f));
        animation.TrackInsertKey(posTrack, 3.5, new Vector2(19f, 6f));
        animation.TrackInsertKey(posTrack, 4.8, Vector2.Zero);

        var rotTrack = animation.AddTrack(Animation.TrackType.Value);
        animation.TrackSetPath(rotTrack, $"{overlayLayer.Name}:rotation");
        // Rotation keys are in radians, so 0.036 is about two degrees.
        animation.TrackInsertKey(rotTrack, 0.0, 0f);
        animation.TrackInsertKey(rotTrack, 1.1, 0.036f);
        animation.TrackInsertKey(rotTrack, 2.4, -0.029f);
        animation.TrackInsertKey(rotTrack, 3.5, 0.018f);
        animation.TrackInsertKey(rotTrack, 4.8, 0f);

        var scaleTrack = animation.AddTrack(Animation.TrackType.Value);
        animation.TrackSetPath(scaleTrack, $"{overlayLayer.Name}:scale");
        // Scale swings between 2.5% larger and 1.5% smaller, on the same key times as position and
        // rotation.
        animation.TrackInsertKey(scaleTrack, 0.0, Vector2.One);
        animation.TrackInsertKey(scaleTrack, 1.1, new Vector2(1.025f, 1.025f));
        animation.TrackInsertKey(scaleTrack, 2.4, new Vector2(0.985f, 0.985f));
        animation.TrackInsertKey(scaleTrack, 3.5, new Vector2(1.015f, 1.015f));
        animation.TrackInsertKey(scaleTrack, 4.8, Vector2.One);

        // The empty-named library is the default one, so the clip is addressed as plain
        // overlay_sway. Autoplay starts it once the player enters the tree and becomes ready.
        animator.AddAnimationLibrary(string.Empty, new AnimationLibrary());
        animator.GetAnimationLibrary(string.Empty).AddAnimation("overlay_sway", animation);
        animator.AssignedAnimation = "overlay_sway";
        animator.Autoplay = "overlay_sway";
        return animator;
    }

    internal static ShaderMaterial GetGlowMaterial(NRestSiteCharacter root)
    {
        // This fixed path must match ArtRootName, ViewportName, ViewRootName and GlowLayerName. A
        // null result means the art was never built, and the caller then skips its work.
        var glowLayer = root.GetNodeOrNull<TextureRect>("ControlRoot/BoobaArtRoot/BoobaViewport/BoobaViewRoot/BoobaGlowLayer");
        return glowLayer?.Material as ShaderMaterial;
    }

    internal static TextureRect GetBaseLayer(NRestSiteCharacter root)
    {
        return root.GetNodeOrNull<TextureRect>("ControlRoot/BoobaArtRoot/BoobaViewport/BoobaViewRoot/BoobaBaseLayer");
    }
}

[HarmonyPatch(typeof(NRestSiteCharacter), "HideFlameGlow")]
public static class PatchNecrobinderRestSiteHideFlameGlow
{
    [HarmonyPostfix]
    public static void Postfix(NRestSiteCharacter __instance)
    {
        if (__instance.Player?.Character is not Necrobinder)
            return;

        var material = PatchNecrobinderRestSite.GetGlowMaterial(__instance);
        if (material == null)
            return;

        // This stops the glow's pulse at once; the brightness fade follows below.
        material.SetShaderParameter("pulse_amount", 0f);

        // Tint the base layer down to its flame-off brightness.
        var baseLayer = PatchNecrobinderRestSite.GetBaseLayer(__instance);
        if (baseLayer != null)
        {
            // A tween is created only while the node is in the tree; otherwise the tint is applied
            // instantly.
            if (__instance.IsInsideTree())
                __instance.CreateTween().TweenProperty(baseLayer, "modulate", PatchNecrobinderRestSite.FlameOffBaseTint, 0.25f);
            else
                baseLayer.Modulate = PatchNecrobinderRestSite.FlameOffBaseTint;
        }

        // Fade the glow layer's layer_brightness down to the resting 0.7.
        if (__instance.IsInsideTree())
            __instance.CreateTween().TweenMethod(Callable.From((float value) => material.SetShaderParameter("layer_brightness", value)), 1f, PatchNecrobinderRestSite.FlameOffGlowBrightness, 0.25);
        else
            material.SetShaderParameter("layer_brightness", PatchNecrobinderRestSite.FlameOffGlowBrightness);
    }
}
