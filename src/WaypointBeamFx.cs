/*
 * Animates a waypoint marker every frame from a per-instance time offset and the main camera's
 * distance. The fields are set from outside; any left null are skipped. GroundMesh belongs to this
 * component and is destroyed with it.
 */
using UnityEngine;

namespace AlwaysMap
{
    internal sealed class WaypointBeamFx : MonoBehaviour
    {
        internal LineRenderer Core;
        internal LineRenderer Mid;
        internal LineRenderer Glow;
        internal LineRenderer[] Strands;
        internal Transform Helix;
        internal Transform Ground;
        internal Mesh GroundMesh;
        internal Transform[] Rings;
        internal LineRenderer[] RingLines;
        internal Color Tint;
        /// <summary>
        /// Phase offset that keeps markers from pulsing in step.
        /// </summary>
        private float seed;

        private void Awake()
        {
            this.seed = Random.value * 10f;
        }

        private void OnDestroy()
        {
            if (this.GroundMesh)
            {
                Object.Destroy(this.GroundMesh);
            }
        }

        private void Update()
        {
            float time = Time.time + this.seed;
            Camera main = Camera.main;
            // Uses 10 units when there is no main camera.
            float distance = main ? Vector3.Distance(main.transform.position, this.transform.position) : 10f;
            // For example, 36 units gives 1 + 2 = 3, and 126 units or more hits the cap of 8.
            float size = Mathf.Clamp(1f + distance / 18f, 1f, 8f);
            // Ramps from 0.2 at 1.5 units or closer to 1 at 6.5 units, so the beam thins when the
            // camera is near.
            float calm = Mathf.Lerp(0.2f, 1f, Mathf.Clamp01((distance - 1.5f) / 5f));
            float scale = size * calm;
            if (this.Core)
            {
                this.Core.widthMultiplier = scale * (0.88f + 0.12f * Mathf.Sin(time * 5f));
            }
            if (this.Mid)
            {
                this.Mid.widthMultiplier = scale * (0.92f + 0.08f * Mathf.Sin(time * 3f + 1f));
            }
            if (this.Glow)
            {
                this.Glow.widthMultiplier = scale * (1f + 0.18f * Mathf.Sin(time * 1.7f));
            }
            if (this.Strands != null)
            {
                foreach (LineRenderer strand in this.Strands)
                {
                    if (strand)
                    {
                        // Strands do not pulse, and their distance growth stops at 3.
                        strand.widthMultiplier = Mathf.Lerp(0.5f, 1f, calm) * Mathf.Min(size, 3f);
                    }
                }
            }
            if (this.Helix)
            {
                this.Helix.localRotation = Quaternion.Euler(0f, time * 70f, 0f);
            }
            if (this.Ground)
            {
                this.Ground.localScale = Vector3.one * (1f + 0.08f * Mathf.Sin(time * 2.1f));
            }
            if (this.Rings == null)
            {
                return;
            }
            for (int index = 0; index < this.Rings.Length; index++)
            {
                if (!this.Rings[index])
                {
                    continue;
                }
                // Age loops from 0 to 1, with rings half a cycle apart, so at time 0 ring 1 starts
                // at age 0.5 with scale 1.9.
                float age = (time * 0.45f + index * 0.5f) % 1f;
                this.Rings[index].localScale = Vector3.one * (0.5f + age * 2.8f);
                // RingLines is read at the same index, pairing each line with its ring; a missing
                // line is skipped.
                if (this.RingLines != null && index < this.RingLines.Length && this.RingLines[index])
                {
                    // Fades in over the first eighth of the cycle, then falls off quadratically:
                    // age 0.5 gives 0.25, so alpha is 0.225.
                    float alpha = (1f - age) * (1f - age) * Mathf.Clamp01(age * 8f);
                    LineRenderer line = this.RingLines[index];
                    Color color = new Color(this.Tint.r, this.Tint.g, this.Tint.b, 0.9f * alpha);
                    line.startColor = color;
                    line.endColor = color;
                }
            }
        }
    }
}
