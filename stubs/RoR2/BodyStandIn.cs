// Stand-in for Risk of Rain 2 (RoR2): the host's part for runs and bodies - stages with ground, the players and monsters, aiming, sounds. Not the real product.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2
{
    public static partial class StandIn
    {
        // The world part builds the local player's HUD and camera rig here.
        static partial void OnPlayerSpawned(CharacterMaster master, CharacterBody body);
        // Starts a run on a stage and spawns the local player's master and body on the ground.
        public static CharacterBody StartRun(GameObject bodyPrefab, uint skinIndex = 0, string stage = "golemplains")
        {
            EndRun();
            var run = new GameObject("Run").AddComponent<Run>();
            Object.DontDestroyOnLoad(run.gameObject);
            LoadStage(stage);
            var master = NewMaster("PlayerMaster", bodyPrefab, TeamIndex.Player);
            master.gameObject.AddComponent<PlayerCharacterMasterController>();
            var body = Spawn(master, Vector3.zero, skinIndex);
            OnPlayerSpawned(master, body);
            return body;
        }
        // Another player in the run: a master of its own that the host's keys don't drive.
        public static CharacterBody AddPlayer(GameObject bodyPrefab, Vector3 feet)
        {
            var master = NewMaster("PlayerMaster", bodyPrefab, TeamIndex.Player);
            master.gameObject.AddComponent<PlayerCharacterMasterController>().local = false;
            return Spawn(master, feet, 0);
        }
        // The run goes on to the next stage: the masters stay, the players get new bodies there.
        public static CharacterBody NextStage(string stage)
        {
            if (!Run.instance) return null;
            var players = PlayerCharacterMasterController.instances.Select(p => (p, skin: p.master.GetBody() ? p.master.GetBody().skinIndex : 0u)).ToArray();
            LoadStage(stage);
            CharacterBody local = null;
            foreach (var (p, skin) in players)
            {
                var body = Spawn(p.master, p.local ? Vector3.zero : Vector3.right * 2f, skin);
                if (p.local) { local = body; OnPlayerSpawned(p.master, body); }
            }
            return local;
        }
        // A monster-team body standing at position (its feet), with a master of its own and no input.
        public static CharacterBody SpawnMonster(GameObject bodyPrefab, Vector3 position) => Spawn(NewMaster("MonsterMaster", bodyPrefab, TeamIndex.Monster), position, 0);
        public static void Aim(Vector3 direction) { foreach (var p in PlayerCharacterMasterController.instances) if (p.local) p.aimDirection = direction.normalized; }
        static void EndRun() { if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject); }
        public static IReadOnlyList<AkSoundEngine.Playing> Sounds => AkSoundEngine.plays;
        public static float BusVolume(GameObject emitter, GameObject listener) => AkSoundEngine.busVolumes.TryGetValue((emitter, listener), out var v) ? v : 1f;
        // A stage scene standing on a flat world-layer ground at y = 0.
        static void LoadStage(string stage)
        {
            UnityEngine.StandIn.LoadScene(stage);
            var def = ScriptableObject.CreateInstance<SceneDef>(); def.name = def.baseSceneName = stage;
            SceneCatalog.mostRecentSceneDef = def;
            Ground(500f);
        }
        // A square world-layer slab whose top is at y = 0.
        static void Ground(float size)
        {
            var ground = new GameObject("Ground") { layer = LayerIndex.world.intVal };
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.AddComponent<BoxCollider>().size = new Vector3(size, 1f, size);
        }
        static CharacterMaster NewMaster(string name, GameObject bodyPrefab, TeamIndex team)
        {
            var master = new GameObject(name).AddComponent<CharacterMaster>();
            master.bodyPrefab = bodyPrefab; master.teamIndex = team;
            if (Run.instance) { Run.instance.masters.Add(master); if (team == TeamIndex.Player) Object.DontDestroyOnLoad(master.gameObject); }
            return master;
        }
        static CharacterBody Spawn(CharacterMaster master, Vector3 feet, uint skinIndex)
        {
            var kcc = master.bodyPrefab.GetComponent<KinematicCharacterController.KinematicCharacterMotor>();
            var body = master.SpawnBody(feet + Vector3.up * (kcc ? kcc.CapsuleHeight * 0.5f : 0f), Quaternion.identity);
            if (body) body.skinIndex = skinIndex;
            return body;
        }
    }
}
