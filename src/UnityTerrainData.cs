/*
 * Adapts a Unity Terrain to ITerrainData by forwarding each property and region read to the
 * terrain or its current terrainData, with no caching or conversion of its own. The region reads
 * keep the engine's argument order (x, y, width, height) and pass the engine's arrays through as
 * returned, in its [y, x] layout, so any change of layout falls to the caller.
 */
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// ITerrainData over the engine's terrain: its terrainData, detailObjectDensity and position,
    /// read anew on every call.
    /// </summary>
    public class UnityTerrainData : ITerrainData
    {
        public readonly Terrain Terrain;

        /// <summary>
        /// Since this reads through on each access, assigning another terrainData to the Terrain is
        /// seen at once; with none assigned, every member that goes through Data fails.
        /// </summary>
        private UnityEngine.TerrainData Data => Terrain.terrainData;

        public UnityTerrainData(Terrain terrain)
        {
            Terrain = terrain;
        }

        /// <summary>
        /// The terrain's world position; LocalBounds and the rest are relative to it.
        /// </summary>
        public Vector3 Position => Terrain.GetPosition();
        public Bounds LocalBounds => Data.bounds;
        public Vector3 Size => Data.size;
        public Vector3 HeightmapScale => Data.heightmapScale;
        public int HeightmapResolution => Data.heightmapResolution;
        public int DetailResolution => Data.detailResolution;
        public float DetailObjectDensity => Terrain.detailObjectDensity;
        public int AlphamapResolution => Data.alphamapResolution;
        public int AlphamapCount => Data.alphamapLayers;
        public DetailPrototype[] DetailPrototypes => Data.detailPrototypes;

        /// <summary>
        /// Arguments are detail-map texels, not world units.
        /// </summary>
        public int[] GetSupportedLayers(int x, int y, int width, int height) => Data.GetSupportedLayers(x, y, width, height);

        /// <summary>
        /// The index is an alphamap's; the engine keeps four alphamaps in one texture.
        /// </summary>
        public Texture2D GetAlphamapTexture(int index) => Data.GetAlphamapTexture(index / 4);

        /// <summary>
        /// Each height is 0..1 of Size.y, not world units.
        /// </summary>
        public float[,] GetHeights(int x, int y, int width, int height) => Data.GetHeights(x, y, width, height);

        public float[,,] GetAlphamaps(int x, int y, int width, int height) => Data.GetAlphamaps(x, y, width, height);

        public int[,] GetDetailLayer(int x, int y, int width, int height, int layer) => Data.GetDetailLayer(x, y, width, height, layer);
    }
}
