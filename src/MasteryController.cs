using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace CalvoTix
{
    /// <summary>Mastery-level progression per form: each form earns EXP while it is
    /// active - slowly over time, plus a damage-based trickle - and levels up.
    /// Levels raise the form's bonus, lower its ki drain and add ki regeneration;
    /// the base form's level adds max ki. The total of all levels gates form
    /// unlocks. The server holds EXP and levels and syncs levels through each
    /// form's mastery buff; the owner announces level-ups and unlocks.</summary>
    public class MasteryController : MonoBehaviour
    {
        /// <summary>EXP cost to go from `level` to `level + 1`. Level 1 takes 125; each
        /// subsequent level takes 75 more: 200, 275, 350, ...</summary>
        public static float ExpForNextLevel(int level) => 125f + Mathf.Max(0, level - 1) * 75f;
        /// <summary>EXP/s while the form is active.</summary>
        public const float TimeExpPerSecond = 3f;
        /// <summary>Fraction of each hit's damage granted as EXP (damage capped at the
        /// target's full health so overkill can't award it).</summary>
        public const float DamageExpFraction = 0.05f;

        /// <summary>Multiplayer EXP is scaled down: the factor is applied once per extra
        /// player, so 4 players get 0.8^3 of a solo player's EXP.</summary>
        public const float MultiplayerExpScale = 0.8f;

        private CharacterBody body;
        private FormController forms;
        private FighterSurvivor survivor;
        private MasteryData data;          // authoritative copy on the master (server)
        private int[] announcedLevels;     // client-side: levels already announced
        private int lastProgressPercent = -1;
        private int announcedTotal = -1;   // client-side: total mastery already announced

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            forms = GetComponent<FormController>();
        }

        private void Start()
        {
            var identity = GetComponent<FighterIdentity>();
            survivor = identity ? identity.Survivor : null;
            if (survivor == null) return;
            TryInitServerData();
        }

        private void TryInitServerData()
        {
            // Retried from FixedUpdate because the master may not exist yet at Start.
            if (data || !NetworkServer.active || survivor == null || !body.master) return;
            data = body.master.GetComponent<MasteryData>();
            if (!data) data = body.master.gameObject.AddComponent<MasteryData>();
            data.EnsureSize(survivor.Forms.Count);
            // Level 0 means locked; the base form must always be usable.
            if (data.levels[0] < 1) data.levels[0] = 1; // base form starts at level 1
            ServerSyncAllBuffs();
        }

        private void OnEnable()
        {
            // Subscribed only on the server; the unsubscribe runs unconditionally, which has no
            // effect when nothing was added.
            if (NetworkServer.active) GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
        }
        private void OnDisable()
        {
            GlobalEventManager.onServerDamageDealt -= OnServerDamageDealt;
        }

        /// <summary>Level of a form (synced via the form's mastery buff).</summary>
        public static int GetLevel(CharacterBody body, FormDef form)
        {
            if (!body || form == null || !form.masteryBuff) return 0;
            return body.GetBuffCount(form.masteryBuff);
        }

        public static int GetTotalMastery(CharacterBody body, System.Collections.Generic.IReadOnlyList<FormDef> forms)
        {
            int t = 0;
            if (forms == null) return 0;
            foreach (var f in forms) t += GetLevel(body, f);
            return t;
        }
        public static float GetBonusEnergyRegen(CharacterBody body, System.Collections.Generic.IReadOnlyList<FormDef> forms)
        {
            if (forms == null) return 0;
            int extra = 0;
            // Each form's first level grants no regen; only levels past 1 count.
            foreach (var f in forms) extra += Mathf.Max(0, GetLevel(body, f) - 1);
            return extra * CalvoTixPlugin.KiRegenPerMasteryLevel.Value;
        }
        /// <summary>Flat max-ki growth from the BASE form's mastery level (form index 0),
        /// per base level past 1.</summary>
        public static float GetBonusMaxEnergy(CharacterBody body, System.Collections.Generic.IReadOnlyList<FormDef> forms)
        {
            if (forms == null || forms.Count == 0) return 0;
            return Mathf.Max(0, GetLevel(body, forms[0]) - 1) * CalvoTixPlugin.MaxKiPerBaseMasteryLevel.Value;
        }
        /// <summary>Bonus multiplier for `form`, rising with each level past 1.</summary>
        public static float GetBonusMult(CharacterBody body, FormDef form)
        {
            return 1f + Mathf.Max(0, GetLevel(body, form) - 1) * CalvoTixPlugin.FormBonusPerMasteryLevel.Value;
        }
        /// <summary>Ki drain multiplier for holding `form` — mirrors GetBonusMult but goes down: higher mastery sustains longer.</summary>
        public static float GetDrainMult(CharacterBody body, FormDef form)
        {
            // Clamped at 0, so a large reduction setting can't turn drain into a gain.
            return Mathf.Max(0f, 1f - Mathf.Max(0, GetLevel(body, form) - 1) * CalvoTixPlugin.FormDrainReductionPerMasteryLevel.Value);
        }

        /// <summary>Progress toward the next level of the CURRENT form (0-1).</summary>
        public float CurrentFormProgress
        {
            // The progress buff holds whole percent, 0–100, so 0.37 means 37 buff stacks.
            get => body ? body.GetBuffCount(FighterContent.MasteryProgressBuff) / 100f : 0f;
        }

        /// <summary>Next locked form (for the form-tray preview) and the mastery still
        /// needed for it, or null when everything's unlocked.</summary>
        public FormDef GetNextLockedForm(out int levelsNeeded)
        {
            levelsNeeded = 0;
            if (survivor == null) return null;
            var forms = survivor.Forms;
            int total = GetTotalMastery(body, forms);
            var line = FormLineup.Get(survivor); // line order - preview the NEXT lockable form
            foreach (int li in line)
            {
                var f = forms[li];
                // Can be zero or negative if IsUnlocked fails for reasons other than the mastery
                // total.
                if (!f.IsUnlocked(body, total)) { levelsNeeded = f.MasteryNeeded - total; return f; }
            }
            return null;
        }

        // ------------------------------------------------------------------
        // Server side: EXP
        // ------------------------------------------------------------------

        private float ExpGainMult()
        {
            float mult = CalvoTixPlugin.MasteryExpMult.Value;
            if (CalvoTixPlugin.ScaleMasteryInMultiplayer.Value)
            {
                // With 3 players the factor is 0.8² = 0.64.
                int n = Mathf.Max(1, PlayerCharacterMasterController.instances.Count);
                mult *= Mathf.Pow(MultiplayerExpScale, n - 1); // each extra player reduces EXP
            }
            // No EXP in the bazaar unless allowed.
            if (!CalvoTixPlugin.MasteryInBazaar.Value)
            {
                var scene = SceneCatalog.mostRecentSceneDef;
                // Returning 0 drops the mass multiplier too, so no EXP is added, though AddExp
                // still runs.
                if (scene && scene.baseSceneName == "bazaar") return 0f;
            }
            return mult;
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !forms || survivor == null) return;
            TryInitServerData();
            if (!data) return;
            // No EXP while dead.
            if (!body.healthComponent || !body.healthComponent.alive) return;
            int formIndex = forms.CurrentFormIndex;
            AddExp(formIndex, TimeExpPerSecond * Time.fixedDeltaTime);
        }

        private void OnServerDamageDealt(DamageReport report)
        {
            if (!data || !forms || report == null || report.attackerBody != body) return;
            // report.victim missing: the damage itself is the cap, so the clamp leaves it
            // unchanged apart from negative values.
            if (report.victimBody == body) return; // self-damage doesn't count
            // A hit grants DamageExpFraction of its damage, capped at the victim's
            // full health so overkill can't exceed it.
            float maxHp = report.victim ? report.victim.fullCombinedHealth : report.damageDealt;
            // At 0.05, a 200-damage hit gives 10 EXP before multipliers and cost.
            AddExp(forms.CurrentFormIndex, Mathf.Clamp(report.damageDealt, 0f, maxHp) * DamageExpFraction);
        }

        private void AddExp(int formIndex, float amount)
        {
            if (formIndex < 0 || formIndex >= survivor.Forms.Count) return;
            var form = survivor.Forms[formIndex];
            // An active form is always at least level 1.
            if (data.levels[formIndex] < 1) { data.levels[formIndex] = 1; ServerSyncLevel(formIndex); }
            // Cost is floored at 0.01 so a zero or negative cost can't divide by zero or flip the
            // sign; cost 0.5 doubles the EXP.
            float cost = Mathf.Max(0.01f, form.masteryExpCost); // cost 2 = half EXP per second
            data.exp[formIndex] += amount * ExpGainMult() / cost;
            // A loop, so one large gain can pass several levels. Example: level 1 with 400 EXP
            // gives level 2 (−125) and then level 3 (−200), with 75 left over.
            while (data.exp[formIndex] >= ExpForNextLevel(data.levels[formIndex]))
            {
                data.exp[formIndex] -= ExpForNextLevel(data.levels[formIndex]);
                data.levels[formIndex]++;
                ServerSyncLevel(formIndex);
            }
            // Progress bar: synced as a buff count in percent, only when it changes.
            int pct = Mathf.FloorToInt(data.exp[formIndex] / ExpForNextLevel(data.levels[formIndex]) * 100f);
            // Cached per controller, so the buff count is only written when the whole percent
            // changes.
            if (pct != lastProgressPercent)
            {
                lastProgressPercent = pct;
                body.SetBuffCount(FighterContent.MasteryProgressBuff.buffIndex, Mathf.Clamp(pct, 0, 100));
            }
        }

        private void ServerSyncAllBuffs()
        {
            for (int i = 0; i < survivor.Forms.Count; i++) ServerSyncLevel(i);
        }

        private void ServerSyncLevel(int index)
        {
            var form = survivor.Forms[index];
            if (form.masteryBuff) body.SetBuffCount(form.masteryBuff.buffIndex, data.levels[index]);
            // Stats depend on mastery levels, so they are refreshed after every level change.
            body.RecalculateStats();
        }

        // ------------------------------------------------------------------
        // Level-up announcements (owner-side notices)
        // ------------------------------------------------------------------

        private void Update()
        {
            // Announce level-ups from synced buff state, for the local player.
            if (survivor == null || !body || !body.hasEffectiveAuthority) return;
            var forms = survivor.Forms;
            int now;
            if (announcedLevels == null)
            {
                // Initialize only once the body has real synced state.
                if (GetLevel(body, forms[0]) < 1) return;
                announcedLevels = new int[forms.Count];
                for (int i = 0; i < forms.Count; i++) announcedLevels[i] = GetLevel(body, forms[i]);
                announcedTotal = GetTotalMastery(body, forms);
            }
            else
            {
                for (int i = 0; i < forms.Count; i++)
                {
                    int lvl = GetLevel(body, forms[i]);
                    if (lvl > announcedLevels[i])
                    {
                        if (announcedLevels[i] >= 1) // 0 -> 1 is the silent first unlock
                            GetComponent<FighterHud>()?.ShowNotice($"{forms[i].displayName} Mastery Lv {lvl}!", 2.5f);
                        announcedLevels[i] = lvl;
                    }
                }
                now = GetTotalMastery(body, forms);
                if (now > announcedTotal)
                {
                    // Announce every lineup form whose mastery threshold was crossed
                    // between the last two totals.
                    foreach (var f in forms)
                    {
                        // The strict lower bound stops a threshold that was already reached from
                        // being announced again.
                        if (f.MasteryNeeded > announcedTotal && f.MasteryNeeded <= now && !f.IsBaseForm
                            && FormLineup.Contains(survivor, f.index))
                            GetComponent<FighterHud>()?.ShowNotice($"{f.displayName} Unlocked!", 3.5f);
                    }
                    announcedTotal = now;
                }
            }
        }
    }
}
