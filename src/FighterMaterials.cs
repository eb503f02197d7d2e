/*
 * Converts a model's renderers to the game's standard shader. ConvertModel first splits each
 * multi-material renderer into one renderer per submesh (SplitByMaterial, which uses SplitMesh and
 * Pick). It then swaps every material slot for a converted copy from Convert, and hides renderers
 * named with the emitter prefix behind one shared clear material. The shader, the clear material,
 * converted materials and split meshes are all cached in static state, so later models that share
 * source assets reuse the same objects.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Rendering;

namespace CalvoTix {
	public static class FighterMaterials {
		/// <summary>
		/// ConvertModel gives renderers whose name starts with this prefix the hidden material
		/// instead of converting them.
		/// </summary>
		public const string EmitterPrefix = "Emit_";

		private static Shader standard;
		private static Material invisible;

		/// <summary>
		/// Unity's bool check on a Renderer is false for null or destroyed objects, so the name is
		/// only read on a live renderer.
		/// </summary>
		public static bool IsEmitter(Renderer renderer) => renderer && renderer.name.StartsWith(EmitterPrefix);
		/// <summary>
		/// Looks up the shader lazily and caches it in standard. It tries the addressable path
		/// first, then falls back to the shader of a character prefab's first material. If both
		/// fail, null is returned and the next access tries again.
		/// </summary>
		public static Shader HopooStandard {
			get {
				if (standard) return standard;
				// A failed load is logged and the fallback runs instead of the exception
				// propagating.
				try {
					standard = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGStandard.shader").WaitForCompletion();
				} catch (System.Exception e) {
					Log.Warning("Couldn't load the game's standard shader directly, using Commando's instead: " + e.Message);
				}
				if (!standard) {
					GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
					CharacterModel model = commando ? commando.GetComponentInChildren<CharacterModel>() : null;
					// Each link is checked, so a missing prefab, model or material leaves standard
					// null instead of throwing.
					if (model && model.baseRendererInfos.Length > 0 && model.baseRendererInfos[0].defaultMaterial)
						standard = model.baseRendererInfos[0].defaultMaterial.shader;
				}
				if (!standard) Log.Error("Couldn't find the game's standard shader; materials will keep their Unity shader.");
				return standard;
			}
		}

		public static void ConvertModel(GameObject model) {
			if (!model) return;
			SplitByMaterial(model);
			// Splitting runs before this check, so multi-material renderers are separated even
			// when no shader is found.
			if (!HopooStandard) return;

			int converted = 0;
			// The true argument includes inactive objects, and the loop also picks up the children
			// the split just created.
			foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
				// Particle, trail and line renderers keep their materials untouched.
				if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer) continue;
				if (IsEmitter(renderer)) { HideEmitter(renderer); continue; }
				// The edited array is written back to sharedMaterials after the loop, so the
				// changes reach the renderer.
				Material[] mats = renderer.sharedMaterials;
				for (int i = 0; i < mats.Length; i++) {
					Material replacement = Convert(mats[i]);
					// Only slots that really change are counted. For example, with three slots
					// where one already uses the game shader, two are counted.
					if (replacement == mats[i]) continue;
					mats[i] = replacement;
					converted++;
				}
				renderer.sharedMaterials = mats;
			}
			Log.Info($"{model.name}: converted {converted} material slots to the game's shader.");
		}

		// A single shared fully clear material; shadows are off too.
		private static void HideEmitter(Renderer renderer) {
			// The material is built once, on the first emitter. Its colour and texture are fully
			// clear, and the cutout threshold is 1, so alpha 0 falls below it and every pixel is
			// cut.
			if (!invisible) {
				invisible = new Material(HopooStandard) { name = "matFighterEmitter" };
				Texture2D clear = new Texture2D(1, 1);
				clear.SetPixel(0, 0, Color.clear);
				clear.Apply();
				invisible.SetTexture("_MainTex", clear);
				invisible.SetColor("_Color", Color.clear);
				invisible.SetFloat("_EnableCutout", 1);
				invisible.EnableKeyword("CUTOUT");
				invisible.SetFloat("_Cutoff", 1);
			}
			// The renderer is left enabled and is hidden by its material rather than switched off.
			renderer.enabled = true;
			renderer.sharedMaterials = new[] { invisible };
			renderer.shadowCastingMode = ShadowCastingMode.Off;
			renderer.receiveShadows = false;
			if (renderer is SkinnedMeshRenderer smr) smr.updateWhenOffscreen = true;
		}

		// Cache keyed by source material so converted copies stay shared (and batch).
		private static readonly Dictionary<Material, Material> converted = new Dictionary<Material, Material>();

		/// <summary>
		/// Returns the source unchanged for null materials, for ones already on a shader named with
		/// the game prefix, and for names ending "_Keep". These pass-through results are not
		/// cached. Any other material gets a new material on the game shader, with the
		/// standard-shader properties mapped to the game's names.
		/// </summary>
		public static Material Convert(Material source) {
			if (!source) return source;
			// The cache lookup comes before the shader checks, so a source that was converted once
			// keeps getting the same copy.
			if (converted.TryGetValue(source, out Material cached)) return cached;

			if (source.shader && source.shader.name.StartsWith("Hopoo Games")) return source;
			if (source.name.EndsWith("_Keep")) return source;

			Material material = new Material(HopooStandard) { name = source.name + " (Hopoo)" };
			// Each read is guarded with HasProperty, because the source shader may not define that
			// property.
			if (source.HasProperty("_Color")) material.SetColor("_Color", source.GetColor("_Color"));

			Texture main = source.HasProperty("_MainTex") ? source.GetTexture("_MainTex") : null;
			if (main) {
				material.SetTexture("_MainTex", main);
				material.SetTextureScale("_MainTex", source.GetTextureScale("_MainTex"));
				material.SetTextureOffset("_MainTex", source.GetTextureOffset("_MainTex"));
			}

			Texture bump = source.HasProperty("_BumpMap") ? source.GetTexture("_BumpMap") : null;
			if (bump) {
				material.SetTexture("_NormalTex", bump);
				// If the source has a normal map but no bump scale, the strength is 1.
				material.SetFloat("_NormalStrength", source.HasProperty("_BumpScale") ? source.GetFloat("_BumpScale") : 1f);
			}

			// Emission is copied only when the source keyword is on. Otherwise the colour is black
			// and the power is 0, so the game shader adds no glow.
			if (source.IsKeywordEnabled("_EMISSION")) {
				Color emission = source.HasProperty("_EmissionColor") ? source.GetColor("_EmissionColor") : Color.black;
				Texture emissionMap = source.HasProperty("_EmissionMap") ? source.GetTexture("_EmissionMap") : null;
				if (emissionMap) material.SetTexture("_EmTex", emissionMap);
				material.SetColor("_EmColor", emission);
				material.SetFloat("_EmPower", 1);
			} else {
				material.SetColor("_EmColor", Color.black);
				material.SetFloat("_EmPower", 0);
			}

			if (source.HasProperty("_Glossiness")) material.SetFloat("_Smoothness", source.GetFloat("_Glossiness"));
			// These specular values are fixed and do not depend on the source.
			material.SetFloat("_SpecularStrength", 0.1f);
			material.SetFloat("_SpecularExponent", 10);

			// Alpha-tested sources become cutout. The source cutoff is copied when present;
			// otherwise the shader's own value stays.
			if (source.IsKeywordEnabled("_ALPHATEST_ON")) {
				material.SetFloat("_EnableCutout", 1);
				material.EnableKeyword("CUTOUT");
				if (source.HasProperty("_Cutoff")) material.SetFloat("_Cutoff", source.GetFloat("_Cutoff"));
			}

			// In Unity's CullMode, 2 is Back and 0 is Off. Only names ending "_Cull" cull back
			// faces; all others render both sides.
			material.SetFloat("_Cull", source.name.EndsWith("_Cull") ? 2f : 0f);
			material.SetFloat("_DitherOn", 1);
			material.EnableKeyword("DITHER");

			// The cache is keyed by source, so later renderers that share this material share the
			// converted copy too.
			converted[source] = material;
			return material;
		}

		// Each extra submesh becomes a renderer of its own, a sibling with the same transform
		// and bones, so every material gets its own mesh.
		public static void SplitByMaterial(GameObject model) {
			foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>(true)) {
				Material[] materials = renderer.sharedMaterials;
				// Renderers with fewer than two materials need no split.
				if (materials.Length < 2) continue;

				SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
				// Only skinned renderers and renderers with a MeshFilter have a mesh to split; any
				// other renderer is skipped.
				MeshFilter filter = skinned ? null : renderer.GetComponent<MeshFilter>();
				Mesh source = skinned ? skinned.sharedMesh : filter ? filter.sharedMesh : null;
				// A mesh with a single submesh is left alone even if the renderer lists several
				// materials.
				if (!source || source.subMeshCount < 2) continue;

				Mesh[] parts = SplitMesh(source);
				if (parts == null) {
					// Without Read/Write there is nothing to split with.
					Log.Warning($"{model.name}: \"{renderer.name}\" has {materials.Length} materials but its mesh \"{source.name}\" " +
						$"can't be read, so only its first material will show. Tick Read/Write in the model's import settings.");
					continue;
				}

				// Only pairs that have both a material and a submesh get a renderer. For example,
				// with 3 materials and 2 submeshes, count is 2, so only submesh 1 gets a child,
				// and the third material is dropped when the original keeps just the first.
				int count = Mathf.Min(materials.Length, parts.Length);
				// The loop starts at 1 because submesh 0 stays on the original renderer.
				for (int i = 1; i < count; i++) {
					// Empty submeshes come back as null and get no child.
					if (!parts[i]) continue;
					GameObject child = new GameObject(renderer.name + "_" + (materials[i] ? materials[i].name : i.ToString()));
					child.layer = renderer.gameObject.layer;
					// The child is parented without keeping its world pose, then given the
					// original's local transform, so it sits exactly where the original does.
					child.transform.SetParent(renderer.transform.parent, false);
					child.transform.localPosition = renderer.transform.localPosition;
					child.transform.localRotation = renderer.transform.localRotation;
					child.transform.localScale = renderer.transform.localScale;
					// Adding i places each new renderer after the original, in submesh order.
					child.transform.SetSiblingIndex(renderer.transform.GetSiblingIndex() + i);
					child.SetActive(renderer.gameObject.activeSelf);

					Renderer part;
					if (skinned) {
						SkinnedMeshRenderer skinnedPart = child.AddComponent<SkinnedMeshRenderer>();
						skinnedPart.sharedMesh = parts[i];
						// The bones array is shared so every part deforms with the same skeleton;
						// SplitMesh keeps the bone indices and bindposes unchanged.
						skinnedPart.bones = skinned.bones;
						skinnedPart.rootBone = skinned.rootBone;
						skinnedPart.quality = skinned.quality;
						skinnedPart.updateWhenOffscreen = skinned.updateWhenOffscreen;
						// The original's bounds are copied so the part is culled the same way as
						// the original.
						skinnedPart.localBounds = skinned.localBounds;
						part = skinnedPart;
					} else {
						child.AddComponent<MeshFilter>().sharedMesh = parts[i];
						part = child.AddComponent<MeshRenderer>();
					}
					part.sharedMaterial = materials[i];
					part.shadowCastingMode = renderer.shadowCastingMode;
					part.receiveShadows = renderer.receiveShadows;
					part.enabled = renderer.enabled;
				}

				// If submesh 0 was empty, the original is disabled instead of being given a null
				// mesh. Its children have already been created.
				if (!parts[0]) {
					renderer.enabled = false;
					continue;
				}
				if (skinned) {
					// Assigning the mesh resets the bounds, so the old ones are restored.
					Bounds bounds = skinned.localBounds;
					skinned.sharedMesh = parts[0];
					skinned.localBounds = bounds;
				} else {
					filter.sharedMesh = parts[0];
				}
				// The original now draws only submesh 0, so only the first material is kept.
				renderer.sharedMaterials = new[] { materials[0] };
			}
		}

		// One split result per source mesh, shared by every renderer that uses it.
		private static readonly Dictionary<Mesh, Mesh[]> splitMeshes = new Dictionary<Mesh, Mesh[]>();

		private static Mesh[] SplitMesh(Mesh source) {
			// The cache is checked before readability, so a mesh that was split once always
			// returns its stored parts.
			if (splitMeshes.TryGetValue(source, out Mesh[] cached)) return cached;
			// Unreadable meshes return null and are not cached.
			if (!source.isReadable) return null;

			Vector3[] vertices = source.vertices;
			Vector3[] normals = source.normals;
			Vector4[] tangents = source.tangents;
			Color[] colors = source.colors;
			BoneWeight[] boneWeights = source.boneWeights;
			// All eight UV channels are read. A channel is kept only if it has one entry per
			// vertex, so absent channels, which come back empty, are skipped.
			List<Vector2>[] uvs = new List<Vector2>[8];
			for (int channel = 0; channel < 8; channel++) {
				List<Vector2> found = new List<Vector2>();
				source.GetUVs(channel, found);
				if (found.Count == vertices.Length) uvs[channel] = found;
			}

			// The parts array is indexed by submesh; empty submeshes stay null.
			Mesh[] parts = new Mesh[source.subMeshCount];
			for (int s = 0; s < parts.Length; s++) {
				int[] triangles = source.GetTriangles(s);
				if (triangles.Length == 0) continue;

				// Remap the submesh's triangles onto only the vertices it uses.
				Dictionary<int, int> remap = new Dictionary<int, int>();
				List<int> used = new List<int>();
				for (int i = 0; i < triangles.Length; i++) {
					// Each source index is renumbered in order of first appearance. For example,
					// triangles 5,2,5,9 give used 5,2,9 and new triangles 0,1,0,2.
					if (!remap.TryGetValue(triangles[i], out int index)) { index = used.Count; remap[triangles[i]] = index; used.Add(triangles[i]); }
					triangles[i] = index;
				}

				Mesh piece = new Mesh { name = string.Format("{0}_{1}", source.name, s) };
				// Pieces with more than 65535 vertices switch to 32-bit indices.
				if (used.Count > 65535) piece.indexFormat = IndexFormat.UInt32;
				piece.vertices = Pick(vertices, used);
				// An attribute is copied only when its array matches the vertex count; attributes
				// the mesh lacks come back empty and are skipped.
				if (normals.Length == vertices.Length) piece.normals = Pick(normals, used);
				if (tangents.Length == vertices.Length) piece.tangents = Pick(tangents, used);
				if (colors.Length == vertices.Length) piece.colors = Pick(colors, used);
				for (int channel = 0; channel < 8; channel++)
					if (uvs[channel] != null) piece.SetUVs(channel, Pick(uvs[channel], used));
				if (boneWeights.Length == vertices.Length) {
					piece.boneWeights = Pick(boneWeights, used);
					// Bindposes are copied whole because the bone indices inside the weights are
					// unchanged.
					piece.bindposes = source.bindposes;
				}
				// Copy every blendshape frame onto the piece's vertices.
				Vector3[] sourcePositions = new Vector3[vertices.Length];
				Vector3[] sourceNormals = new Vector3[vertices.Length];
				Vector3[] sourceTangents = new Vector3[vertices.Length];
				for (int m = 0; m < source.blendShapeCount; m++) {
					string name = source.GetBlendShapeName(m);
					for (int frame = 0; frame < source.GetBlendShapeFrameCount(m); frame++) {
						source.GetBlendShapeFrameVertices(m, frame, sourcePositions, sourceNormals, sourceTangents);
						piece.AddBlendShapeFrame(name, source.GetBlendShapeFrameWeight(m, frame),
							Pick(sourcePositions, used), Pick(sourceNormals, used), Pick(sourceTangents, used));
					}
				}
				// Triangles are set after the vertices so that the renumbered indices refer to
				// vertices that already exist.
				piece.SetTriangles(triangles, 0);
				piece.RecalculateBounds();
				// Keep the mesh readable.
				piece.UploadMeshData(false);
				parts[s] = piece;
			}
			// The whole array is cached, including any null entries for empty submeshes.
			splitMeshes[source] = parts;
			return parts;
		}

		/// <summary>
		/// Entry i of the result is source[used[i]]. For example, used 5,2,9 yields elements 5, 2
		/// and 9 in that order.
		/// </summary>
		private static T[] Pick<T>(IList<T> source, List<int> used) {
			T[] picked = new T[used.Count];
			for (int i = 0; i < picked.Length; i++) picked[i] = source[used[i]];
			return picked;
		}
	}
}
