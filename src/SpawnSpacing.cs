/*
 * Keeps new spawn points apart from living characters and from points reserved in the last four
 * seconds. Reservations sit in one static list shared by every caller and live until Reset or
 * until they expire. A caller checks a point with Clear and then calls Reserve, so later spawns in
 * the same window avoid it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace OdinsTrials {
    internal static class SpawnSpacing {
        private static readonly List<Reservation> recent = new List<Reservation>();

        internal static float Radius(GameObject prefab, int level) {
            CapsuleCollider capsule = prefab.GetComponent<CapsuleCollider>();
            float radius = capsule
                ? capsule.radius * Mathf.Max(Mathf.Abs(capsule.transform.lossyScale.x), Mathf.Abs(capsule.transform.lossyScale.z))
                : 1.5f;
            // The radius is at least 0.5 and grows 25% per level above 1. A capsule of radius 0.4
            // at scale 2 gives 0.8, and at level 3 gives 0.8 × 1.5 = 1.2.
            return Mathf.Max(0.5f, radius) * (1f + 0.25f * Mathf.Max(0, level - 1));
        }

        internal static bool Clear(Vector3 point, float radius) {
            // Expired reservations are pruned only here, when a point is checked.
            recent.RemoveAll(r => r.Until < Time.time);
            foreach (Character character in Character.GetAllCharacters()) {
                if (character && !character.IsDead()
                    && Overlaps(point, radius, character.transform.position, Mathf.Max(0.5f, character.GetRadius())))
                    return false;
            }
            foreach (Reservation reservation in recent) {
                if (Overlaps(point, radius, reservation.Point, reservation.Radius))
                    return false;
            }
            return true;
        }

        internal static bool Overlaps(Vector3 a, float ar, Vector3 b, float br) {
            float dx = a.x - b.x;
            float dz = a.z - b.z;
            // Distance is measured on the XZ plane only. The required gap is at least 2 and
            // otherwise the two radii plus 0.8.
            float minimum = Mathf.Max(2f, ar + br + 0.8f);
            return dx * dx + dz * dz < minimum * minimum;
        }

        internal static void Reserve(Vector3 point, float radius) {
            recent.Add(new Reservation { Point = point, Radius = radius, Until = Time.time + 4f });
        }

        internal static void Reset() {
            recent.Clear();
        }

        private sealed class Reservation {
            internal Vector3 Point;
            internal float Radius;
            internal float Until;
        }
    }
}
