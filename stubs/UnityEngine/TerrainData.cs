// Stand-in for the Unity engine's TerrainData and DetailPrototype, which cannot run outside the engine:
// a plain holder of the terrain that the host edits. Heights, detail layers and alphamaps are kept in
// the engine's [y, x] layout. Only the members that the library, its tests and its example call.
using System;
using System.Collections.Generic;

namespace UnityEngine {

  public class DetailPrototype {
    public float minWidth = 1, maxWidth = 2, minHeight = 1, maxHeight = 2;
    public float noiseSpread = 0.1f;
    public Color healthyColor = new Color(0.26f, 0.98f, 0.16f);
    public Color dryColor = new Color(0.8f, 0.74f, 0.1f);
    public bool useInstancing;
  }

  public class TerrainData : Object {

    float[,] _heights = new float[33, 33];
    readonly List<int[,]> _detailLayers = new List<int[,]>();
    DetailPrototype[] _detailPrototypes = new DetailPrototype[0];
    float[,,] _alphamaps = new float[16, 16, 1];
    readonly Texture2D[] _alphamapTextures = { new Texture2D() };

    public Vector3 size = new Vector3(32, 32, 32);

    public Bounds bounds => new Bounds(size * 0.5f, size);

    public int heightmapResolution {
      get => _heights.GetLength(0);
      set => _heights = new float[value, value];
    }

    public Vector3 heightmapScale => new Vector3(size.x / (heightmapResolution - 1), size.y, size.z / (heightmapResolution - 1));

    public int detailResolution { get; private set; } = 32;

    /// <summary>
    /// This stub drops resolutionPerPatch, unlike Unity, which keeps it as
    /// detailResolutionPerPatch.
    /// </summary>
    public void SetDetailResolution(int detailResolution, int resolutionPerPatch) {
      this.detailResolution = detailResolution;
      for (int i = 0; i < _detailLayers.Count; i++) _detailLayers[i] = new int[detailResolution, detailResolution];
    }

    public DetailPrototype[] detailPrototypes {
      // The stub hands back the array it holds, so changing a prototype through it takes effect at
      // once; Unity's getter returns a copy, and changes count only once the array is assigned
      // back.
      get => _detailPrototypes;
      set {
        _detailPrototypes = value;
        while (_detailLayers.Count > value.Length) _detailLayers.RemoveAt(_detailLayers.Count - 1);
        while (_detailLayers.Count < value.Length) _detailLayers.Add(new int[detailResolution, detailResolution]);
      }
    }

    public int alphamapResolution => _alphamaps.GetLength(0);

    public int alphamapLayers => _alphamaps.GetLength(2);

    /// <summary>
    /// A rect past the map throws IndexOutOfRangeException from the array here; Unity throws
    /// ArgumentException.
    /// </summary>
    public float[,] GetHeights(int xBase, int yBase, int width, int height) {
      var result = new float[height, width];
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) result[y, x] = _heights[yBase + y, xBase + x];
      return result;
    }

    public void SetHeights(int xBase, int yBase, float[,] heights) {
      for (int y = 0; y < heights.GetLength(0); y++)
        for (int x = 0; x < heights.GetLength(1); x++) _heights[yBase + y, xBase + x] = heights[y, x];
    }

    public int[,] GetDetailLayer(int xBase, int yBase, int width, int height, int layer) {
      var result = new int[height, width];
      for (int y = 0; y < height; y++)
        for (int x = 0; x < width; x++) result[y, x] = _detailLayers[layer][yBase + y, xBase + x];
      return result;
    }

    public void SetDetailLayer(int xBase, int yBase, int layer, int[,] details) {
      for (int y = 0; y < details.GetLength(0); y++)
        for (int x = 0; x < details.GetLength(1); x++) _detailLayers[layer][yBase + y, xBase + x] = details[y, x];
    }

    /// <summary>
    /// The detail layers with any non-zero density inside the rect.
    /// </summary>
    public int[] GetSupportedLayers(int xBase, int yBase, int totalWidth, int totalHeight) {
      var layers = new List<int>();
      for (int layer = 0; layer < _detailLayers.Count; layer++) {
        bool found = false;
        for (int y = yBase; y < yBase + totalHeight && !found; y++)
          for (int x = xBase; x < xBase + totalWidth && !found; x++) found = _detailLayers[layer][y, x] != 0;
        if (found) layers.Add(layer);
      }
      return layers.ToArray();
    }

    public float[,,] GetAlphamaps(int x, int y, int width, int height) {
      var result = new float[height, width, alphamapLayers];
      for (int j = 0; j < height; j++)
        for (int i = 0; i < width; i++)
          for (int l = 0; l < alphamapLayers; l++) result[j, i, l] = _alphamaps[y + j, x + i, l];
      return result;
    }

    /// <summary>
    /// Counts an update on every alphamap texture.
    /// </summary>
    public void SetAlphamaps(int x, int y, float[,,] map) {
      for (int j = 0; j < map.GetLength(0); j++)
        for (int i = 0; i < map.GetLength(1); i++)
          for (int l = 0; l < alphamapLayers; l++) _alphamaps[y + j, x + i, l] = map[j, i, l];
      foreach (var texture in _alphamapTextures) texture.IncrementUpdateCount();
    }

    /// <summary>
    /// One texture holds four layers.
    /// </summary>
    public Texture2D GetAlphamapTexture(int index) => _alphamapTextures[index];

  }

}
