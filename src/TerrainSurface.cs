using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// The height of the terrain at a terrain-local (x, z), read from TerrainData's cached heights.
    /// </summary>
    internal class TerrainSurface
    {
        private readonly TerrainData _terrainData;

        public TerrainSurface(TerrainData terrainData)
        {
            _terrainData = terrainData;
        }

        /// <summary>
        /// Bilinear between the Heights[x, y] samples, HeightmapTexelSize apart. Heights are 0..1 of
        /// Size.y. Outside the map the edge samples hold.
        /// </summary>
        public float GetHeight(float x, float z)
        {
            var heights = _terrainData.Heights;
            if (heights == null || heights.IsDisposed) throw new TerrainDataDisposedException();

            var texelSize = _terrainData.HeightmapTexelSize;
            int last = _terrainData.HeightmapResolution - 1;
            float fx = x / texelSize.x;
            float fz = z / texelSize.z;
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, last);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, last);
            int x1 = Mathf.Min(x0 + 1, last);
            int z1 = Mathf.Min(z0 + 1, last);
            float tx = Mathf.Clamp01(fx - x0);
            float tz = Mathf.Clamp01(fz - z0);

            float near = Mathf.Lerp(heights[x0, z0], heights[x1, z0], tx);
            float far = Mathf.Lerp(heights[x0, z1], heights[x1, z1], tx);
            return Mathf.Lerp(near, far, tz) * texelSize.y;
        }
    }
}
