using System;
using UnityEngine;
using BrisaFen.Rendering.Nature.Spawning;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// One detail prototype as the builder sees it: a copy of what the build reads, so that build
    /// threads never touch the engine's prototype.
    /// </summary>
    public class TerrainDetail : IDisposable
    {
        public struct Settings
        {
            public Material MaterialOverride;
        }

        public readonly TerrainData TerrainData;
        public readonly int Index;

        /// <summary>
        /// Null unless one is set; the build then places the instances with a Spawner.
        /// </summary>
        public ISpawner Spawner { get; set; }

        public float MinWidth { get; private set; }
        public float MaxWidth { get; private set; }
        public float MinHeight { get; private set; }
        public float MaxHeight { get; private set; }
        public bool SupportsIndirectInstancing { get; private set; }
        public Settings DetailSettings { get; private set; }

        /// <summary>
        /// IsDirty tells that the last Refresh changed anything, RequiresRebuild that it changed the
        /// spawned instances.
        /// </summary>
        public bool IsDirty { get; private set; }
        public bool RequiresRebuild { get; private set; }

        private DetailColor _color;
        private DetailNoiseSpread _noiseSpread;

        public TerrainDetail(TerrainData terrainData, DetailPrototype prototype, int index, Settings settings)
        {
            TerrainData = terrainData;
            Index = index;
            Refresh(prototype, settings);
        }

        public void Refresh(DetailPrototype prototype, Settings settings)
        {
            RequiresRebuild = (MinWidth, MaxWidth, MinHeight, MaxHeight, _noiseSpread.NoiseSpread, _color.DryColor, _color.HealthyColor, SupportsIndirectInstancing)
                != (prototype.minWidth, prototype.maxWidth, prototype.minHeight, prototype.maxHeight, prototype.noiseSpread, prototype.dryColor, prototype.healthyColor, prototype.useInstancing);
            IsDirty = RequiresRebuild || DetailSettings.MaterialOverride != settings.MaterialOverride;

            MinWidth = prototype.minWidth;
            MaxWidth = prototype.maxWidth;
            MinHeight = prototype.minHeight;
            MaxHeight = prototype.maxHeight;
            SupportsIndirectInstancing = prototype.useInstancing;
            _color = new DetailColor(prototype.dryColor, prototype.healthyColor);
            _noiseSpread = new DetailNoiseSpread(prototype.noiseSpread);
            DetailSettings = settings;
        }

        /// <summary>
        /// Gives the detail's DetailColor or DetailNoiseSpread.
        /// </summary>
        public T GetProperty<T>()
        {
            if (typeof(T) == typeof(DetailColor)) return (T)(object)_color;
            if (typeof(T) == typeof(DetailNoiseSpread)) return (T)(object)_noiseSpread;
            throw new NotSupportedException(typeof(T).Name);
        }

        public void Dispose()
        {
            Spawner = null;
        }
    }
}
