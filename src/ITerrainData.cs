using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// The terrain as TerrainData and the streamer read it. The block reads return the engine's
    /// [y, x] layout and may only be called on the main thread.
    /// </summary>
    public interface ITerrainData
    {
        Vector3 Position { get; }
        Bounds LocalBounds { get; }
        Vector3 Size { get; }
        Vector3 HeightmapScale { get; }
        int HeightmapResolution { get; }
        int DetailResolution { get; }
        float DetailObjectDensity { get; }
        int AlphamapResolution { get; }
        int AlphamapCount { get; }
        DetailPrototype[] DetailPrototypes { get; }

        int[] GetSupportedLayers(int x, int y, int width, int height);
        Texture2D GetAlphamapTexture(int index);
        float[,] GetHeights(int x, int y, int width, int height);
        float[,,] GetAlphamaps(int x, int y, int width, int height);
        int[,] GetDetailLayer(int x, int y, int width, int height, int layer);
    }
}
