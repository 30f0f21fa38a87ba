// Stand-in for the engine's layout rectangles (UnityEngine.RectTransform): a Transform whose rect
// follows from its anchors, pivot and size delta inside the parent's rect (a root has an empty one).
namespace UnityEngine
{
    public sealed partial class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The rectangle in local space, around the pivot.</summary>
        public Rect rect
        {
            get
            {
                Rect outer = ParentRect;
                Vector2 size = sizeDelta + Vector2.Scale(outer.size, anchorMax - anchorMin);
                return new Rect(-Vector2.Scale(pivot, size), size);
            }
        }

        /// <summary>The pivot's position from the anchor point that the pivot sits on.</summary>
        public Vector2 anchoredPosition
        {
            get => (Vector2)localPosition - AnchorPoint;
            set
            {
                Vector2 point = AnchorPoint + value;
                localPosition = new Vector3(point.x, point.y, localPosition.z);
            }
        }

        private Rect ParentRect => parent is RectTransform outer ? outer.rect : new Rect(0f, 0f, 0f, 0f);

        private Vector2 AnchorPoint
        {
            get
            {
                Rect outer = ParentRect;
                Vector2 anchor = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return outer.position + Vector2.Scale(outer.size, anchor);
            }
        }
    }
}
