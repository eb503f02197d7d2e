/*
 * Every refreshInterval seconds, and only on the body with effective authority, searches from the
 * aim ray for the nearest hurt box not on the body's own team, within maxDistance and maxAngle and
 * in line of sight. It exposes that hurt box as Target. The indicator loaded in Start follows
 * Target, and is hidden when nothing is found or the component is disabled.
 */
using System.Linq;
using EntityStates;
using RoR2;
using UnityEngine;

namespace CalvoTix
{
    // Finds the nearest enemy in a cone around the aim and keeps an indicator up on them.
    public class FighterTargetTracker : MonoBehaviour
    {
        public float maxDistance = 22f;
        public float maxAngle = 30f;
        public float refreshInterval = 0.1f;

        public HurtBox Target { get; private set; }

        private readonly BullseyeSearch search = new BullseyeSearch();
        private CharacterBody body;
        private InputBankTest input;
        private TeamComponent team;
        private Indicator indicator;
        private float timer;

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            input = GetComponent<InputBankTest>();
            team = GetComponent<TeamComponent>();
        }

        private void Start()
        {
            GameObject prefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/HuntressTrackingIndicator");
            if (prefab)
                indicator = new Indicator(gameObject, prefab);
        }

        private void OnDisable()
        {
            if (indicator != null)
                indicator.active = false;
        }

        private void FixedUpdate()
        {
            if (!body || !body.hasEffectiveAuthority || !input || !team)
                return;
            timer -= Time.fixedDeltaTime;
            // The timer starts at zero, so the first authority FixedUpdate searches at once.
            if (timer > 0f)
                return;
            timer = refreshInterval;

            Ray aimRay = input.GetAimRay();
            // The mask is rebuilt from all teams on every search, so a team change takes effect on
            // the next refresh.
            search.teamMaskFilter = TeamMask.all;
            search.teamMaskFilter.RemoveTeam(team.teamIndex);
            search.filterByLoS = true;
            search.searchOrigin = aimRay.origin;
            search.searchDirection = aimRay.direction;
            search.sortMode = BullseyeSearch.SortMode.Distance;
            search.maxDistanceFilter = maxDistance;
            search.maxAngleFilter = maxAngle;
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);

            // Results are sorted by distance, so the first is the nearest; null when nothing
            // matches.
            Target = search.GetResults().FirstOrDefault();
            if (indicator != null)
            {
                indicator.targetTransform = Target ? Target.transform : null;
                indicator.active = Target;
            }
        }
    }
}
