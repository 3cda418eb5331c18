using System;
using System.Collections.Generic;
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// Build threads may not touch the engine, so their data requests are queued here and answered
    /// on the host's main thread: Update reads each queued block, hands it to the request's handler
    /// and then calls the request's callback with it.
    /// </summary>
    public class TerrainDataStreamer : IDisposable
    {
        public class LoadRequest<T>
        {
            public delegate void ResultHandler(int layer, Rect rect, T result, uint version);

            public readonly ITerrainData Terrain;
            public readonly uint Version;
            public readonly int Layer;
            public readonly int CellHash;
            public readonly Rect Rect;
            public readonly ResultHandler Handler;
            public readonly Action<T> Callback;

            public LoadRequest(ITerrainData terrain, uint version, int layer, int cellHash, Rect rect, ResultHandler handler, Action<T> callback)
            {
                Terrain = terrain;
                Version = version;
                Layer = layer;
                CellHash = cellHash;
                Rect = rect;
                Handler = handler;
                Callback = callback;
            }
        }

        private delegate T Reader<T>(ITerrainData terrain, int x, int y, int width, int height, int layer);

        private readonly object _lock = new object();
        /// <summary>
        /// Each queued request reads its block and returns the call of its callback.
        /// </summary>
        private List<Func<Action>> _requests = new List<Func<Action>>();
        private List<Action> _answered = new List<Action>();
        private bool _isDisposed;

        public void RequestHeightMap(LoadRequest<float[,]> request) => Enqueue(request, ReadHeights);

        public void RequestAlphamap(LoadRequest<float[,,]> request) => Enqueue(request, ReadAlphamaps);

        public void RequestDetailmap(LoadRequest<int[,]> request) => Enqueue(request, ReadDetailLayer);

        public void RequestSupportedLayers(LoadRequest<int[]> request) => Enqueue(request, ReadSupportedLayers);

        /// <summary>
        /// Called once a frame on the main thread. A request made inside a callback is answered by a
        /// later Update.
        /// </summary>
        public void Update()
        {
            UpdateDataOnly();
            List<Action> answered;
            lock (_lock)
            {
                answered = _answered;
                _answered = new List<Action>();
            }
            foreach (var callback in answered) callback();
        }

        /// <summary>
        /// Reads the queued blocks and hands them to their handlers. The callbacks wait for Update.
        /// </summary>
        public void UpdateDataOnly()
        {
            List<Func<Action>> requests;
            lock (_lock)
            {
                requests = _requests;
                _requests = new List<Func<Action>>();
            }
            foreach (var request in requests)
            {
                var callback = request();
                lock (_lock) if (!_isDisposed) _answered.Add(callback);
            }
        }

        public void ReloadHeightmap(ITerrainData terrain, HeightmapRect rect, LoadRequest<float[,]>.ResultHandler handler)
        {
            Reload(terrain, (Rect)rect, -1, handler, ReadHeights);
        }

        public void ReloadAlphamaps(ITerrainData terrain, AlphamapRect rect, LoadRequest<float[,,]>.ResultHandler handler)
        {
            Reload(terrain, (Rect)rect, -1, handler, ReadAlphamaps);
        }

        public void ReloadDetailmap(ITerrainData terrain, DetailmapRect rect, int layer, LoadRequest<int[,]>.ResultHandler handler)
        {
            Reload(terrain, (Rect)rect, layer, handler, ReadDetailLayer);
        }

        /// <summary>
        /// Drops what is queued; requests after it are ignored.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _isDisposed = true;
                _requests.Clear();
                _answered.Clear();
            }
        }

        private void Enqueue<T>(LoadRequest<T> request, Reader<T> read)
        {
            lock (_lock)
            {
                if (_isDisposed) return;
                _requests.Add(() =>
                {
                    T result = Read(request.Terrain, request.Rect, request.Layer, request.Version, request.Handler, read);
                    return () => request.Callback?.Invoke(result);
                });
            }
        }

        /// <summary>
        /// Runs on the main thread during a Refresh: the block is read and handed on at once. An empty
        /// rect reads nothing, and without a handler there is no one to hand it to.
        /// </summary>
        private static void Reload<T>(ITerrainData terrain, Rect rect, int layer, LoadRequest<T>.ResultHandler handler, Reader<T> read)
        {
            if (handler == null || rect.width <= 0 || rect.height <= 0) return;
            Read(terrain, rect, layer, 0, handler, read);
        }

        private static T Read<T>(ITerrainData terrain, Rect rect, int layer, uint version, LoadRequest<T>.ResultHandler handler, Reader<T> read)
        {
            T result = read(terrain, (int)rect.x, (int)rect.y, (int)rect.width, (int)rect.height, layer);
            handler?.Invoke(layer, rect, result, version);
            return result;
        }

        private static float[,] ReadHeights(ITerrainData terrain, int x, int y, int width, int height, int layer) => terrain.GetHeights(x, y, width, height);

        private static float[,,] ReadAlphamaps(ITerrainData terrain, int x, int y, int width, int height, int layer) => terrain.GetAlphamaps(x, y, width, height);

        private static int[,] ReadDetailLayer(ITerrainData terrain, int x, int y, int width, int height, int layer) => terrain.GetDetailLayer(x, y, width, height, layer);

        private static int[] ReadSupportedLayers(ITerrainData terrain, int x, int y, int width, int height, int layer) => terrain.GetSupportedLayers(x, y, width, height);
    }
}
