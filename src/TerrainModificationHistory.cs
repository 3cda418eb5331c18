using System.Threading.Tasks;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// Tells, after a Refresh of the detail maps, which detail layers changed within a terrain rect:
    /// each layer's Detailmap against its PreviousDetailmap, line by line over the rect.
    /// </summary>
    internal class TerrainModificationHistory
    {
        private readonly TerrainData _terrainData;
        private readonly bool _multiThreaded;

        public TerrainModificationHistory(TerrainData terrainData, bool enableThreads)
        {
            _terrainData = terrainData;
            _multiThreaded = enableThreads;
        }

        /// <summary>
        /// Indexed by layer, true where the layer changed. The detail maps are indexed [x, y], so a
        /// line is one x of the rect's detail texels.
        /// </summary>
        public bool[] GetChangedDetailLayers(in TerrainRect rect)
        {
            var detailmapRect = new DetailmapRect(rect, _terrainData, DetailmapRect.RoundingMethod.Cover);
            var current = _terrainData.Detailmaps;
            var previous = _terrainData.PreviousDetailmaps;
            var changed = new bool[current.Length];

            void CompareLayer(int layer)
            {
                for (int x = detailmapRect.X; x < detailmapRect.XMax && !changed[layer]; x++)
                    changed[layer] = current[layer].Compare(previous[layer], x) != 0;
            }

            if (_multiThreaded) Parallel.For(0, changed.Length, CompareLayer);
            else for (int layer = 0; layer < changed.Length; layer++) CompareLayer(layer);
            return changed;
        }
    }
}
