/*
 * Checks the death-idle patch on character animators. A helper builds a sprite whose skeleton has
 * the given animations and lets the character generate its animator. The tests drive that animator
 * with the Dead trigger and completion calls while reading track 0. A necrobinder animator whose
 * skeleton has die_idle is expected to be tracked, and an Ironclad one or one without die_idle is
 * not. The tracking must not keep a dropped animator alive.
 */
using System.Runtime.CompilerServices;
using MegaCrit.Sts2.Core.Animation;
using MegaCrit.Sts2.Core.Bindings.MegaSpine;
using MegaCrit.Sts2.Core.Models;
using MegaCrit.Sts2.Core.Models.Characters;

public class DeathIdleTests
{
    private static (CreatureAnimator Animator, SpineAnimationState Tracks) Animator(CharacterModel character, params string[] animations)
    {
        var sprite = new SpineSprite { SkeletonDataRes = new SpineSkeletonDataResource(animations) };
        return (character.GenerateAnimator(new MegaSprite(sprite)), sprite.GetAnimationState());
    }

    [Fact]
    public void Necrobinder_loops_die_idle_once_die_completes()
    {
        var (animator, tracks) = Animator(new Necrobinder(), "idle_loop", "die", "die_idle");

        animator.SetTrigger("Dead");
        Assert.Equal(("die", false), tracks.GetCurrent(0));
        // The second completion arrives while die_idle already plays and must leave that loop in
        // place.
        animator.OnAnimationCompleted();
        animator.OnAnimationCompleted();

        Assert.True(PatchNecrobinderDeathIdle.IsTracked(animator));
        Assert.Equal(("die_idle", true), tracks.GetCurrent(0));
        Assert.Equal("die_idle", animator.CurrentStateId);
    }

    // Untracked animators reach die_idle only through the chain the game built.
    [Fact]
    public void Other_characters_and_skeletons_without_die_idle_keep_the_games_chain()
    {
        foreach (var (animator, tracks) in new[] { Animator(new Necrobinder(), "idle_loop", "die"), Animator(new Ironclad(), "idle_loop", "die", "die_idle") })
        {
            animator.SetTrigger("Dead");
            animator.OnAnimationCompleted();

            Assert.False(PatchNecrobinderDeathIdle.IsTracked(animator));
            Assert.Equal(("die_idle", true), tracks.GetCurrent(0));
        }
    }

    [Fact]
    public void A_completion_outside_die_changes_nothing()
    {
        var (animator, tracks) = Animator(new Necrobinder(), "idle_loop", "die", "die_idle");

        // A completion that comes before any death must not start die_idle.
        animator.OnAnimationCompleted();

        Assert.Equal(("idle_loop", true), tracks.GetCurrent(0));
        Assert.Equal("idle_loop", animator.CurrentStateId);
    }

    [Fact]
    public void A_dropped_animator_can_be_collected()
    {
        // The animator is built in a method that is never inlined, so this frame holds no strong
        // reference to it when the collector runs.
        var dropped = Dropped();
        GC.Collect();
        // Waiting for finalizers and collecting again lets anything they released be reclaimed
        // too.
        GC.WaitForPendingFinalizers();
        GC.Collect();

        Assert.False(dropped.IsAlive);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static WeakReference Dropped() => new(Animator(new Necrobinder(), "idle_loop", "die", "die_idle").Animator);
}
