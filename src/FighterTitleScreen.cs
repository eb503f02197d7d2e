/*
 * Keeps a static list of models to stand on the title scene. Add records a prefab with callbacks
 * for visibility, position and scale, and subscribes to sceneLoaded once. Each time the scene
 * named "title" loads, every entry's show check runs, and the ones that pass are spawned. An
 * exception from one entry is logged, so the entries after it still spawn.
 */
using System;
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CalvoTix
{
    // spawns character models on the title screen, each one only while its show check passes.
    public static class FighterTitleScreen
    {
        private class Entry
        {
            public GameObject prefab;
            public Func<bool> show;
            public Func<Vector3> position;
            public Func<float> scale;
            public float yaw;
        }

        private static readonly List<Entry> entries = new List<Entry>();
        private static bool hooked;

        /// <summary>
        /// A null prefab is ignored. The hooked flag keeps the subscription to one, however many
        /// entries are added.
        /// </summary>
        public static void Add(GameObject prefab, Func<bool> show, Func<Vector3> position, Func<float> scale, float yaw = 180f)
        {
            if (!prefab)
                return;
            entries.Add(new Entry { prefab = prefab, show = show, position = position, scale = scale, yaw = yaw });

            if (hooked)
                return;
            hooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (scene.name != "title")
                return;

            foreach (Entry entry in entries)
            {
                try
                {
                    // An entry with no show check is always spawned.
                    if (entry.show != null && !entry.show())
                        continue;
                    Spawn(entry, scene);
                }
                catch (Exception e)
                {
                    Log.Error("Title screen model failed: " + e);
                }
            }
        }

        // planted on the ground below the given position, if there is ground within reach.
        private static void Spawn(Entry entry, Scene scene)
        {
            Vector3 origin = entry.position();
            RaycastHit hit;
            // The ray starts 15 above the position and reaches 30, so ground within 15 above or
            // below is found. With no hit, the model stands at the given position.
            if (Physics.Raycast(origin + Vector3.up * 15f, Vector3.down, out hit,
                    30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                origin = hit.point;

            var instance = UnityEngine.Object.Instantiate(entry.prefab, origin,
                Quaternion.Euler(0f, entry.yaw, 0f));

            FighterMenuIntro intro = instance.GetComponent<FighterMenuIntro>();
            if (intro)
                intro.skinVoiceEvents = new string[0]; // no menu chatter on the title scene

            // Moving the instance into the title scene means it is destroyed when that scene
            // unloads.
            SceneManager.MoveGameObjectToScene(instance, scene);
            // The callback's factor multiplies the prefab's own scale. A prefab scale of 0.9 with
            // a factor of 2 gives 1.8.
            instance.transform.localScale = entry.prefab.transform.localScale * entry.scale();
        }
    }
}
