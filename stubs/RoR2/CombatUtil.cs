// Stand-in for the game's Util helpers, teleports and target tracker: plain, doing the small real work the callers rely on.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public static class Util
    {
        /// <summary>
        /// luck and effectiveMaster are never read here, so each call is one plain roll; in the
        /// game, luck adds rerolls that work in the caller's favour or against it.
        /// </summary>
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectiveMaster = null)
        {
            if (percentChance <= 0f) return false;
            if (percentChance >= 100f) return true;
            return Random.Range(0f, 100f) < percentChance;
        }

        public static bool CheckRoll(float percentChance, CharacterMaster master)
        {
            // The master's luck is not passed on, so this always rolls with zero luck, while the
            // game rolls with the master's luck.
            return CheckRoll(percentChance, 0f, master);
        }

        // The sound engine is a plain stand-in: posts nothing, answers with a fresh playing id.
        public static uint PlaySound(string soundString, GameObject gameObject)
        {
            if (string.IsNullOrEmpty(soundString)) return 0u;
            return AkSoundEngine.PostEvent(soundString, gameObject);
        }

        public static bool HasEffectiveAuthority(GameObject gameObject)
        {
            if (!gameObject) return false;
            NetworkIdentity identity = gameObject.GetComponent<NetworkIdentity>();
            return HasEffectiveAuthority(identity);
        }

        // Single player: the server, or a lone client, has authority over everything.
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
        {
            // Unlike the game, which needs an identity and gives the server authority only over
            // objects no client owns, this gives true on any server, or when no client is active,
            // even for a null identity.
            return NetworkServer.active || !NetworkClient.active || networkIdentity && networkIdentity.hasAuthority;
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward)
        {
            return QuaternionSafeLookRotation(forward, Vector3.up);
        }

        public static Quaternion QuaternionSafeLookRotation(Vector3 forward, Vector3 upwards)
        {
            if (forward.sqrMagnitude < 1e-10f) return Quaternion.identity;
            return Quaternion.LookRotation(forward, upwards);
        }

        // Turns a direction by a random spread angle (degrees) between min and max.
        public static Vector3 ApplySpread(Vector3 aimDirection, float minSpread, float maxSpread, float spreadYawScale, float spreadPitchScale, float bonusYaw = 0f, float bonusPitch = 0f)
        {
            Vector3 up = Vector3.up;
            Vector3 right = Vector3.Cross(up, aimDirection);
            if (right.sqrMagnitude < 1e-8f) right = Vector3.right;
            if (maxSpread <= 0f && bonusYaw == 0f && bonusPitch == 0f) return aimDirection;
            float x = Random.Range(minSpread, maxSpread);
            float z = Random.Range(0f, 360f);
            Vector3 offset = Quaternion.Euler(0f, 0f, z) * (Quaternion.Euler(x, 0f, 0f) * Vector3.forward);
            float yaw = Mathf.Atan2(offset.x, offset.z) * Mathf.Rad2Deg * spreadYawScale + bonusYaw;
            float pitch = -Mathf.Atan2(offset.y, offset.z) * Mathf.Rad2Deg * spreadPitchScale + bonusPitch;
            return Quaternion.AngleAxis(yaw, up) * (Quaternion.AngleAxis(pitch, right.normalized) * aimDirection);
        }

        // A raycast that skips the colliders of the given body and its model.
        public static bool CharacterRaycast(GameObject bodyObject, Ray ray, out RaycastHit hitInfo, float maxDistance, LayerMask layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            bool found = false;
            foreach (RaycastHit hit in Physics.RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!hit.collider) continue;
                if (bodyObject && IsPartOf(hit.collider, bodyObject)) continue;
                if (!found || hit.distance < hitInfo.distance)
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }

        private static bool IsPartOf(Collider collider, GameObject bodyObject)
        {
            if (collider.transform.IsChildOf(bodyObject.transform)) return true;
            HurtBox hurtBox = collider.GetComponent<HurtBox>();
            return hurtBox && hurtBox.healthComponent && hurtBox.healthComponent.gameObject == bodyObject;
        }
    }

    public interface ITeleportHandler
    {
        void OnTeleport(Vector3 oldPosition, Vector3 newPosition);
    }

    public static class TeleportHelper
    {
        // Puts the body's feet at the given position, stops its motor, and tells its teleport handlers.
        public static void TeleportBody(CharacterBody body, Vector3 targetFootPosition, bool forceOutOfPlayerControl = false)
        {
            if (!body) return;
            Vector3 footOffset = body.transform.position - body.footPosition;
            TeleportGameObject(body.gameObject, targetFootPosition + footOffset);
        }

        public static void TeleportGameObject(GameObject gameObject, Vector3 newPosition)
        {
            if (!gameObject) return;
            Vector3 oldPosition = gameObject.transform.position;
            gameObject.transform.position = newPosition;
            CharacterMotor motor = gameObject.GetComponent<CharacterMotor>();
            if (motor) motor.velocity = Vector3.zero;
            Rigidbody rigidbody = gameObject.GetComponent<Rigidbody>();
            if (rigidbody)
            {
                rigidbody.position = newPosition;
                rigidbody.velocity = Vector3.zero;
            }
            foreach (ITeleportHandler handler in gameObject.GetComponents<ITeleportHandler>())
                handler.OnTeleport(oldPosition, newPosition);
        }
    }

    // Keeps the nearest enemy in front of the body's aim as its tracking target.
    public class HuntressTracker : MonoBehaviour
    {
        public float maxTrackingDistance = 20f;
        public float maxTrackingAngle = 20f;
        public float trackerUpdateFrequency = 10f;
        private HurtBox trackingTarget;
        private float stopwatch;
        private CharacterBody characterBody;
        private InputBankTest inputBank;
        private TeamComponent teamComponent;

        private void Awake()
        {
            characterBody = GetComponent<CharacterBody>();
            inputBank = GetComponent<InputBankTest>();
            teamComponent = GetComponent<TeamComponent>();
        }

        public HurtBox GetTrackingTarget()
        {
            return trackingTarget;
        }

        private void FixedUpdate()
        {
            stopwatch += Time.fixedDeltaTime;
            if (stopwatch < 1f / trackerUpdateFrequency) return;
            stopwatch = 0f;
            Vector3 origin = characterBody ? characterBody.corePosition : transform.position;
            Vector3 direction = inputBank ? inputBank.aimDirection : transform.forward;
            var search = new BullseyeSearch
            {
                searchOrigin = origin,
                searchDirection = direction,
                maxDistanceFilter = maxTrackingDistance,
                maxAngleFilter = maxTrackingAngle,
                teamMaskFilter = TeamMask.GetEnemyTeams(teamComponent ? teamComponent.teamIndex : TeamIndex.None),
                filterByLoS = true,
                sortMode = BullseyeSearch.SortMode.Distance
            };
            search.RefreshCandidates();
            search.FilterOutGameObject(gameObject);
            trackingTarget = search.GetResults().FirstOrDefault();
        }
    }

    // The Loader's static-charge component: present on the Loader body, does nothing here.
    public class LoaderStaticChargeComponent : MonoBehaviour
    {
    }
}
