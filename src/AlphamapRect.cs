/*
 * Maps a world-space rectangle on a TerrainData onto alphamap texel indices and back. The
 * constructor scales X by AlphamapResolution over Size.x and Y by AlphamapResolution over Size.z.
 * It then rounds the edges by the chosen method, widens the rect by any padding and clamps it to
 * the map, so the result can index Alphamaps directly. The Rect cast hands the same integers to
 * overlap tests and streaming requests.
 */
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    public struct AlphamapRect
    {
        /// <summary>
        /// Adjacent floors the far edge, so a texel that is only partly covered on that side is
        /// dropped; Cover ceils the far edge, so that texel is kept.
        /// </summary>
        public enum RoundingMethod
        {
            Adjacent,
            Cover
        }

        public int X;
        public int Y;
        public int Width;
        public int Height;

        public int XMin { get => X; set => X = value; }
        public int YMin { get => Y; set => Y = value; }
        public int XMax { get => X + Width; set => Width = value - X; }
        public int YMax { get => Y + Height; set => Height = value - Y; }

        public AlphamapRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public AlphamapRect(in TerrainRect rect, TerrainData terrain, RoundingMethod rounding = RoundingMethod.Adjacent, int padding = 0)
        {
            var alphamapRes = terrain.AlphamapResolution;
            var size = terrain.Size;

            // Example: Size.x 1000, resolution 512 and a rect from 100 to 300 give X = floor(51.2)
            // = 51, an Adjacent width of 153 - 51 = 102 and a Cover width of 154 - 51 = 103.
            X = Mathf.FloorToInt(rect.X / size.x * alphamapRes);
            Y = Mathf.FloorToInt(rect.Y / size.z * alphamapRes);

            if (rounding == RoundingMethod.Cover)
            {
                Width = Mathf.CeilToInt(rect.XMax / size.x * alphamapRes) - X;
                Height = Mathf.CeilToInt(rect.YMax / size.z * alphamapRes) - Y;
            }
            else
            {
                Width = Mathf.FloorToInt(rect.XMax / size.x * alphamapRes) - X;
                Height = Mathf.FloorToInt(rect.YMax / size.z * alphamapRes) - Y;
            }

            if (padding != 0)
                Expand(padding);

            Clamp(terrain);
        }

        /// <summary>
        /// Compares the raw texel coordinates of both rects without rescaling between the alphamap
        /// and detail resolutions.
        /// </summary>
        public bool Overlaps(in DetailmapRect other)
        {
            return ((Rect)this).Overlaps((Rect)other);
        }

        public void Clamp(TerrainData terrain)
        {
            // A negative origin is cut off while XMax stays where it was; for example X -3 with
            // Width 10 becomes X 0 with Width 7.
            if (X < 0) { Width += X; X = 0; }
            if (Y < 0) { Height += Y; Y = 0; }

            var resolution = terrain.AlphamapResolution;

            if (XMax > resolution) XMax = resolution;
            if (YMax > resolution) YMax = resolution;
        }

        public void Expand(int padding)
        {
            X -= padding;
            Y -= padding;
            Width += padding * 2;
            Height += padding * 2;
        }

        public TerrainRect ToTerrainRect(TerrainData terrain)
        {
            var fAres = (float)terrain.AlphamapResolution;
            var size = terrain.Size;
            return new TerrainRect(X / fAres * size.x, Y / fAres * size.z, Width / fAres * size.x, Height / fAres * size.z);
        }

        public override string ToString()
        {
            return string.Format("({0},{1} : {2}x{3})", X, Y, Width, Height);
        }

        public static explicit operator Rect(AlphamapRect alphamapRect) => new Rect(alphamapRect.X, alphamapRect.Y, alphamapRect.Width, alphamapRect.Height);
    }
}
