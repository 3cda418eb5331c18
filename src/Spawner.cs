using UnityEngine;

namespace BrisaFen.Rendering.Nature.Spawning {

  /// <summary>
  /// Places a cell's instances of one detail layer from its detail map. A texel of density d gets
  /// round(d x TerrainData.Density) instances, each jittered inside its texel by numbers made from the
  /// layer, the texel and the instance's index, so that the same terrain gives the same details on
  /// every build.
  /// </summary>
  public class Spawner : ISpawner {

    public readonly TerrainDetail Detail;

    public Spawner(TerrainDetail detail) {
      Detail = detail;
    }

    public int GetCapacity(TerrainData terrainData, TerrainRect rect) {
      Detailmap detailmap = GetDetailmap(terrainData);
      // Adjacent rounding, so that two neighbouring cells never share a texel.
      DetailmapRect texels = new DetailmapRect(rect, terrainData);
      int capacity = 0;
      for (int x = texels.X; x < texels.XMax; x++) {
        for (int y = texels.Y; y < texels.YMax; y++) capacity += Mathf.RoundToInt(detailmap[x, y] * terrainData.Density);
      }
      return capacity;
    }

    public void Spawn(TerrainData terrainData, TerrainRect rect, ref SpawnResult result) {
      Detailmap detailmap = GetDetailmap(terrainData);
      DetailmapRect texels = new DetailmapRect(rect, terrainData);
      float texelWidth = terrainData.Size.x / terrainData.DetailResolution;
      float texelLength = terrainData.Size.z / terrainData.DetailResolution;
      int count = 0;
      for (int x = texels.X; x < texels.XMax; x++) {
        for (int y = texels.Y; y < texels.YMax; y++) {
          int instances = Mathf.RoundToInt(detailmap[x, y] * terrainData.Density);
          for (int i = 0; i < instances && count < result.Instances.Length; i++) {
            uint seed = Hash(Hash(Hash(Hash((uint)Detail.Index) + (uint)x) + (uint)y) + (uint)i);
            float px = (x + Random(seed, 0)) * texelWidth;
            float pz = (y + Random(seed, 1)) * texelLength;
            Vector3 position = new Vector3(px, terrainData.Surface.GetHeight(px, pz), pz);
            float width = Mathf.Lerp(Detail.MinWidth, Detail.MaxWidth, Random(seed, 2));
            float height = Mathf.Lerp(Detail.MinHeight, Detail.MaxHeight, Random(seed, 3));
            Quaternion rotation = Quaternion.AngleAxis(Random(seed, 4) * 360f, Vector3.up);
            result.Instances[count++] = Matrix4x4.TRS(position, rotation, new Vector3(width, height, width));
          }
        }
      }
      result.Count = count;
    }

    Detailmap GetDetailmap(TerrainData terrainData) {
      Detailmap[] detailmaps = terrainData.Detailmaps;
      if (terrainData.IsDisposed || detailmaps == null || detailmaps[Detail.Index].IsDisposed) throw new TerrainDataDisposedException();
      return detailmaps[Detail.Index];
    }

    /// <summary>
    /// A number in [0, 1) for one channel of a seed.
    /// </summary>
    static float Random(uint seed, uint channel) {
      return (Hash(seed + channel * 0x9E3779B9u) >> 8) / 16777216f;
    }

    static uint Hash(uint value) {
      value ^= value >> 16;
      value *= 0x7FEB352Du;
      value ^= value >> 15;
      value *= 0x846CA68Bu;
      value ^= value >> 16;
      return value;
    }

  }

}
