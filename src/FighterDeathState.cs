using EntityStates;
using UnityEngine;

namespace CalvoTix
{
    // Resets the animation speed before the death animation plays.
    public class FighterDeathState : GenericCharacterDeath
    {
        public override void PlayDeathAnimation(float crossfadeDuration = 0.1F)
        {
            Animator anim = GetModelAnimator();
            if (anim) anim.SetFloat("speedScale", 1f);
            // Uses its own 0.15 s crossfade whatever the caller passed.
            base.PlayDeathAnimation(0.15f);
        }
    }
}
