/*
 * Static helpers used across fighter code. They combine area multipliers from components, wrap
 * tooltip text in markup, spawn local or networked effects and camera shakes, and play or stop
 * sounds. Sound event strings may list alternatives; voice lines can be rolled by chance and
 * suffixed by a FormController. Play calls return a playing id, which StopSound later stops and
 * clears.
 */
using R2API;
using RoR2;
using UnityEngine;

namespace CalvoTix {
	public static class FighterUtil {
		/// <summary>
		/// Multiplies together every IAreaBoost on the owner. A null owner or no boosts gives 1;
		/// boosts of 1.5 and 2 give 3.
		/// </summary>
		public static float AreaMult(GameObject owner) {
			float mult = 1f;
			if (owner) foreach (IAreaBoost boost in owner.GetComponents<IAreaBoost>()) mult *= boost.AreaMultiplier;
			return mult;
		}

		// Tooltip snippets, styled per kind so the descriptions stay readable.
		public static string Damage(float coefficient) =>
			string.Format("<style=cIsDamage>{0:0}% damage</style>", coefficient * 100f);
		public static string Utility(string text) => "<style=cIsUtility>" + text + "</style>";
		public static string ColorText(string text, string hex) => "<color=" + hex + ">" + text + "</color>";

		/// <summary>
		/// The instance exists only on this client. The default lifetime of -1 (or any value of 0
		/// or less) means it is never destroyed on a timer. A parent keeps the instance's world
		/// pose.
		/// </summary>
		public static GameObject SpawnLocal(GameObject prefab, Vector3 position, Quaternion rotation,
			float lifetime = -1f, Transform parent = null) {
			if (!prefab) return null;
			GameObject instance = Object.Instantiate(prefab, position, rotation);
			if (parent) instance.transform.SetParent(parent, true);
			if (lifetime > 0f) Object.Destroy(instance, lifetime);
			return instance;
		}

		// Automatically networked effect (reaches everyone) from a registered prefab
		public static void SpawnNetworkedEffect(GameObject registeredEffect, Vector3 position, float scale = 1f) {
			if (!registeredEffect) return;
			EffectManager.SpawnEffect(registeredEffect, new EffectData {
				origin = position,
				scale = scale
			}, transmit: true);
		}

		public static void Shake(Vector3 position, float amplitude, float duration,
			float frequency = 50f, float radius = 100f) {
			// A non-positive amplitude or duration creates no emitter.
			if (amplitude <= 0f || duration <= 0f) return;
			ShakeEmitter.CreateSimpleShakeEmitter(position,
				new Wave { amplitude = amplitude, frequency = frequency, cycleOffset = 0f },
				duration, radius, true);
		}

		public static void ShakeOwnCamera(CharacterBody body, float amplitude, float duration,
			float frequency = 50f, float radius = 100f) {
			// The shake runs only where this instance has effective authority over the body.
			if (body && body.hasEffectiveAuthority) Shake(body.corePosition, amplitude, duration, frequency, radius);
		}

		// "|"-separated event names pick one at random each use.
		public static uint PlaySound(string eventName, GameObject source, FighterSoundKind kind = FighterSoundKind.Attack) {
			// A return of 0 means nothing was played. Any other id can later be passed to
			// StopSound.
			if (string.IsNullOrEmpty(eventName) || !source) return 0;
			return Util.PlaySound(Pick(eventName), FighterVolume.Emitter(source, kind));
		}

		/// <summary>
		/// Without a '|' the name is returned as is. Otherwise the integer Random.Range excludes
		/// its upper bound, so "a|b|c" picks index 0, 1 or 2.
		/// </summary>
		private static string Pick(string eventName) {
			if (eventName.IndexOf('|') < 0) return eventName;
			string[] events = eventName.Split('|');
			return events[Random.Range(0, events.Length)];
		}

		public static uint PlayVoice(string eventName, GameObject source, float chance = 1f) {
			// The voice setting is checked first, so a disabled voice returns 0 before any roll.
			if (!CalvoTixPlugin.VoiceEnabled.Value) return 0;
			if (string.IsNullOrEmpty(eventName) || !source) return 0;
			// Chances of 1 or more skip the roll. With 0.25, the line plays when the random value
			// is at most 0.25.
			if (chance < 1f && Random.value > chance) return 0;
			FormController form = source.GetComponent<FormController>();
			// The suffix is appended after the pick, so "a|b" with suffix "X" plays "aX" or "bX".
			return Util.PlaySound(Pick(eventName) + (form ? form.VoiceSuffix : ""), FighterVolume.Emitter(source, FighterSoundKind.Voice));
		}

		/// <summary>
		/// Resetting the id to 0 makes later calls with the same field do nothing; the fade runs
		/// linearly over fadeMs milliseconds.
		/// </summary>
		public static void StopSound(ref uint playingId, int fadeMs = 120) {
			if (playingId != 0) AkSoundEngine.StopPlayingID(playingId, fadeMs, AkCurveInterpolation.AkCurveInterpolation_Linear);
			playingId = 0;
		}

		/// <summary>
		/// Depth-first search that checks the root itself first and returns the first match in
		/// child order.
		/// </summary>
		public static Transform FindDeep(Transform root, string name) {
			if (!root) return null;
			if (root.name == name) return root;
			foreach (Transform child in root) {
				Transform found = FindDeep(child, name);
				if (found) return found;
			}
			return null;
		}

		// Tint each particle system's startColor while keeping its own opacity.
		public static void TintParticles(GameObject effect, Color color) {
			if (!effect) return;
			foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>()) {
				ParticleSystem.MainModule main = system.main;
				// Each system's own start alpha replaces the tint's alpha before assignment, so
				// opacity varies per system.
				color.a = main.startColor.color.a;
				main.startColor = color;
			}
		}
	}
}
