// Stand-in for Risk of Rain 2 (RoR2): the camera rig, its states, override cameras and the local viewer. Not the real game.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position; public Quaternion rotation; public float fov;
        public static CameraState Lerp(in CameraState a, in CameraState b, float t) =>
            new CameraState { position = Vector3.Lerp(a.position, b.position, t), rotation = Quaternion.Slerp(a.rotation, b.rotation, t), fov = Mathf.Lerp(a.fov, b.fov, t) };
    }
    public interface ICameraStateProvider
    {
        void GetCameraState(CameraRigController cameraRigController, ref CameraState cameraState);
        bool IsUserLookAllowed(CameraRigController cameraRigController);
        bool IsUserControlAllowed(CameraRigController cameraRigController);
        bool IsHudAllowed(CameraRigController cameraRigController);
    }
    // The local player: the body it views and controls.
    public class LocalUser { public CharacterMaster cachedMaster; public CharacterBody cachedBody => cachedMaster ? cachedMaster.GetBody() : null; }
    // Follows the target body from behind its camera pivot along the aim; an override camera takes over, blended in and out.
    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();
        public Camera sceneCam; public Rect viewport = new Rect(0f, 0f, 1f, 1f); public float baseFov = 60f;
        public LocalUser localUserViewer; public CameraState currentCameraState;
        public CharacterBody targetBody => localUserViewer != null ? localUserViewer.cachedBody : null;
        ICameraStateProvider overrideCam; CameraState blendFrom; float blendTime, blendDuration;
        bool OverrideAlive => overrideCam != null && (!(overrideCam is Object o) || o);
        public bool hasOverride => OverrideAlive;
        public bool IsOverrideCam(ICameraStateProvider provider) => OverrideAlive && ReferenceEquals(overrideCam, provider);
        public void SetOverrideCam(ICameraStateProvider newOverrideCam, float lerpDuration = 1f)
        {
            if (ReferenceEquals(newOverrideCam, overrideCam)) return;
            overrideCam = newOverrideCam; blendFrom = currentCameraState; blendTime = 0f; blendDuration = lerpDuration;
        }
        public bool isHudAllowed => !OverrideAlive || overrideCam.IsHudAllowed(this);
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void LateUpdate()
        {
            var state = currentCameraState; state.fov = baseFov;
            var body = targetBody;
            if (body)
            {
                var target = body.GetComponent<CameraTargetParams>();
                Vector3 pivot = target && target.cameraPivotTransform ? target.cameraPivotTransform.position : body.corePosition;
                Vector3 ideal = target ? target.currentCameraParamsData.idealLocalCameraPos.value : Vector3.zero;
                if (ideal == Vector3.zero) ideal = new Vector3(0f, 0f, -5f);
                Vector3 aim = body.inputBank ? body.inputBank.aimDirection : body.transform.forward;
                state.rotation = Quaternion.LookRotation(aim);
                Vector3 offset = state.rotation * ideal; float dist = offset.magnitude;
                // Walls pull the camera in front of them.
                if (dist > 0f && Physics.SphereCast(pivot, 0.2f, offset / dist, out var hit, dist, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) offset = offset / dist * Mathf.Max(0.2f, hit.distance);
                state.position = pivot + offset;
            }
            if (OverrideAlive) overrideCam.GetCameraState(this, ref state); else overrideCam = null;
            blendTime += Time.deltaTime;
            if (blendTime < blendDuration) state = CameraState.Lerp(blendFrom, state, Mathf.SmoothStep(0f, 1f, blendTime / blendDuration));
            currentCameraState = state;
            state.position += ShakeEmitter.ComputeTotalShakeAtPoint(state.position);
            if (sceneCam) { sceneCam.transform.SetPositionAndRotation(state.position, state.rotation); sceneCam.fieldOfView = state.fov; }
        }
    }
}
