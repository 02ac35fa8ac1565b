/*
 * Checks the rest-site patch. A rest-site character for a player of the given character is added
 * to a new tree so its ready step runs. The tests then read the nodes and shader parameters set up
 * under ControlRoot. For the necrobinder, the game's sprite and its fire are hidden and replaced
 * by layers drawn in a SubViewport, which are shown through a TextureRect with its own shader and
 * moved by a sway animation. Turning the flame glow off then dims those layers.
 */
using Godot;
using MegaCrit.Sts2.Core.Entities.Players;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;
using MegaCrit.Sts2.Core.Nodes.RestSite;

public class RestSiteTests
{
    private static NRestSiteCharacter InTree(CharacterModel character)
    {
        var restSite = new NRestSiteCharacter(new Player(character));
        new SceneTree().Root.AddChild(restSite);
        return restSite;
    }

    [Fact]
    public void Necrobinder_gets_the_composite_in_place_of_its_sprite()
    {
        var restSite = InTree(new Necrobinder());

        Assert.False(restSite.GetNodeOrNull<CanvasItem>("Necro")!.Visible);
        Assert.False(restSite.GetNodeOrNull<CanvasItem>("%NecroFire")!.Visible);
        // The composite root is expected to be the first child of ControlRoot.
        var artRoot = restSite.GetNodeOrNull("ControlRoot")!.GetChild(0);
        Assert.Equal("BoobaArtRoot", artRoot.Name);
        var viewport = artRoot.GetNodeOrNull<SubViewport>("BoobaViewport")!;
        Assert.Equal(new Vector2I(723, 898), viewport.Size);
        var viewRoot = viewport.GetNodeOrNull<Control>("BoobaViewRoot")!;
        Assert.Equal(new Vector2(0.312f, 0.312f), viewRoot.Scale);
        // Canvas items draw in tree order, so the overlay and glow layers sit above the base
        // layer, and the animator comes last.
        Assert.Equal(new[] { "BoobaBaseLayer", "BoobaOverlayLayer", "BoobaGlowLayer", "BoobaOverlayAnimator" },
            Enumerable.Range(0, viewRoot.GetChildCount()).Select(i => viewRoot.GetChild(i).Name));
        Assert.Equal(1.34f, PatchNecrobinderRestSite.GetGlowMaterial(restSite)!.GetShaderParameter("glow_intensity").As<float>());
        var display = artRoot.GetNodeOrNull<TextureRect>("BoobaDisplay")!;
        // The display uses the viewport's own texture, which follows each frame the viewport
        // renders.
        Assert.Same(viewport.GetTexture(), display.Texture);
        Assert.Equal(0.35f, ((ShaderMaterial)display.Material!).GetShaderParameter("soften_amount").As<float>());
        var animator = viewRoot.GetNodeOrNull<AnimationPlayer>("BoobaOverlayAnimator")!;
        Assert.Equal("overlay_sway", animator.CurrentAnimation);
        var sway = animator.GetAnimationLibrary("")!.GetAnimation("overlay_sway")!;
        Assert.Equal((4.8f, Animation.LoopModeEnum.Linear), (sway.Length, sway.LoopMode));
        // The sway moves only the overlay layer, through its position, rotation and scale.
        Assert.Equal(new[] { "BoobaOverlayLayer:position", "BoobaOverlayLayer:rotation", "BoobaOverlayLayer:scale" },
            Enumerable.Range(0, sway.GetTrackCount()).Select(sway.TrackGetPath));
    }

    [Fact]
    public void A_second_ready_shows_the_same_composite_again()
    {
        var restSite = InTree(new Necrobinder());
        var controlRoot = restSite.GetNodeOrNull("ControlRoot")!;
        var artRoot = controlRoot.GetNodeOrNull<Control>("BoobaArtRoot")!;
        artRoot.Visible = false;

        // Called by hand to run the ready step a second time on the same node.
        restSite._Ready();

        Assert.True(artRoot.Visible);
        // The count staying at two shows that the existing root was shown again and no second root
        // was added.
        Assert.Equal(2, controlRoot.GetChildCount());
    }

    [Fact]
    public void Other_characters_keep_their_rest_site_sprite()
    {
        var restSite = InTree(new Ironclad());
        // Turning the flame glow off on another character must not touch its sprite or build
        // anything.
        restSite.HideFlameGlow();

        Assert.True(restSite.GetNodeOrNull<CanvasItem>("Necro")!.Visible);
        Assert.Null(restSite.GetNodeOrNull("ControlRoot/BoobaArtRoot"));
    }

    [Fact]
    public void Missing_textures_are_logged_and_nothing_is_added()
    {
        NRestSiteCharacter? restSite = null;
        var errors = Mod.Errors(() => Mod.WithoutFile("res://animations/rest_site/necrobinder/restsite_necrobinder_03.png",
            () => restSite = InTree(new Necrobinder())));

        Assert.Contains("[SELROVIK] Rest site patch missing booba textures", errors);
        Assert.Null(restSite!.GetNodeOrNull("ControlRoot/BoobaArtRoot"));
        // The game's sprite is hidden even though nothing replaces it.
        Assert.False(restSite.GetNodeOrNull<CanvasItem>("Necro")!.Visible);
    }

    // In the tree the values go through tweens; outside it they are set at once.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Flame_glow_off_stops_the_pulse_and_dims_the_layers(bool inTree)
    {
        var restSite = inTree ? InTree(new Necrobinder()) : new NRestSiteCharacter(new Player(new Necrobinder()));
        if (!inTree)
            restSite._Ready();

        restSite.HideFlameGlow();

        var glow = PatchNecrobinderRestSite.GetGlowMaterial(restSite)!;
        Assert.Equal(0f, glow.GetShaderParameter("pulse_amount").As<float>());
        Assert.Equal(0.7f, glow.GetShaderParameter("layer_brightness").As<float>());
        Assert.Equal(new Color(0.7f, 0.7f, 0.7f, 1f), PatchNecrobinderRestSite.GetBaseLayer(restSite).Modulate);
    }

    [Fact]
    public void Each_shader_declares_every_uniform_the_patch_sets()
    {
        var restSite = InTree(new Necrobinder());

        AssertDeclared(PatchNecrobinderRestSite.GetGlowMaterial(restSite)!,
            "glow_color", "glow_intensity", "base_strength", "pulse_amount", "layer_brightness");
        AssertDeclared((ShaderMaterial)restSite.GetNodeOrNull<TextureRect>("%BoobaDisplay")!.Material!,
            "soften_amount", "sharpen_amount", "sample_radius", "brightness");
    }

    private static void AssertDeclared(ShaderMaterial material, params string[] parameters)
    {
        Assert.Contains("shader_type canvas_item;", material.Shader!.Code);
        foreach (var parameter in parameters)
        {
            // A Nil variant means the material holds no value for that parameter.
            Assert.NotEqual(Variant.Type.Nil, material.GetShaderParameter(parameter).VariantType);
            // The name must follow a type as a whole word: "uniform float glow_intensity" matches,
            // but "uniform float glow_intensity_max" does not.
            Assert.Matches($@"uniform\s+\w+\s+{parameter}\b", material.Shader.Code);
        }
    }
}
