using UnityEngine;

namespace BrisaFen.Rendering.Nature
{
    /// <summary>
    /// A rect on the terrain in terrain-local world units, along x and z. XMax and YMax are
    /// exclusive: X + Width.
    /// </summary>
    public struct TerrainRect
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;

        public float XMin { get => X; set => X = value; }
        public float YMin { get => Y; set => Y = value; }
        public float XMax { get => X + Width; set => Width = value - X; }
        public float YMax { get => Y + Height; set => Height = value - Y; }

        public TerrainRect(float x, float y, float width, float height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Rects that only touch at an edge do not overlap.
        /// </summary>
        public bool Overlaps(in TerrainRect other)
        {
            return other.XMax > X && other.X < XMax && other.YMax > Y && other.Y < YMax;
        }

        /// <summary>
        /// A flat box at height 0: the rect's y becomes z.
        /// </summary>
        public static implicit operator Bounds(TerrainRect rect) => new Bounds(new Vector3(rect.X + rect.Width / 2, 0, rect.Y + rect.Height / 2), new Vector3(rect.Width, 0, rect.Height));
    }
}
