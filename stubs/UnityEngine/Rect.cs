// A plain stand-in for the Unity engine's Rect, written from the plug-in's callers.
namespace UnityEngine
{
    /// <summary>
    /// An axis-aligned rectangle stored as a corner plus a size, with derived edges, centre and a
    /// containment test.
    /// </summary>
    public struct Rect
    {
        private float _x, _y, _width, _height;

        public Rect(float x, float y, float width, float height) { _x = x; _y = y; _width = width; _height = height; }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => _x; set => _x = value; }
        public float y { get => _y; set => _y = value; }
        public float width { get => _width; set => _width = value; }
        public float height { get => _height; set => _height = value; }
        public float xMin => _x;
        public float yMin => _y;
        public float xMax => _x + _width;
        public float yMax => _y + _height;
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public Vector2 center => new Vector2(_x + _width * 0.5f, _y + _height * 0.5f);

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }
}
