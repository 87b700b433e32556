using System.Collections;
using System.Collections.Generic;
using PrinoVio;
using UnityEngine;

namespace Thea2.Client
{
    /// <summary>
    /// One character model of a group's Formation on the world map: a root object named after the
    /// model source, scaled, holding the model from the character bundle (none when the bundle
    /// lacks it). It walks the paths the formation gives it, standing on the terrain and facing
    /// where it goes, and is shown while its formation is visible.
    /// </summary>
    public class CharacterActor : Actor
    {
        /// <summary>The formation this actor belongs to; set by the formation after creation.</summary>
        public Formation parent;

        private Coroutine walking;

        /// <summary>Distance between the centres of neighbouring hexes.</summary>
        private static readonly float HEX_STEP = Mathf.Sqrt(3f) * HexCoordinates.HEX_RADIUS;

        public static CharacterActor CreateCharacter(string source, float scale)
        {
            GameObject root = new GameObject(string.IsNullOrEmpty(source) ? "Character" : source);
            root.layer = World.GetActorsLayer();
            root.transform.localScale = Vector3.one * scale;

            GameObject prefab = AssetManager.GetCharacterModel(source);
            if (prefab != null)
            {
                GameObject model = GameObjectUtils.Instantiate(prefab, root.transform);
                model.layer = root.layer;
                model.transform.localPosition = Vector3.zero;
            }
            else
            {
                Debug.LogWarning("Missing character model " + source);
            }

            return root.AddComponent<CharacterActor>();
        }

        /// <summary>Shows the model while its formation is visible (or while it has none).</summary>
        public void UpdateVisibility()
        {
            if (this == null)
            {
                return;
            }
            bool visible = parent == null || parent.isVisible;
            foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = visible;
            }
            IsRendering(visible);
        }

        /// <summary>
        /// Walks along path (world points; the height comes from the terrain) at one hex step per
        /// secondsPerHex seconds, turning to face each stretch. A walk in progress is replaced.
        /// </summary>
        public void AnimateViaPath(List<Vector3> path, float secondsPerHex)
        {
            StopAnimation();
            if (path == null || path.Count == 0)
            {
                return;
            }
            walking = StartCoroutine(Walk(new List<Vector3>(path), secondsPerHex));
        }

        public bool IsAnimating()
        {
            return walking != null;
        }

        public override void DestroyObject()
        {
            StopAnimation();
            base.DestroyObject();
        }

        private void StopAnimation()
        {
            if (walking != null)
            {
                StopCoroutine(walking);
                walking = null;
            }
        }

        private IEnumerator Walk(List<Vector3> path, float secondsPerHex)
        {
            Vector3 position = path[0];
            SetWorldPosition(position);
            int next = 1;
            while (next < path.Count)
            {
                // The distance this frame allows is spent over as many points as it reaches.
                float budget = secondsPerHex > 0f ? HEX_STEP / secondsPerHex * Time.deltaTime : float.PositiveInfinity;
                while (next < path.Count)
                {
                    Vector3 toTarget = path[next] - position;
                    toTarget.y = 0f;
                    float distance = toTarget.magnitude;
                    if (distance > 0.0001f)
                    {
                        transform.localRotation = Quaternion.LookRotation(toTarget);
                    }
                    if (distance <= budget)
                    {
                        budget -= distance;
                        position = path[next];
                        next++;
                    }
                    else
                    {
                        position += toTarget * (budget / distance);
                        break;
                    }
                }
                SetWorldPosition(position);
                if (next < path.Count)
                {
                    yield return null;
                }
            }

            walking = null;
        }
    }
}
