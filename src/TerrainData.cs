/*
 * Mirrors an ITerrainData source into CPU-side buffers of heights, alphamaps and per-prototype
 * detail maps, and reports through RequiresRebuild and PrototypesChanged what changed. Refresh
 * runs the steps selected by RefreshFlags. When the height, detail and alphamap steps reload, each
 * bumps a version, keeps the old buffer as Previous, starts the new buffer from its contents and
 * asks the Streamer to reload the affected rect. Streamed results come back through the OnReceived
 * handlers, which write under the same lock the refresh steps hold while swapping, so a write
 * never lands in a buffer that is being replaced.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using System.Threading.Tasks;
using BrisaFen.Memory;
using BrisaFen.Threading;

namespace BrisaFen.Rendering.Nature
{
    public class TerrainDataDisposedException : ObjectDisposedException
    {
        public TerrainDataDisposedException() : base("Terrain Data")
        {
        }

        public TerrainDataDisposedException(string objectName) : base(objectName)
        {
        }
    }

    public class TerrainData
    {
        /// <summary>
        /// Bit flags: All (63) is the OR of the six single flags, and ShouldRefresh tests each bit
        /// on its own, so any combination is valid.
        /// </summary>
        [Flags]
        public enum RefreshFlags
        {
            None = 0,
            Bounds = 1,
            Heightmap = 2,
            Prototypes = 4,
            Detailmap = 8,
            Alphamaps = 16,
            Settings = 32,
            All = 63
        }

        public readonly ITerrainData Terrain;
        public readonly TerrainDataStreamer Streamer;
        internal readonly TerrainSurface Surface;
        internal readonly TerrainModificationHistory Modifications;
        /// <summary>
        /// World size of one heightmap texel on X and Z, with the full terrain height on Y; it is
        /// set once in the constructor and not updated by later Refresh calls.
        /// </summary>
        internal readonly Vector3 HeightmapTexelSize;

        /// <summary>
        /// Incremented each time the alphamap buffers are swapped and stamped on every alphamap
        /// request made afterwards.
        /// </summary>
        public uint AlphamapsVersion { get; private set; } = 0;

        public uint HeightmapVersion { get; private set; } = 0;

        public uint DetailmapsVersion { get; private set; } = 0;

        /// <summary>
        /// The last seen updateCount of each alphamap texture, indexed by alphamap;
        /// AlphamapsChanged compares against it to detect edits.
        /// </summary>
        private uint[] _alphamapsHashes;

        /// <summary>
        /// Each lock guards one buffer family: the refresh step that swaps those buffers takes it,
        /// and so does the handler that writes streamed data into them.
        /// </summary>
        private object _alphamapsLock = new object();
        private object _heightsLock = new object();
        private object _detailTexturesLock = new object();

        private readonly bool _multiThreaded;
        private TerrainDetail.Settings _settings;

        /// <summary>
        /// Stored once so that every request reuses the same delegate instead of allocating a new
        /// one from the method group.
        /// </summary>
        private TerrainDataStreamer.LoadRequest<int[,]>.ResultHandler _onReceivedDetailmap;
        private TerrainDataStreamer.LoadRequest<float[,]>.ResultHandler _onReceivedHeightmap;
        private TerrainDataStreamer.LoadRequest<float[,,]>.ResultHandler _onReceivedAlphamap;

        public float Density { get; private set; }
        public Bounds LocalBounds { get; private set; }
        public Vector3 Position { get; private set; }
        public Vector3 Size { get; private set; }

        public int DetailResolution { get; private set; }
        public TerrainDetail[] DetailPrototypes { get; private set; }
        public Detailmap[] Detailmaps { get; private set; }
        public Detailmap[] PreviousDetailmaps { get; private set; }

        public int HeightmapResolution { get; private set; }
        public UnmanagedArray<float> Heights { get; private set; }
        public UnmanagedArray<float> PreviousHeights { get; private set; }
        public Vector3 HeightmapScale { get; private set; }
        public Material GrassBillboardMaterial { get; private set; }

        public int AlphamapResolution { get; private set; }
        public UnmanagedArray<float> Alphamaps { get; private set; }
        public UnmanagedArray<float> PreviousAlphamaps { get; private set; }

        /// <summary>
        /// Both flags are reset at the start of each Refresh and raised by its steps; DontRebuild
        /// clears only RequiresRebuild.
        /// </summary>
        internal bool RequiresRebuild { get; private set; }
        internal bool PrototypesChanged { get; private set; }
        public bool IsDisposed { get; private set; }

        public TerrainData(ITerrainData terrain, TerrainDataStreamer streamer, TerrainDetail.Settings settings, bool enableThreads)
        {
            Terrain = terrain;
            Streamer = streamer;
            _settings = settings;
            _multiThreaded = enableThreads;
            Surface = new TerrainSurface(this);
            Modifications = new TerrainModificationHistory(this, enableThreads);

            _onReceivedAlphamap = OnReceivedAlphamap;
            _onReceivedDetailmap = OnReceivedDetailmap;
            _onReceivedHeightmap = OnReceivedHeightmap;

            // Must precede the texel-size computation below, because Size and HeightmapResolution
            // keep their default values until Refresh sets them.
            Refresh(RefreshFlags.All, default);

            RefreshMeshGenerator(settings);

            // for convenience they are cached.
            HeightmapTexelSize.x = Size.x / HeightmapResolution;
            // Y holds the whole terrain height rather than a per-texel value; X and Z divide
            // extent by resolution, for example 1000 / 513 ≈ 1.949.
            HeightmapTexelSize.y = Size.y;
            HeightmapTexelSize.z = Size.z / HeightmapResolution;
        }

        /// <summary>
        /// Reads row y, column x, so callers pass x before y while the layer stores its rows by y.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public byte GetDetailmap(UnmanagedArray<byte> layer, int x, int y)
        {
            return layer[y, x];
        }

        /// <summary>
        /// These requests stamp the version current at call time, use layer -1 where no layer
        /// applies, and pass the rect as a Rect in texel units together with this object's handler
        /// and the caller's callback.
        /// </summary>
        public void RequestAlphamap(int cellHash, in AlphamapRect rect, Action<float[,,]> callback)
        {
            Streamer.RequestAlphamap(new TerrainDataStreamer.LoadRequest<float[,,]>(Terrain, AlphamapsVersion, -1, cellHash, (Rect)rect, _onReceivedAlphamap, callback));
        }

        public void RequestSupportedLayers(int cellHash, in DetailmapRect rect, Action<int[]> callback)
        {
            // No handler is passed, so supported-layer results are never written into this object.
            Streamer.RequestSupportedLayers(new TerrainDataStreamer.LoadRequest<int[]>(Terrain, DetailmapsVersion, -1, cellHash, (Rect)rect, null, callback));
        }

        public void RequestDetailmap(int layer, int cellHash, in DetailmapRect rect, Action<int[,]> callback)
        {
            Streamer.RequestDetailmap(new TerrainDataStreamer.LoadRequest<int[,]>(Terrain, DetailmapsVersion, layer, cellHash, (Rect)rect, _onReceivedDetailmap, callback));
        }

        public void RequestHeightmap(int cellHash, in HeightmapRect rect, Action<float[,]> callback)
        {
            Streamer.RequestHeightMap(new TerrainDataStreamer.LoadRequest<float[,]>(Terrain, HeightmapVersion, -1, cellHash, (Rect)rect, _onReceivedHeightmap, callback));
        }

        /// <summary>
        /// Copies a streamed block into Alphamaps at the rect's origin; a block whose origin lies
        /// at or beyond the resolution is dropped.
        /// </summary>
        private void OnReceivedAlphamap(int layer, Rect rect, float[,,] alpha, uint version)
        {
            lock (_alphamapsLock)
            {
                int xBase = (int)rect.x;
                int yBase = (int)rect.y;
                int w = (int)rect.width;
                int h = (int)rect.height;

                // Read inside the lock, so a concurrent RefreshAlphamaps cannot swap the buffer
                // during the copy.
                var alphamaps = Alphamaps;
                if (xBase < AlphamapResolution && yBase < AlphamapResolution)
                {
                    // Each extent is the smallest of the rect size, the source size and the room
                    // left; for example, resolution 512, xBase 500 and a rect and source 32 wide
                    // give 12.
                    w = Mathf.Min(Mathf.Min(w, alpha.GetLength(1)), AlphamapResolution - xBase);
                    h = Mathf.Min(Mathf.Min(h, alpha.GetLength(0)), AlphamapResolution - yBase);

                    // Each alphamap layer is written by its own iteration, so parallel iterations
                    // touch disjoint elements; the lock stays held until all of them finish.
                    Parallel.For(0, Terrain.AlphamapCount, (mapIndex) =>
                    {
                        for (int x = 0; x < w; x++)
                        {
                            for (int y = 0; y < h; y++)
                            {
                                alphamaps[y + yBase, x + xBase, mapIndex] = alpha[y, x, mapIndex];
                            }
                        }
                    });
                }
            }
        }

        private void OnReceivedDetailmap(int layer, Rect rect, int[,] density, uint version)
        {
            lock (_detailTexturesLock)
            {
                // A layer beyond the current array, for example after the prototype count shrank,
                // is ignored.
                if (layer >= Detailmaps.Length)
                    return;

                var detailmap = Detailmaps[layer];

                // The Rect's floats are truncated to cells and clamped to DetailResolution, and an
                // empty result skips the copy.
                DetailmapRect detailmapRect = new DetailmapRect(rect);
                detailmapRect.Clamp(this);
                if (detailmapRect.Width == 0 || detailmapRect.Height == 0)
                    return;

                try
                {
                    // Source lengths come from the array read as [y, x], and the flip flag is
                    // passed through to CopyFrom. Failures are logged rather than rethrown, so one
                    // bad block does not escape the handler.
                    detailmap.CopyFrom(density, 0, 0, density.GetLength(1), density.GetLength(0), detailmapRect.X, detailmapRect.Y, detailmapRect.Width, detailmapRect.Height, true);
                }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        private unsafe void OnReceivedHeightmap(int layer, Rect rect, float[,] heights, uint version)
        {
            lock (_heightsLock)
            {
                int xBase = (int)rect.x;
                int yBase = (int)rect.y;
                int w = (int)rect.width;
                int h = (int)rect.height;

                var hr = HeightmapResolution;

                if (xBase < HeightmapResolution && yBase < HeightmapResolution)
                {
                    w = Mathf.Min(Mathf.Min(w, heights.GetLength(1)), HeightmapResolution - xBase);
                    h = Mathf.Min(Mathf.Min(h, heights.GetLength(0)), HeightmapResolution - yBase);

                    // Heights is written through a raw pointer with x as the outer index: source
                    // element [y, x] lands at flat index (x + xBase) * resolution + (y + yBase).
                    var heightsPtr = (float*)Heights.GetUnsafePtr();
                    for (int x = 0; x < w; x++) for (int y = 0; y < h; y++)
                        {
                            heightsPtr[(x + xBase) * hr + (y + yBase)] = heights[y, x];
                        }
                }
            }
        }

        /// <summary>
        /// A second call throws. Prototypes, both generations of each buffer and the Streamer are
        /// released, and the references are then nulled so that later access finds null rather than
        /// freed memory.
        /// </summary>
        internal void Dispose()
        {
            if (IsDisposed) throw new ObjectDisposedException("Terrain Data");
            IsDisposed = true;

            if (DetailPrototypes != null)
            {
                foreach (var det in DetailPrototypes)
                    if (det != null) det.Dispose();
            }

            PreviousHeights?.Dispose();
            Heights?.Dispose();
            PreviousAlphamaps?.Dispose();
            Alphamaps?.Dispose();

            if (PreviousDetailmaps != null)
                for (int i = 0; i < PreviousDetailmaps.Length; i++) PreviousDetailmaps[i]?.Dispose();
            if (Detailmaps != null)
                for (int i = 0; i < Detailmaps.Length; i++) Detailmaps[i]?.Dispose();

            Streamer.Dispose();

            DetailPrototypes = null;
            Detailmaps = null;
            Heights = null;
            Alphamaps = null;
            PreviousHeights = null;
            PreviousAlphamaps = null;
            PreviousDetailmaps = null;
        }

        /// <summary>
        /// Only a change of MaterialOverride forces a rebuild; other settings are just stored, and
        /// prototypes pick them up on their next refresh.
        /// </summary>
        internal void RefreshMeshGenerator(TerrainDetail.Settings settings)
        {
            if (_settings.MaterialOverride != settings.MaterialOverride) RequiresRebuild = true;
            _settings = settings;
        }

        internal void DontRebuild()
        {
            RequiresRebuild = false;
        }

        internal void Refresh(RefreshFlags flags, TerrainRect rect)
        {
            // Flags are cleared first, so they describe only what this call finds changed. Bounds
            // runs first because every rect conversion scales by Size, and Prototypes precedes
            // Detailmap because that step sizes its arrays from DetailPrototypes.
            RequiresRebuild = false;
            PrototypesChanged = false;
            if (ShouldRefresh(flags, RefreshFlags.Bounds)) RefreshBounds();
            if (ShouldRefresh(flags, RefreshFlags.Settings)) RefreshTerrainSettings();
            if (ShouldRefresh(flags, RefreshFlags.Heightmap)) RefreshHeightmap(rect);
            if (ShouldRefresh(flags, RefreshFlags.Prototypes)) RefreshPrototypes(true);
            if (ShouldRefresh(flags, RefreshFlags.Detailmap)) RefreshDetailmaps(rect);
            if (ShouldRefresh(flags, RefreshFlags.Alphamaps)) RefreshAlphamaps(rect);
        }

        private void RefreshBounds()
        {
            if (Position != Terrain.Position || LocalBounds != Terrain.LocalBounds || Size != Terrain.Size)
            {
                RequiresRebuild = true;
            }

            Position = Terrain.Position;
            LocalBounds = Terrain.LocalBounds;
            Size = Terrain.Size;
        }
        private void RefreshHeightmap(TerrainRect rect)
        {
            Profiling.ProfilerSampleScope.Begin("Refresh Height Map");
            if (Terrain.HeightmapScale != HeightmapScale || Terrain.HeightmapResolution != HeightmapResolution)
            {
                RequiresRebuild = true;
            }
            
            HeightmapScale = Terrain.HeightmapScale;
            HeightmapResolution = Terrain.HeightmapResolution;

            Streamer.UpdateDataOnly();

            lock (_heightsLock)
            {
                // Under the lock the version is bumped, the older Previous is freed, the current
                // buffer becomes Previous and a fresh current is allocated. Copy is then given the
                // new buffer and the full element count, so regions that are not reloaded keep
                // their values; on the first run Previous is a newly allocated buffer instead.
                HeightmapVersion++;
                PreviousHeights?.Dispose();
                PreviousHeights = Heights;
                Heights = new UnmanagedArray<float>(HeightmapResolution, HeightmapResolution);
                if (PreviousHeights != null) PreviousHeights.Copy(Heights, HeightmapResolution * HeightmapResolution);
                else PreviousHeights = new UnmanagedArray<float>(HeightmapResolution, HeightmapResolution);
            }

            // Only the rect, rounded to whole samples with Adjacent, is reloaded from the terrain.
            Streamer.ReloadHeightmap(Terrain, new HeightmapRect(rect, this, HeightmapRect.RoundingMethod.Adjacent), _onReceivedHeightmap);
            Profiling.ProfilerSampleScope.End();
        }

        private void RefreshTerrainSettings()
        {
            // A change in detail resolution or density invalidates both the built meshes and the
            // prototype data.
            if (Terrain.DetailResolution != DetailResolution)
            {
                RequiresRebuild = true;
                PrototypesChanged = true;
            }
            DetailResolution = Terrain.DetailResolution;
            if (Density != Terrain.DetailObjectDensity)
            {
                Density = Terrain.DetailObjectDensity;
                RequiresRebuild = true;
                PrototypesChanged = true;
            }
            if (Terrain.AlphamapResolution != AlphamapResolution) RequiresRebuild = true;
            AlphamapResolution = Terrain.AlphamapResolution;
            if (Terrain.HeightmapScale != HeightmapScale || Terrain.HeightmapResolution != HeightmapResolution)
            {
                RequiresRebuild = true;
            }

            HeightmapScale = Terrain.HeightmapScale;
            HeightmapResolution = Terrain.HeightmapResolution;
        }

        private void RefreshPrototypes(bool refreshArray)
        {
            if (Density != Terrain.DetailObjectDensity)
            {
                Density = Terrain.DetailObjectDensity;
                RequiresRebuild = true;
                PrototypesChanged = true;
            }

            // Taken when no array exists yet, or when refreshArray is set and the terrain's
            // prototype count differs.
            if (DetailPrototypes == null || (refreshArray && Terrain.DetailPrototypes.Length != DetailPrototypes.Length))
            {
                RequiresRebuild = true;
                PrototypesChanged = true;

                // When the prototype count changes, Previous is freed and dropped so that
                // CopyDetailTextureFrom reallocates it at the new length.
                if (PreviousDetailmaps != null)
                    for (int i = 0; i < PreviousDetailmaps.Length; i++) PreviousDetailmaps[i]?.Dispose();
                PreviousDetailmaps = null;
            }
            if (Terrain.DetailResolution != DetailResolution)
            {
                RequiresRebuild = true;
                PrototypesChanged = true;
            }
            DetailResolution = Terrain.DetailResolution;

            Profiling.ProfilerSampleScope.Begin("Copy Prototypes");
            // Old prototypes are disposed before they are replaced, and each new TerrainDetail
            // receives its index and the current settings.
            if (DetailPrototypes == null || (refreshArray && DetailPrototypes.Length != Terrain.DetailPrototypes.Length))
            {
                if (DetailPrototypes != null)
                    foreach (var det in DetailPrototypes)
                        if (det != null) det.Dispose();

                DetailPrototypes = new TerrainDetail[Terrain.DetailPrototypes.Length];
                for (int i = 0; i < DetailPrototypes.Length; i++)
                    DetailPrototypes[i] = new TerrainDetail(this, Terrain.DetailPrototypes[i], i, _settings);

                RequiresRebuild = true;
                PrototypesChanged = true;
            }
            else
            {
                // Otherwise each prototype refreshes in place; a dirty one marks prototypes as
                // changed, and only one that also reports RequiresRebuild forces a rebuild.
                for (int i = 0; i < DetailPrototypes.Length; i++)
                {
                    DetailPrototypes[i].Refresh(Terrain.DetailPrototypes[i], _settings);
                    if (DetailPrototypes[i].IsDirty)
                    {
                        PrototypesChanged = true;
                        if (DetailPrototypes[i].RequiresRebuild)
                            RequiresRebuild = true;
                    }
                }
            }
            Profiling.ProfilerSampleScope.End();
        }

        private void RefreshDetailmaps(TerrainRect rect)
        {
            Profiling.ProfilerSampleScope.Begin("Refresh Detail Maps");
            Streamer.UpdateDataOnly();

            lock (_detailTexturesLock)
            {
                DetailmapsVersion++;
                // A new array starts with null entries, and CopyDetailTextureFrom then gives each
                // layer fresh maps.
                if (Detailmaps == null || Detailmaps.Length != DetailPrototypes.Length)
                {
                    if (Detailmaps != null)
                        for (int i = 0; i < Detailmaps.Length; i++)
                            Detailmaps[i]?.Dispose();

                    Detailmaps = new Detailmap[DetailPrototypes.Length];
                    RequiresRebuild = true;
                }

                // Every layer is double-buffered, even though only some layers are reloaded below.
                for (int i = 0; i < Detailmaps.Length; i++) CopyDetailTextureFrom(Terrain, i);
            }

            var detailmapRect = new DetailmapRect(rect, this, DetailmapRect.RoundingMethod.Adjacent);
            // Layers the terrain reports for this rect are reloaded; each reported index must be
            // below Detailmaps.Length because it indexes flags.
            var supportedLayers = Terrain.GetSupportedLayers(detailmapRect.X, detailmapRect.Y, detailmapRect.Width, detailmapRect.Height);

            var flags = new bool[Detailmaps.Length];
            foreach (var layer in supportedLayers)
            {
                flags[layer] = true;
                Streamer.ReloadDetailmap(Terrain, detailmapRect, layer, _onReceivedDetailmap);
            }

            Profiling.ProfilerSampleScope.Begin("Clear");
            // Layers that were not reported are cleared over the rect instead of waiting for
            // streamed data.
            for (int i = 0; i < Detailmaps.Length; i++)
                if (!flags[i]) Detailmaps[i].Clear(detailmapRect);

            Profiling.ProfilerSampleScope.End();
            Profiling.ProfilerSampleScope.End();
        }

        private void RefreshAlphamaps(TerrainRect rect)
        {
            Profiling.ProfilerSampleScope.Begin("Refresh Alpha Maps");
            if (Terrain.AlphamapResolution != AlphamapResolution) RequiresRebuild = true;
            // A change in alphamap count replaces the hash array, so every hash restarts at zero.
            if (_alphamapsHashes == null || _alphamapsHashes.Length != Terrain.AlphamapCount)
                _alphamapsHashes = new uint[Terrain.AlphamapCount];

            AlphamapResolution = Terrain.AlphamapResolution;

            // Buffers are swapped and reloaded only when no buffer exists yet or when some
            // texture's updateCount has moved.
            if (AlphamapsChanged())
            {
                Streamer.UpdateDataOnly();

                lock (_alphamapsLock)
                {
                    AlphamapsVersion++;
                    PreviousAlphamaps?.Dispose();

                    PreviousAlphamaps = Alphamaps;
                    Alphamaps = new UnmanagedArray<float>(AlphamapResolution, AlphamapResolution, Terrain.AlphamapCount);
                    
                    // The element count is resolution squared times layer count, for example 512 ×
                    // 512 × 4 = 1,048,576.
                    if (PreviousAlphamaps != null) PreviousAlphamaps.Copy(Alphamaps, AlphamapResolution * AlphamapResolution * Terrain.AlphamapCount);
                    else PreviousAlphamaps = new UnmanagedArray<float>(AlphamapResolution, AlphamapResolution, Terrain.AlphamapCount);
                    
                    RequiresRebuild = true;
                }

                // Uses the default Adjacent rounding and no padding.
                Streamer.ReloadAlphamaps(Terrain, new AlphamapRect(rect, this), _onReceivedAlphamap);
            }

            Profiling.ProfilerSampleScope.End();
        }

        /// <summary>
        /// Every hash is updated even after a change is found, so all counts are recorded in one
        /// pass; with no buffer yet it returns true before reading any texture.
        /// </summary>
        private bool AlphamapsChanged()
        {
            lock (_alphamapsLock)
            {
                if (Alphamaps == null) return true;
                var changed = false;
                for (var i = 0; i < _alphamapsHashes.Length; i++)
                {
                    var alphamap = Terrain.GetAlphamapTexture(i);
                    if (_alphamapsHashes[i] != alphamap.updateCount)
                    {
                        _alphamapsHashes[i] = alphamap.updateCount;
                        changed = true;
                    }
                }
                return changed;
            }
        }
        /// <summary>
        /// Rotates one layer: the older Previous is freed, the current map becomes Previous and a
        /// new map of DetailResolution is filled from it through CopyTo. When there was no current
        /// map, Previous becomes a newly allocated map instead. It runs inside the detail lock, as
        /// RefreshDetailmaps calls it.
        /// </summary>
        private void CopyDetailTextureFrom(ITerrainData data, int layer)
        {
            // Allocated on first use at the current layer count.
            if (PreviousDetailmaps == null) PreviousDetailmaps = new Detailmap[Detailmaps.Length];

            PreviousDetailmaps[layer]?.Dispose();
            PreviousDetailmaps[layer] = Detailmaps[layer];

            Detailmaps[layer] = new Detailmap(DetailResolution);

            if (PreviousDetailmaps[layer] != null) PreviousDetailmaps[layer].CopyTo(Detailmaps[layer]);
            else PreviousDetailmaps[layer] = new Detailmap(DetailResolution);
        }

        private bool ShouldRefresh(RefreshFlags flags, RefreshFlags flag)
        {
            return (flags & flag) != 0;
        }
    }
}
