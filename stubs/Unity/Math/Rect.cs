// Stand-in for UnityEngine.Rect: Unity's 2D rectangle (x, y, width, height).
using System;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        float _xMin, _yMin, _width, _height;

        public Rect(float x, float y, float width, float height) { _xMin = x; _yMin = y; _width = width; _height = height; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _xMin; set => _xMin = value; }
        public float y { get => _yMin; set => _yMin = value; }
        /// <summary>
        /// Read-only here, whereas Unity's Rect.width can be set; setting xMax or xMin changes it
        /// instead.
        /// </summary>
        public float width => _width;
        public float height { get => _height; set => _height = value; }
        public Vector2 position { get => new Vector2(_xMin, _yMin); set { _xMin = value.x; _yMin = value.y; } }
        /// <summary>
        /// size, center, min and max have no setters here, unlike Unity's Rect.
        /// </summary>
        public Vector2 size => new Vector2(_width, _height);
        public Vector2 center => new Vector2(_xMin + _width / 2f, _yMin + _height / 2f);
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public float xMin { get => _xMin; set { float oldMax = xMax; _xMin = value; _width = oldMax - _xMin; } }
        public float yMin { get => _yMin; set { float oldMax = yMax; _yMin = value; _height = oldMax - _yMin; } }
        public float xMax { get => _width + _xMin; set => _width = value - _xMin; }
        public float yMax { get => _height + _yMin; set => _height = value - _yMin; }

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect lhs, Rect rhs) => lhs.Equals(rhs);
        public static bool operator !=(Rect lhs, Rect rhs) => !lhs.Equals(rhs);

        public bool Equals(Rect other) => x.Equals(other.x) && y.Equals(other.y) && width.Equals(other.width) && height.Equals(other.height);
        public override bool Equals(object other) => other is Rect r && Equals(r);
        public override int GetHashCode() => x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }
}
