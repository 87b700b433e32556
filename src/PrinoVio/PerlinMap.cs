using UnityEngine;

namespace PrinoVio
{
    /// <summary>
    /// Layered gradient (Perlin) noise for world generation, one map per biome. Initialize shuffles
    /// the permutation table and places every layer at its own offset, drawing only from the given
    /// MHRandom, so the same seed always gives the same terrain.
    /// ProduceValueAtLayer takes a position on the world's x-z plane (as HexCoordinates.HexToWorld
    /// gives it) and returns a value in 0..1 with its mean near 0.5. Each layer has its own feature
    /// size and octave count: the height layers shape the islands, the humidity layers pick
    /// dry/med/wet terrains, the forest layers the foreground density and the hill layers the
    /// plains, hills and mountains (see DataCell.CellBackgroundType and Biome.GetTerrainHeight).
    /// After Initialize the map is only read, so worker threads may share it.
    /// </summary>
    public class PerlinMap
    {
        public enum Layer
        {
            Height1,
            Height2,
            Height3,
            Humidity1,
            Humidity2,
            Humidity3,
            Forest1,
            Forest2,
            HillAr1,
            HillAr2,
            HillMini
        }

        /// <summary>
        /// Feature size in world units (one noise cell), octave count, per layer in Layer order.
        /// Neighbouring hexes are about 3.5 units apart.
        /// </summary>
        private static readonly float[] layerScale = { 48f, 30f, 16f, 60f, 35f, 20f, 14f, 8f, 26f, 12f, 4f };
        private static readonly int[] layerOctaves = { 3, 2, 2, 2, 2, 1, 2, 2, 2, 2, 1 };

        /// <summary>
        /// Each octave halves the feature size and the weight.
        /// </summary>
        private const float PERSISTENCE = 0.5f;
        private const float LACUNARITY = 2f;
        /// <summary>
        /// Stretches the raw noise (about -0.5..0.5 in practice) around 0.5 before clamping to 0..1.
        /// </summary>
        private const float CONTRAST = 1.5f;
        private const int PERIOD = 256;

        private int[] permutation;
        private Vector2[] layerOffset;

        public void Initialize(MHRandom random)
        {
            int[] p = new int[PERIOD];
            for (int i = 0; i < PERIOD; i++)
            {
                p[i] = i;
            }
            // Fisher-Yates shuffle.
            for (int i = PERIOD - 1; i > 0; i--)
            {
                int k = random.GetInt(0, i + 1);
                int t = p[i];
                p[i] = p[k];
                p[k] = t;
            }
            permutation = new int[PERIOD * 2];
            for (int i = 0; i < PERIOD * 2; i++)
            {
                permutation[i] = p[i % PERIOD];
            }

            layerOffset = new Vector2[layerScale.Length];
            for (int i = 0; i < layerOffset.Length; i++)
            {
                layerOffset[i] = new Vector2(random.GetFloat(0f, PERIOD), random.GetFloat(0f, PERIOD));
            }
        }

        public float ProduceValueAtLayer(Layer layer, Vector2 position)
        {
            int l = (int)layer;
            float frequency = 1f / layerScale[l];
            float amplitude = 1f;
            float sum = 0f;
            float weight = 0f;
            for (int o = 0; o < layerOctaves[l]; o++)
            {
                // Octaves are shifted apart as well, so they do not share their lattice points.
                float x = position.x * frequency + layerOffset[l].x + o * 31.7f;
                float y = position.y * frequency + layerOffset[l].y + o * 17.3f;
                sum += Noise(x, y) * amplitude;
                weight += amplitude;
                amplitude *= PERSISTENCE;
                frequency *= LACUNARITY;
            }
            return Mathf.Clamp01(0.5f + CONTRAST * sum / weight);
        }

        /// <summary>
        /// Classic 2D gradient noise, about -1..1 and 0 on every lattice point; it repeats every
        /// PERIOD cells.
        /// </summary>
        private float Noise(float x, float y)
        {
            int xi = Mathf.FloorToInt(x);
            int yi = Mathf.FloorToInt(y);
            float xf = x - xi;
            float yf = y - yi;
            int X = xi & (PERIOD - 1);
            int Y = yi & (PERIOD - 1);

            float u = Fade(xf);
            float v = Fade(yf);

            int aa = permutation[permutation[X] + Y];
            int ab = permutation[permutation[X] + Y + 1];
            int ba = permutation[permutation[X + 1] + Y];
            int bb = permutation[permutation[X + 1] + Y + 1];

            float x1 = Mathf.Lerp(Grad(aa, xf, yf), Grad(ba, xf - 1f, yf), u);
            float x2 = Mathf.Lerp(Grad(ab, xf, yf - 1f), Grad(bb, xf - 1f, yf - 1f), u);
            return Mathf.Lerp(x1, x2, v);
        }

        private static float Fade(float t)
        {
            return t * t * t * (t * (t * 6f - 15f) + 10f);
        }

        private static float Grad(int hash, float x, float y)
        {
            switch (hash & 7)
            {
                case 0: return x + y;
                case 1: return -x + y;
                case 2: return x - y;
                case 3: return -x - y;
                case 4: return x;
                case 5: return -x;
                case 6: return y;
                default: return -y;
            }
        }
    }
}
