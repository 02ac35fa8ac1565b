/// <summary>
/// Checks that the patches in the mod's assembly hit exactly these nine methods, each named as type
/// dot method. Both lists are sorted, so order is ignored, but any extra or missing patch fails.
/// </summary>
public class LoadTests
{
    [Fact]
    public void PatchAll_patches_the_nine_methods_the_patch_classes_name()
    {
        var patched = Mod.Harmony.GetPatchedMethods().Select(method => $"{method.DeclaringType!.Name}.{method.Name}").Order();
        Assert.Equal(new[]
        {
            "CharacterModel.CreateVisuals", "CharacterModel.GenerateAnimator", "CreatureAnimator.OnAnimationCompleted",
            "NCombatRoom.SetUpBackground", "NCombatSceneContainer._Ready", "NCombatSceneContainer.OnWindowChange",
            "NMerchantCharacter._Ready", "NRestSiteCharacter._Ready", "NRestSiteCharacter.HideFlameGlow"
        }.Order(), patched);
    }
}
