using R2API;
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    /// <summary>
    /// Bonuses for the skill and form buffs, hooked into RecalculateStatsAPI.
    /// </summary>
    internal static class FighterStats
    {
        internal static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args)
        {
            if (!body) return;

            // The shared buffs skills stack up
            int armor = body.GetBuffCount(FighterContent.SkillArmorBuff);
            // Each stack of the armour buff is worth one point of armour.
            if (armor > 0) args.armorAdd += armor;
            int slow = body.GetBuffCount(FighterContent.SkillSlowBuff);
            // Each stack of the slow buff takes away 1% move speed, e.g. 10 stacks is -10%.
            if (slow > 0) args.moveSpeedMultAdd -= slow * 0.01f;

            // Each form whose buff this body has adds its bonuses, scaled by the body's mastery of it
            foreach (FormDef form in FormDef.AllForms)
            {
                // Forms with no buff registered are skipped. More than one form buff at once means
                // their bonuses add up.
                if (!form.buffDef || !body.HasBuff(form.buffDef)) continue;
                // The mastery multiplier scales every bonus the form gives, not just damage.
                float mult = MasteryController.GetBonusMult(body, form);
                args.damageMultAdd      += form.damageBonus      * mult;
                args.armorAdd           += form.armorBonus       * mult;
                args.attackSpeedMultAdd += form.attackSpeedBonus * mult;
                args.moveSpeedMultAdd   += form.moveSpeedBonus   * mult;
                args.regenMultAdd       += form.regenBonus       * mult;
            }
        }
    }
}
