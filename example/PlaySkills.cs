// The play-through's skills: a monster in front, then a melee hit, a beam and a Ki charge from the skill buttons.
using CalvoTix;
using RoR2;
using UnityEngine;
using Keys = RoR2.PlayerCharacterMasterController;

namespace CalvoTixExample
{
    public static partial class Program
    {
        /// <summary>
        /// Spawns a Lemurian 5 m ahead of the feet, aims forward and prints the tracked target. It
        /// then uses three skills by holding their keys, printing the Lemurian's health and Ki
        /// after each.
        /// </summary>
        static partial void PlaySkills(CharacterBody body)
        {
            var energy = body.GetComponent<EnergyController>();
            var lemurian = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/LemurianBody");
            HealthComponent monster = RoR2.StandIn.SpawnMonster(lemurian, body.footPosition + Vector3.forward * 5f).healthComponent;
            RoR2.StandIn.Aim(Vector3.forward);
            UnityEngine.StandIn.StepSeconds(0.2f);
            HurtBox target = body.GetComponent<FighterTargetTracker>().Target;
            // target is null when nothing is tracked, and the Unity bool check then prints none.
            Say($"A Lemurian appears 5 m ahead ({monster.health:0} health); tracked target: {(target ? target.healthComponent.name : "none")}");
            // Use reads health before the hold and again 2 s after the key is released, so the
            // print covers damage that lands after the press.
            void Use(KeyCode key, float seconds, string what)
            {
                float health = monster.health;
                Hold(key, seconds);
                UnityEngine.StandIn.StepSeconds(2f);
                Say($"  {what}: Lemurian {health:0} -> {monster.health:0} health, Ki {energy.Current:0.0} / {energy.Max:0.0}");
            }
            // Keys is PlayerCharacterMasterController; its skill1Key, skill2Key and skill3Key
            // choose the buttons, and the hold times differ per skill.
            Use(Keys.skill1Key, 0.1f, "Rush (a lunging punch)");
            Use(Keys.skill2Key, 0.8f, "Wave Beam (held 0.8 s, 20 Ki)");
            Use(Keys.skill3Key, 1.5f, "Charge Ki (held 1.5 s)");
        }
    }
}
