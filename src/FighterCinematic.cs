/*
 * Plays a baked camera path over a character. FighterCinematic holds the take as eight floats per
 * frame at 60 frames per second: camera position, look target, roll and field of view. It samples
 * them with linear interpolation and measures the body's size from its left thigh.
 * FighterCinematicCamera.Play attaches to the body and becomes the override camera on each local
 * rig viewing that body. Each frame the rig calls GetCameraState, which places the sampled path at
 * the body's feet and facing, scales it for size, and pushes the eye clear of the body and world
 * geometry. A static list of running takes lets overlapping takes on one model restore its fade
 * flag once, and lets GameCutscenePlaying tell these overrides from others. FighterDelayedSound
 * queues voice events to play after a delay.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    public class FighterCinematic
    {
        public const float FramesPerSecond = 60f;

        /// <summary>
        /// Flat per-frame data: offsets 0 to 2 are the camera position and 3 to 5 the look target,
        /// both local to the body's feet and facing, 6 is roll in degrees and 7 is field of view.
        /// </summary>
        public float[] frames;
        /// <summary>
        /// One value per frame, read only through RootForward.
        /// </summary>
        public float[] rootForward;
        /// <summary>
        /// Thigh-to-knee world length at scale 1; a measured 0.918 gives a scale of 1.5.
        /// </summary>
        public float baseThigh = 0.612f;
        /// <summary>
        /// Cut-in window in seconds; it is off unless the end is greater than the start, so the
        /// default -1 and -1 disables it.
        /// </summary>
        public float eyeCutInStart = -1f;
        public float eyeCutInEnd = -1f;
        public float distanceMult = 1f;
        public bool keepInFrame;
        public bool keepInFrameWhenBigger;
        /// <summary>
        /// Both per-size values are multiplied by how far the body exceeds unit size, worked out in
        /// GetCameraState.
        /// </summary>
        public float raisePerSize;
        public float distancePerSize;

        /// <summary>
        /// A trailing partial frame is dropped, so 20 floats give 2 frames.
        /// </summary>
        public int FrameCount => frames == null ? 0 : frames.Length / 8;
        public float Length => FrameCount / FramesPerSecond;

        /// <summary>
        /// Time is clamped to the first and last frame, so the take holds its ends. At 0.51 s the
        /// frame is 30.6, which blends frames 30 and 31 with t of 0.6. With a single frame, a and b
        /// are both 0.
        /// </summary>
        public void Sample(float time, out Vector3 position, out Vector3 target, out float roll, out float fov)
        {
            var last = Mathf.Max(0, FrameCount - 1);
            var frame = Mathf.Clamp(time * FramesPerSecond, 0f, last);
            var a = Mathf.FloorToInt(frame);
            var b = Mathf.Min(a + 1, last);
            float t = frame - a;
            position = Vector3.Lerp(Vec(a, 0), Vec(b, 0), t);
            target = Vector3.Lerp(Vec(a, 3), Vec(b, 3), t);
            roll = Mathf.Lerp(frames[a * 8 + 6],
                frames[b * 8 + 6], t);
            fov = Mathf.Lerp(frames[a * 8 + 7],
                frames[b * 8 + 7], t);
        }

        /// <summary>
        /// Same clamped interpolation as Sample; returns 0 when no data is present.
        /// </summary>
        public float RootForward(float time)
        {
            if (rootForward == null || rootForward.Length == 0) return 0f;
            var last = rootForward.Length - 1;
            var frame = Mathf.Clamp(time * FramesPerSecond, 0f, last);
            var a = Mathf.FloorToInt(frame);
            var b = Mathf.Min(a + 1, last);
            return Mathf.Lerp(rootForward[a], rootForward[b], frame - a);
        }

        Vector3 Vec(int frame, int offset)
        {
            var i = frame * 8 + offset;
            return new Vector3(frames[i], frames[i + 1], frames[i + 2]);
        }

        /// <summary>
        /// Uses the measured thigh when it is over 0.01, otherwise the model height over 2.8, then
        /// multiplies by BodySize; a 0.918 thigh with BodySize 1.2 gives 1.8. Returns 1 when there
        /// is no FighterModelController.
        /// </summary>
        public float BodyScale(GameObject bodyObject)
        {
            var model = bodyObject ? bodyObject.GetComponent<FighterModelController>() : null;
            if (!model) return 1f;
            var thigh = model.GetBone(HumanBodyBones.LeftUpperLeg);
            var knee = model.GetBone(HumanBodyBones.LeftLowerLeg);
            float worldThigh = thigh && knee ? Vector3.Distance(thigh.position, knee.position) : 0f;
            float scale = worldThigh > 0.01f ? worldThigh / baseThigh : model.modelHeight / 2.8f;
            return scale * model.BodySize;
        }
    }

    public class FighterCinematicCamera : MonoBehaviour, ICameraStateProvider
    {
        /// <summary>
        /// Every started take until its component is destroyed; shared by all bodies.
        /// </summary>
        static readonly List<FighterCinematicCamera> playing = new();
        static readonly Color CutInRed = new Color(0.95f, 0.05f, 0.05f);

        /// <summary>
        /// True when any rig has an override camera that is not one of the running takes.
        /// </summary>
        public static bool GameCutscenePlaying()
        {
            foreach (var rig in CameraRigController.readOnlyInstancesList)
            {
                if (!rig || !rig.hasOverride) continue;
                bool ours = false;
                foreach (var c in playing)
                    if (c && rig.IsOverrideCam(c)) { ours = true; break; }
                if (!ours) return true;
            }
            return false;
        }

        public static bool FullCutscenesAllowed =>
            CalvoTixPlugin.FullCutscenes.Value && !GameCutscenePlaying();

        FighterCinematic cinematic;
        CharacterBody body;
        Quaternion facing;
        float time;
        /// <summary>
        /// Negative until the first body sample, so the first frame snaps to the measured scale
        /// instead of easing toward it.
        /// </summary>
        float scale = -1f;
        /// <summary>
        /// Last known foot position, kept so the camera still has an anchor once the body is gone.
        /// </summary>
        Vector3 lastOrigin;
        readonly List<CameraRigController> rigs = new();
        readonly List<Renderer> eyes = new();
        CharacterModel characterModel;
        /// <summary>
        /// The model's disableFade value from before any take touched it.
        /// </summary>
        bool hadFadeDisabled;

        /// <summary>
        /// Returns null and adds nothing unless some local user's rig both targets this body and is
        /// viewing it.
        /// </summary>
        public static FighterCinematicCamera Play(CharacterBody body, FighterCinematic cinematic, Vector3 forward, float blendIn = 0.25f)
        {
            if (!body || cinematic == null || cinematic.FrameCount == 0) return null;
            var rigs = new List<CameraRigController>();
            foreach (var rig in CameraRigController.readOnlyInstancesList)
                if (rig && rig.targetBody == body && rig.localUserViewer != null &&
                    rig.localUserViewer.cachedBody == body) rigs.Add(rig);
            if (rigs.Count == 0) return null;   // a cutscene no one is watching does nothing

            var cam = body.gameObject.AddComponent<FighterCinematicCamera>();
            cam.cinematic = cinematic;
            cam.body = body;
            // Flattening keeps the take level; a near-zero direction falls back to the body's own
            // forward.
            forward.y = 0f;
            cam.facing = Quaternion.LookRotation(forward.sqrMagnitude > 0.001f ? forward.normalized : body.gameObject.transform.forward);
            cam.lastOrigin = body.footPosition;

            var modelLocator = body.GetComponent<ModelLocator>();
            cam.characterModel = modelLocator && modelLocator.modelTransform
                ? modelLocator.modelTransform.GetComponent<CharacterModel>() : null;
            if (cam.characterModel)
            {
                // A take already playing on this model saved the value from before it; this one
                // keeps that.
                var earlier = playing.Find(c => c && c.characterModel == cam.characterModel);
                cam.hadFadeDisabled = earlier ? earlier.hadFadeDisabled : cam.characterModel.disableFade;
                // Stops the model fading out when the camera comes close; the previous value is
                // restored on release by the last take holding the model.
                cam.characterModel.disableFade = true;
            }

            // Eye renderers are collected only when the take has a valid cut-in window; they are
            // matched by the "Eyes_" name prefix, inactive ones included.
            if (cinematic.eyeCutInEnd > cinematic.eyeCutInStart && modelLocator && modelLocator.modelTransform)
                foreach (var r in modelLocator.modelTransform.GetComponentsInChildren<Renderer>(true))
                    if (r.name.StartsWith("Eyes_")) cam.eyes.Add(r);

            // Registered before the overrides are set, so GameCutscenePlaying already counts these
            // rigs as ours.
            playing.Add(cam);
            foreach (var rig in rigs)
            {
                rig.SetOverrideCam(cam, blendIn);
                cam.rigs.Add(rig);
            }
            return cam;
        }

        public void Stop(float blendOut = 0.6f)
        {
            Release(blendOut);
            Destroy(this);
        }

        /// <summary>
        /// Only rigs still showing this take are handed back, so a later take that took over a rig
        /// keeps it. A second call does nothing, because the rig list and the model are already
        /// cleared.
        /// </summary>
        void Release(float blendOut)
        {
            foreach (var rig in rigs)
                if (rig && rig.IsOverrideCam(this)) rig.SetOverrideCam(null, blendOut);
            rigs.Clear();
            if (characterModel)
            {
                // During Stop this take is still in the list, hence the check against itself; the
                // flag is restored only when no other take holds the same model.
                if (!playing.Exists(c => c && c != this && c.characterModel == characterModel))
                    characterModel.disableFade = hadFadeDisabled;
                characterModel = null;
            }
        }

        void Update()
        {
            if (cinematic == null) return;
            time += Time.deltaTime;
            // Stops on its own 6 seconds after the last frame, holding that frame in the meantime.
            if (time > cinematic.Length + 6f) Stop();
        }

        void OnDestroy()
        {
            playing.Remove(this);
            Release(0.3f);
        }

        void OnGUI()
        {
            // OnGUI runs for several event types; the bars are drawn only on Repaint.
            if (cinematic == null || Event.current.type != EventType.Repaint) return;
            float start = cinematic.eyeCutInStart, end = cinematic.eyeCutInEnd;
            if (!(end > start) || time < start || time > end) return;
            // Fades in and out over 0.08 s at each end of the window; 0.04 s in gives a strength
            // of 0.5.
            float strength = Mathf.Clamp01(Mathf.Min(time - start, end - time) / 0.08f);
            var eye = EyePosition();
            foreach (var rig in rigs)
            {
                if (!rig || !rig.sceneCam || !rig.IsOverrideCam(this)) continue;
                var vp = rig.viewport;   // normalised, bottom-left origin
                // Converts the rig's bottom-left normalised viewport into a GUI pixel rect, whose
                // origin is the top-left.
                var box = new Rect(vp.x * Screen.width, (1f - vp.y - vp.height) * Screen.height,
                    vp.width * Screen.width, vp.height * Screen.height);
                var v = rig.sceneCam.WorldToViewportPoint(eye);
                // An eye behind the camera centres the band; the clamp keeps the band away from
                // the screen edges.
                float centre = v.z > 0f ? Mathf.Clamp(v.y, 0.15f, 0.85f) : 0.5f;   // bars, not a letterbox box
                float mid = box.y + (1f - centre) * box.height;
                // At full strength the open band is 15% of the view height, half on each side of
                // the eye line.
                float gap = box.height * 0.075f * strength;
                float edge = Mathf.Max(2f, box.height * 0.005f);
                // Black fills above and below the band, with red edge lines on its borders and a
                // faint red tint inside it.
                Fill(new Rect(box.x, box.y, box.width, mid - gap - box.y), Color.black);
                Fill(new Rect(box.x, mid + gap, box.width, box.yMax - mid - gap), Color.black);
                Fill(new Rect(box.x, mid - gap - edge, box.width, edge), CutInRed);
                Fill(new Rect(box.x, mid + gap, box.width, edge), CutInRed);
                Fill(new Rect(box.x, mid - gap, box.width, gap * 2f), new Color(1f, 0f, 0f, 0.12f));
            }
        }

        /// <summary>
        /// Tries the first visible eye renderer's bounds centre, then the head bone, then the last
        /// foot position.
        /// </summary>
        Vector3 EyePosition()
        {
            foreach (var eye in eyes)
                if (eye && eye.enabled && eye.gameObject.activeInHierarchy) return eye.bounds.center;
            var model = body ? body.GetComponent<FighterModelController>() : null;
            var head = model ? model.GetBone(HumanBodyBones.Head) : null;
            return head ? head.position : lastOrigin;
        }

        /// <summary>
        /// Rects with no area, such as a bar squeezed to nothing, are skipped. GUI.color is
        /// restored so later GUI drawing is not tinted.
        /// </summary>
        static void Fill(Rect rect, Color colour)
        {
            if (rect.width <= 0 || rect.height <= 0) return;
            var old = GUI.color;
            GUI.color = colour;
            GUI.DrawTexture(rect, Texture2D.whiteTexture);
            GUI.color = old;
        }

        /// <summary>
        /// Order matters: the path is placed and scaled, then raised and stretched for large
        /// bodies, then framed, and KeepClear runs last so it has the final say on the eye
        /// position.
        /// </summary>
        public void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState)
        {
            cinematic.Sample(time, out var localPos, out var localTarget, out float roll, out float fov);
            if (body)
            {
                lastOrigin = body.footPosition;
                float targetScale = cinematic.BodyScale(body.gameObject);
                // Eases toward the measured size at a rate of 8 per second; at 60 fps about 12.5%
                // of the gap closes each frame.
                scale = scale < 0f ? targetScale : Mathf.Lerp(scale, targetScale, 1f - Mathf.Exp(-8f * Time.deltaTime));
            }
            // When a body was never seen, the path plays at scale 1.
            if (scale < 0f) scale = 1f;

            var eye = lastOrigin + facing * (localPos * scale);
            var look = lastOrigin + facing * (localTarget * scale);
            var model = body ? body.GetComponent<FighterModelController>() : null;
            // How far the body exceeds unit size, never negative: BodySize 1.5 at ModelScale 1
            // gives 0.5.
            float extra = model ? Mathf.Max(0f, model.BodySize * model.ModelScale - 1f) : 0f;
            var raise = Vector3.up * (cinematic.raisePerSize * extra * scale);
            look += raise;
            // Scales the eye's distance from the raised look point. With distanceMult 1,
            // distancePerSize 0.4 and extra 0.5, the eye sits 1.2 times as far.
            eye = look + (eye + raise - look) * (cinematic.distanceMult + cinematic.distancePerSize * extra);
            if (cinematic.keepInFrame || (cinematic.keepInFrameWhenBigger && extra > 0.01f)) KeepInFrame(ref look, ref eye, fov);
            eye = KeepClear(look, eye);

            var dir = look - eye;
            // Guards against a zero look direction when the eye lands on the look point.
            if (dir.sqrMagnitude < 0.0001f) dir = facing * Vector3.forward;

            cameraState.position = eye;
            // Roll is applied about the viewing axis after aiming.
            cameraState.rotation = Quaternion.LookRotation(dir, Vector3.up)
                * Quaternion.Euler(0f, 0f, roll);
            cameraState.fov = fov;
        }

        /// <summary>
        /// Acts only when the eye is closer to the framing point than the distance needed to fit
        /// the hair-to-mid-body span in the vertical field of view. It then blends the look point
        /// toward that point and moves the eye out along its original direction. Missing bones fall
        /// back to heights of 2.6 and 1.5 times the scale.
        /// </summary>
        void KeepInFrame(ref Vector3 lookPoint, ref Vector3 eye, float fov)
        {
            var model = body ? body.GetComponent<FighterModelController>() : null;
            var head = model ? model.GetBone(HumanBodyBones.Head) : null;
            var hips = model ? model.GetBone(HumanBodyBones.Hips) : null;
            var headPos = head ? head.position : lastOrigin + Vector3.up * (2.6f * scale);
            var hipsPos = hips ? hips.position : lastOrigin + Vector3.up * (1.5f * scale);
            var top = headPos + Vector3.up * (0.45f * scale);   // hair, not just the skull
            var centre = (headPos + hipsPos) * 0.5f;
            var pull = (top + centre) * 0.5f;   // a touch above mid-body reads better on a short rig

            float radius = Vector3.Distance(top, centre) * 0.5f * 1.1f;
            float vFov = Mathf.Clamp(fov, 5f, 120f) * 0.5f * Mathf.Deg2Rad;
            // A radius of 0.5 at a field of view of 60 gives 0.5 over tan 30°, about 0.87.
            float needed = radius / Mathf.Tan(vFov);

            var offset = eye - lookPoint;
            float dist = Vector3.Distance(eye, pull);
            if (dist >= needed || offset.sqrMagnitude < 0.0001f) return;

            // The correction reaches full weight once the eye is 25% short of the needed distance;
            // smaller shortfalls blend in smoothly.
            float w = Mathf.SmoothStep(0f, 1f, (needed - dist) / (0.25f * needed));
            lookPoint = Vector3.Lerp(lookPoint, pull, w);
            eye = lookPoint + offset.normalized * Mathf.Lerp(offset.magnitude, needed, w);
        }

        /// <summary>
        /// Scales the distance by the camera-distance setting, floored at 0.5. It then steps
        /// outward by 0.08 times the scale, at most 60 times, until the eye is 0.95 times the scale
        /// from the feet-to-head line. Finally a 0.2 sphere cast against world geometry pulls it in
        /// to just short of a hit, never closer than 0.3.
        /// </summary>
        Vector3 KeepClear(Vector3 lookPoint, Vector3 eye)
        {
            var offset = eye - lookPoint;
            float dist = offset.magnitude;
            if (dist < 0.001f) return eye;
            var dir = offset / dist;
            dist *= Mathf.Max(0.5f, CalvoTixPlugin.CutsceneCameraDistance.Value);
            Vector3 feet = lastOrigin + Vector3.up * (0.8f * scale);
            Vector3 top = lastOrigin + Vector3.up * (3.2f * scale);
            var model = body ? body.GetComponent<FighterModelController>() : null;
            var head = model ? model.GetBone(HumanBodyBones.Head) : null;
            if (head) top = head.position + Vector3.up * (0.35f * scale);
            float bodyClear = 0.95f * scale;
            for (int i = 0; i < 60 && DistanceToSegment(lookPoint + dir * dist, feet, top) < bodyClear; i++)
                dist += 0.08f * scale;
            if (Physics.SphereCast(lookPoint, 0.2f, dir, out var hit, dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.3f, hit.distance - 0.1f);
            return lookPoint + dir * dist;
        }

        static float DistanceToSegment(Vector3 point, Vector3 a, Vector3 b)
        {
            var ab = b - a;
            // Projects the point onto the segment and clamps to its ends; the floor avoids
            // dividing by zero when both ends coincide.
            float t = Mathf.Clamp01(Vector3.Dot(point - a, ab) / Mathf.Max(ab.sqrMagnitude, 0.0001f));
            return Vector3.Distance(point, a + ab * t);
        }

        /// <summary>
        /// While the take plays the player cannot look around or control the rig, and the HUD is
        /// hidden.
        /// </summary>
        public bool IsUserLookAllowed(CameraRigController cameraRigController) => false;
        public bool IsUserControlAllowed(CameraRigController cameraRigController) => false;
        public bool IsHudAllowed(CameraRigController cameraRigController) => false;   // names/health over the take is noise
    }

    public class FighterDelayedSound : MonoBehaviour
    {
        /// <summary>
        /// Due times are in scaled game time, so a paused game also pauses queued voices.
        /// </summary>
        readonly List<(float due, string eventName)> pending = new();

        /// <summary>
        /// Reuses one queue component per object and adds it on first use; null sources and empty
        /// event names are ignored.
        /// </summary>
        public static void Voice(GameObject source, string eventName, float delay)
        {
            if (!source || string.IsNullOrEmpty(eventName)) return;
            var queue = source.GetComponent<FighterDelayedSound>();
            if (!queue) queue = source.AddComponent<FighterDelayedSound>();
            queue.pending.Add((Time.time + delay, eventName));
        }

        void Update()
        {
            // Walks backwards so RemoveAt does not skip the next entry.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (Time.time < pending[i].due) continue;
                var (_, eventName) = pending[i];
                pending.RemoveAt(i);
                FighterUtil.PlayVoice(eventName, gameObject, 1f);
            }
        }
    }
}
