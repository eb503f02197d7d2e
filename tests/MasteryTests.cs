/*
 * Checks mastery from the outside, through the MasteryData on the player's master, the static
 * MasteryController helpers and the plugin settings. It covers EXP from time and from damage
 * dealt, the level cost curve, multiplayer scaling, the bazaar rule, per-level bonuses and
 * unlocks, and no EXP when dead or self-hit. Gains are measured as the change in TotalExp around a
 * timed step. Settings are reset to fixed values in finally blocks.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static CalvoTix.CalvoTixPlugin;
using static CalvoTix.MasteryController;
using static UnityEngine.StandIn;

namespace CalvoTix.Tests;

// Mastery EXP, levels, bonuses and unlocks in a run.
public class MasteryTests
{
    static FormDef Form(int index) => Host.Tenka.Forms[index];
    static MasteryData Data(CharacterBody body) => body.master.GetComponent<MasteryData>();
    static int Level(CharacterBody body, int form) => GetLevel(body, Form(form));
    static string Notice() => RoR2.StandIn.Hud.GetComponentsInChildren<Text>(true).Single(t => t.name == "Notice").text;
    /// <summary>
    /// Spawns a Commando body 2.5 m ahead and steps twice so it is in place before use.
    /// </summary>
    static CharacterBody Monster() { var m = RoR2.StandIn.SpawnMonster(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody"), new Vector3(0f, 0f, 2.5f)); Step(2); return m; }
    /// <summary>
    /// Passes when actual lies within 0.01 of expected.
    /// </summary>
    static void Near(float expected, float actual) => Assert.InRange(actual, expected - 0.01f, expected + 0.01f);
    // The base form's EXP since level 1, so a level-up (a crit can bring one) doesn't take from a gain.
    static float TotalExp(CharacterBody body) => Data(body).exp[0] + Enumerable.Range(1, Data(body).levels[0] - 1).Sum(ExpForNextLevel);
    /// <summary>
    /// At level 3 with 50 EXP, TotalExp is 50 + 125 + 200 = 375, which adds ExpForNextLevel(1) and
    /// ExpForNextLevel(2) from the table checked below.
    /// </summary>
    static float Gain(CharacterBody body, float seconds) { float exp = TotalExp(body); StepSeconds(seconds); return TotalExp(body) - exp; }
    static void Hit(CharacterBody victim, CharacterBody attacker, float damage) =>
        victim.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = damage, position = victim.corePosition });
    /// <summary>
    /// Unlike the HUD tests' Tap, no steps follow the release.
    /// </summary>
    static void Tap(KeyCode key) { Press(key); Step(2); Release(key); }

    [Fact]
    public void FormsGainMasteryFromTimeAndHitsLevelUpAndUnlockTheLockedForm()
    {
        Host.Start();
        MasteryExpMult.Value = 10f;
        CharacterBody body = null; float dealt = 0f;
        // Sums the damage this fighter deals, each hit capped at the victim's full combined
        // health, to predict the damage share of the EXP gain.
        System.Action<DamageReport> count = r => { if (r.attackerBody == body) dealt += Mathf.Min(r.damageDealt, r.victim.fullCombinedHealth); };
        GlobalEventManager.onServerDamageDealt += count;
        try
        {
            body = Host.StartRun();
            var energy = body.GetComponent<EnergyController>();
            // 3 EXP a second × the multiplier of 10 × 2 s = 60.
            Near(2f * 3f * 10f, Gain(body, 2f));
            // Progress is EXP over the 125 needed, floored to hundredths, so 60 EXP reads as 0.48.
            Assert.Equal(Mathf.FloorToInt(Data(body).exp[0] / 125f * 100f) / 100f, body.GetComponent<MasteryController>().CurrentFormProgress);

            Monster(); Press(KeyCode.Mouse0);
            float gain = Gain(body, 1f); Release(KeyCode.Mouse0);
            Assert.True(dealt > 0f);
            // One second gives 30 EXP from time; 40 damage dealt would add 40 × 0.05 × 10 = 20,
            // for a total of 50.
            Near(30f + dealt * 0.05f * 10f, gain);

            StepSeconds(1.5f);
            Assert.Equal(2, Level(body, 0));
            Assert.Equal("Base Form Mastery Lv 2!", Notice());
            Assert.Equal(120f, energy.Max);
            Assert.InRange(energy.GetRegenPerSecond(), 1.099f, 1.101f);

            Tap(KeyCode.F); StepSeconds(4f);
            Assert.Equal(Form(1), body.GetComponent<FormController>().CurrentForm);
            Assert.Equal(1, Level(body, 1));
            // Base level 2 meets the level the next locked form needs, so Super Tenka 2 unlocks
            // and a second tap of F moves to it.
            Assert.Equal("Super Tenka 2 Unlocked!", Notice());
            Tap(KeyCode.F); StepSeconds(1f);
            Assert.Equal(Form(2), body.GetComponent<FormController>().CurrentForm);
        }
        finally { GlobalEventManager.onServerDamageDealt -= count; Release(KeyCode.Mouse0); MasteryExpMult.Value = 1f; }
    }

    [Fact]
    public void LevelsCostMoreEachTimeAndOneCappedHitCanPassSeveral()
    {
        Assert.Equal(new[] { 125f, 125f, 200f, 275f }, new[] { 0, 1, 2, 3 }.Select(ExpForNextLevel));
        CharacterBody body = Host.StartRun(), monster = Monster();
        monster.healthComponent.AddBarrier(monster.healthComponent.fullBarrier);
        float exp = Data(body).exp[0];
        MasteryExpMult.Value = 100f;
        try { Hit(monster, body, 10000f); }
        finally { MasteryExpMult.Value = 1f; }
        // 5 % of the victim's full health (not of health and barrier), × 100: 125 to level 2, 200 to level 3.
        Assert.Equal(3, Level(body, 0));
        // For a victim with 110 combined health, 110 × 0.05 × 100 = 550 EXP. Less the 325 spent on
        // levels 2 and 3, that leaves 225, short of the 275 needed for level 4.
        Near(exp + monster.healthComponent.fullCombinedHealth * 0.05f * 100f - 325f, Data(body).exp[0]);
    }

    [Fact]
    public void ExtraPlayersScaleExpDownAndTheBazaarGivesNoneUnlessAllowed()
    {
        try
        {
            CharacterBody body = Host.StartRun();
            MasteryData data = Data(body);
            Near(3f, Gain(body, 1f));
            RoR2.StandIn.AddPlayer(Host.Tenka.BodyPrefab, new Vector3(3f, 0f, 0f));
            RoR2.StandIn.AddPlayer(Host.Tenka.BodyPrefab, new Vector3(-3f, 0f, 0f));
            // With three players in the run, the rate falls to 64 %.
            Near(3f * 0.64f, Gain(body, 1f));
            ScaleMasteryInMultiplayer.Value = false;
            Near(3f, Gain(body, 1f));

            data.levels[0] = 2;
            body = RoR2.StandIn.NextStage("bazaar");
            Step(2);
            // The same MasteryData object survives the stage change, so the hand-set level 2
            // carries over.
            Assert.Same(data, Data(body));
            Assert.Equal(2, Level(body, 0));
            Assert.Equal(0f, Gain(body, 1f));
            MasteryInBazaar.Value = true;
            Near(3f, Gain(body, 1f));
        }
        finally { ScaleMasteryInMultiplayer.Value = true; MasteryInBazaar.Value = false; }
    }

    [Fact]
    public void LevelsPastTheFirstRaiseBonusLowerDrainAddKiAndOpenLockedForms()
    {
        CharacterBody body = Host.StartRun();
        var mastery = body.GetComponent<MasteryController>();
        Assert.Same(Form(2), mastery.GetNextLockedForm(out int needed));
        Assert.Equal(2, needed);
        body.SetBuffCount(Form(0).masteryBuff.buffIndex, 3);
        body.SetBuffCount(Form(1).masteryBuff.buffIndex, 4);
        StepSeconds(0.1f);
        Near(1.06f, GetBonusMult(body, Form(1)));
        // Form level 4 with the default reduction of 0.05 gives a drain of 1 − 3 × 0.05 = 0.85.
        Near(0.85f, GetDrainMult(body, Form(1)));
        Near(0.5f, GetBonusEnergyRegen(body, Host.Tenka.Forms));
        Assert.Equal(40f, GetBonusMaxEnergy(body, Host.Tenka.Forms));
        // Base level 3 is past the 2 needed, so no form is left locked.
        Assert.Null(mastery.GetNextLockedForm(out _));
        FormDrainReductionPerMasteryLevel.Value = 0.5f;
        // At 0.5 per level the result would be 1 − 1.5; it is held at 0.
        try { Assert.Equal(0f, GetDrainMult(body, Form(1))); }
        finally { FormDrainReductionPerMasteryLevel.Value = 0.05f; }

        body.SetBuffCount(Form(0).masteryBuff.buffIndex, 1);
        body.SetBuffCount(Form(1).masteryBuff.buffIndex, 0);
        FormsNeedMastery.Value = false;
        // With FormsNeedMastery off, no form is locked even at base level 1.
        try { Assert.Null(mastery.GetNextLockedForm(out _)); }
        finally { FormsNeedMastery.Value = true; }
    }

    [Fact]
    public void NoExpWhileDeadOrFromSelfDamage()
    {
        CharacterBody body = Host.StartRun(), monster = Monster();
        float exp = Data(body).exp[0];
        Hit(body, body, 50f);
        Hit(body, monster, 20f);
        // Neither self-damage nor being hit by a monster adds EXP.
        Assert.Equal(exp, Data(body).exp[0]);
        Hit(body, monster, 10000f);
        Assert.False(body.healthComponent.alive);
        // While dead, a second of time adds no EXP.
        Assert.Equal(0f, Gain(body, 1f));
    }
}
