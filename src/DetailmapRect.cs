/*
 * Converts between world-space terrain rectangles and detail-map cell indices at a TerrainData's
 * DetailResolution. The conversion scales by resolution over Size on X and Z, rounds per
 * RoundingMethod, applies padding and then clamps into [0, DetailResolution]; ToTerrainRect scales
 * back without rounding. The Rect constructor and the explicit Rect cast move the same four
 * integers to and from UnityEngine.Rect.
 */
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    public struct DetailmapRect
    {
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

        public DetailmapRect(in Rect rect)
        {
            // Casting truncates toward zero, so for example x 2.9 becomes 2; a rect produced by
            // the Rect cast round-trips exactly.
            X = (int)rect.x;
            Y = (int)rect.y;
            Width = (int)rect.width;
            Height = (int)rect.height;
        }

        public DetailmapRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public DetailmapRect(in TerrainRect rect, TerrainData terrain, RoundingMethod rounding = RoundingMethod.Adjacent, int padding = 0)
        {
            var detailRes = terrain.DetailResolution;
            var size = terrain.Size;

            X = Mathf.FloorToInt(rect.X / size.x * detailRes);
            Y = Mathf.FloorToInt(rect.Y / size.z * detailRes);
            
            if (rounding == RoundingMethod.Cover)
            {
                // Cover ceils the far edge so that partly covered cells are included, while
                // Adjacent floors it and leaves them out; for example, an XMax that maps to 63.4
                // gives 64 or 63.
                Width = Mathf.CeilToInt(rect.XMax / size.x * detailRes) - X;
                Height = Mathf.CeilToInt(rect.YMax / size.z * detailRes) - Y;
            }
            else
            {
                Width = Mathf.FloorToInt(rect.XMax / size.x * detailRes) - X;
                Height = Mathf.FloorToInt(rect.YMax / size.z * detailRes) - Y;
            }

            // Padding is applied before clamping: padding 2 on X 1 yields X -1 and Width + 4, and
            // Clamp then cuts X back to 0, leaving Width + 3.
            if (padding != 0)
                Expand(padding);

            Clamp(terrain);
        }

        public void Clamp(TerrainData terrain)
        {
            if (X < 0) { Width += X; X = 0; }
            if (Y < 0) { Height += Y; Y = 0; }

            var resolution = terrain.DetailResolution;

            // Writing XMax recomputes Width from the current X, so the far edge lands exactly on
            // DetailResolution.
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
            var fDRes = (float)terrain.DetailResolution;
            var size = terrain.Size;
            return new TerrainRect(X / fDRes * size.x, Y / fDRes * size.z, Width / fDRes * size.x, Height / fDRes * size.z);
        }

        public override string ToString()
        {
            return string.Format("({0},{1} : {2}x{3})", X, Y, Width, Height);
        }

        public static explicit operator Rect(DetailmapRect detailmapRect) => new Rect(detailmapRect.X, detailmapRect.Y, detailmapRect.Width, detailmapRect.Height);
    }
}
