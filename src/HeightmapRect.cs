/*
 * Converts world-space terrain rectangles into heightmap sample indices at a TerrainData's
 * HeightmapResolution and back. It follows the same scale, round, pad and clamp sequence as the
 * other map rects. RefreshHeightmap hands the result to the streamer, and clamping keeps it inside
 * [0, HeightmapResolution] on both axes.
 */
using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    public struct HeightmapRect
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

        public HeightmapRect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public HeightmapRect(in TerrainRect rect, TerrainData terrain, RoundingMethod rounding = RoundingMethod.Adjacent, int padding = 0)
        {
            var heightmapRes = terrain.HeightmapResolution;
            var size = terrain.Size;

            // The origin is always floored, so with Size.x 1000 and resolution 513 an X of 100
            // maps to floor(51.3) = 51.
            X = Mathf.FloorToInt(rect.X / size.x * heightmapRes);
            Y = Mathf.FloorToInt(rect.Y / size.z * heightmapRes);

            if (rounding == RoundingMethod.Cover)
            {
                Width = Mathf.CeilToInt(rect.XMax / size.x * heightmapRes) - X;
                Height = Mathf.CeilToInt(rect.YMax / size.z * heightmapRes) - Y;
            }
            else
            {
                Width = Mathf.FloorToInt(rect.XMax / size.x * heightmapRes) - X;
                Height = Mathf.FloorToInt(rect.YMax / size.z * heightmapRes) - Y;
            }

            // Zero padding skips Expand; a negative value shrinks the rect by that many samples on
            // each side.
            if (padding != 0)
                Expand(padding);

            Clamp(terrain);
        }

        public void Clamp(TerrainData terrain)
        {
            // A negative origin is trimmed to zero and the size is reduced by the overshoot, which
            // keeps the far edge fixed.
            if (X < 0) { Width += X; X = 0; }
            if (Y < 0) { Height += Y; Y = 0; }

            var resolution = terrain.HeightmapResolution;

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
            // Example: X 51 at resolution 513 and Size.x 1000 maps back to about 99.4 rather than
            // the original 100, because the rounding is not undone.
            var fRes = (float)terrain.HeightmapResolution;
            var size = terrain.Size;
            return new TerrainRect(X / fRes * size.x, Y / fRes * size.z, Width / fRes * size.x, Height / fRes * size.z);
        }

        public override string ToString()
        {
            return string.Format("({0},{1} : {2}x{3})", X, Y, Width, Height);
        }

        public static explicit operator Rect(HeightmapRect heightmapRect) => new Rect(heightmapRect.X, heightmapRect.Y, heightmapRect.Width, heightmapRect.Height);
    }
}
