// Stand-in for UI Toolkit's custom drawing (UnityEngine.UIElements.MeshGenerationContext, Painter2D,
// MeshWriteData, Vertex): the panel calls an element's generateVisualContent when a repaint is due,
// and meshes are filled as the engine checks them (no more vertices or indices than allocated), but
// nothing is drawn: the renderer is not rebuilt, so the painter's path and fill calls do nothing.
using System;

namespace UnityEngine.UIElements
{
    public enum FillRule { NonZero, OddEven }

    public struct Vertex
    {
        public static readonly float nearZ = -1f;

        public Vector3 position;
        public Color32 tint;
        public Vector2 uv;
    }

    public class MeshWriteData
    {
        private readonly Vertex[] vertices;
        private readonly ushort[] indices;
        private int nextVertex, nextIndex;

        internal MeshWriteData(int vertexCount, int indexCount)
        {
            vertices = new Vertex[vertexCount];
            indices = new ushort[indexCount];
        }

        public int vertexCount => vertices.Length;
        public int indexCount => indices.Length;

        public void SetNextVertex(Vertex vertex)
        {
            if (nextVertex >= vertices.Length) throw new ArgumentOutOfRangeException(nameof(vertex), "More vertices than were allocated.");
            vertices[nextVertex++] = vertex;
        }

        public void SetNextIndex(ushort index)
        {
            if (nextIndex >= indices.Length) throw new ArgumentOutOfRangeException(nameof(index), "More indices than were allocated.");
            if (index >= vertices.Length) throw new ArgumentOutOfRangeException(nameof(index), "The index names no allocated vertex.");
            indices[nextIndex++] = index;
        }
    }

    public class Painter2D
    {
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.black;
        public float lineWidth { get; set; } = 1f;

        public void BeginPath() { }
        public void ClosePath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ArcTo(Vector2 p1, Vector2 p2, float radius) { }
        public void Fill(FillRule fillRule = FillRule.NonZero) { }
        public void Stroke() { }
    }

    public class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) => visualElement = element;

        public VisualElement visualElement { get; }

        public Painter2D painter2D { get; } = new Painter2D();

        public MeshWriteData Allocate(int vertexCount, int indexCount, Texture texture = null)
        {
            if (vertexCount < 0 || indexCount < 0) throw new ArgumentOutOfRangeException(nameof(vertexCount));
            return new MeshWriteData(vertexCount, indexCount);
        }
    }
}
