/*
 * Bakes navigation meshes for the camp, then moves the outside AI nodes onto them. Begin clears
 * the shared Ready flag and starts the Bake coroutine. Bake gathers physics-collider sources under
 * this object and under every PlayerShipNavmesh object in the given roots, and starts one
 * asynchronous build per agent-type setting. It sets Ready only after every build finishes. The
 * built instances go into CampBuilder.navs through Navs, and ScatterNodes runs last because
 * SamplePosition needs the finished mesh.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;

namespace LakeNoodle
{
    // ------------------------------------------------------------ navmesh
    // Build a NavMesh over our ground collider and the ship's navmesh colliders,
    // one per agent type the game defines, then move the outside AI node
    // markers onto it.
    internal class CampNav : MonoBehaviour
    {
        /// <summary>
        /// Returns CampBuilder.navs itself, so instances added here are seen there;
        /// RemoveAllNavMeshData does not empty this list.
        /// </summary>
        internal static List<NavMeshDataInstance> Navs { get { return CampBuilder.navs; } }
        /// <summary>
        /// Static, so every CampNav shares it; it is false from Begin until all builds are done.
        /// </summary>
        internal static bool Ready;

        internal void Begin(GameObject[] roots)
        {
            Ready = false;
            StartCoroutine(Bake(roots));
        }

        private IEnumerator Bake(GameObject[] roots)
        {
            float t0 = Time.realtimeSinceStartup;
            // Removes every navmesh added so far, so only the data built below is used.
            NavMesh.RemoveAllNavMeshData();

            var sources = new List<NavMeshBuildSource>();
            var noMarkups = new List<NavMeshBuildMarkup>();
            // Layer mask -1 takes every layer, and area 0 marks all collected geometry as
            // walkable.
            NavMeshBuilder.CollectSources(transform, -1, NavMeshCollectGeometry.PhysicsColliders, 0, noMarkups, sources);
            // plus the colliders under every 'PlayerShipNavmesh' object
            foreach (var root in roots)
                foreach (var t in root.GetComponentsInChildren<Transform>(true))
                    if (t.name == "PlayerShipNavmesh")
                    {
                        var src = new List<NavMeshBuildSource>();
                        NavMeshBuilder.CollectSources(t, -1, NavMeshCollectGeometry.PhysicsColliders, 0, noMarkups, src);
                        sources.AddRange(src);
                    }

            // around the centre of the camp, where the nodes are scattered
            var bounds = new Bounds(new Vector3(CampBuilder.O.x, 27.15f, CampBuilder.O.z), new Vector3(490f, 160f, 490f));
            var ops = new List<AsyncOperation>();

            // Each agent type needs its own mesh, so there is one build per settings entry.
            for (int preset = 0; preset < NavMesh.GetSettingsCount(); preset++)
            {
                NavMeshBuildSettings settings = NavMesh.GetSettingsByIndex(preset);
                NavMeshData mesh = new NavMeshData(settings.agentTypeID);
                // The empty data is registered at once, and the async update then fills it in
                // place.
                NavMeshDataInstance nav = NavMesh.AddNavMeshData(mesh);
                Navs.Add(nav);
                ops.Add(NavMeshBuilder.UpdateNavMeshDataAsync(mesh, settings, sources, bounds));
            }

            while (ops.Any(o => !o.isDone)) yield return null;
            Ready = true;
            Plugin.Log.LogInfo(string.Format("[LakeNoodle] navmesh baked: {0} agent type(s), {1} source(s), {2:F1} s.", ops.Count, sources.Count, Time.realtimeSinceStartup - t0));

            ScatterNodes();
        }

        private void ScatterNodes()
        {
            // each outside AI node goes to a random dry spot on the navmesh
            var rnd = new System.Random(1867);
            int placed = 0;
            foreach (GameObject node in GameObject.FindGameObjectsWithTag("OutsideAINode"))
            {
                // If all 40 attempts fail, the node keeps its old position and is not counted.
                for (int attempt = 0; attempt < 40; attempt++)
                {
                    float ang = (float)(rnd.NextDouble() * System.Math.PI * 2);
                    // Radius from 30 to 210 m, which keeps nodes off the middle; for example
                    // NextDouble 0.5 gives 120 m.
                    float r = 30f + (float)rnd.NextDouble() * 180f;
                    Vector3 at = CampBuilder.W(Mathf.Cos(ang) * r, Mathf.Sin(ang) * r, 0.5f);
                    // Rejects candidates lower than 0.3 m above CampBuilder.WaterY.
                    if (at.y < CampBuilder.WaterY + 0.3f) continue;
                    NavMeshHit hit;
                    // Takes the nearest navmesh point within 3 m; with none, it tries another
                    // spot.
                    if (!NavMesh.SamplePosition(at, out hit, 3.0f, NavMesh.AllAreas)) continue;
                    node.transform.position = hit.position;
                    placed++;
                    break;
                }
            }
            Plugin.Log.LogInfo("[LakeNoodle] outside AI nodes placed: " + placed + ".");
        }
    }
}
