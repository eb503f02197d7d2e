using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace CalvoTix;

/// <summary>
/// A solid (non-blurred) outline made from eight offset copies of the vertex
/// stream, drawn in <see cref="color"/> behind the original glyphs,
/// <see cref="distance"/> units out in each direction.
/// </summary>
public class Outline8 : BaseMeshEffect
{
    /// <summary>
    /// Shared scratch list reused across calls to avoid allocating; it is refilled at the start of
    /// every call.
    /// </summary>
    private static readonly List<UIVertex> verts = new List<UIVertex>();

    private static readonly Vector2[] directions =
    {
        new Vector2(1, 0), new Vector2(-1, 0), new Vector2(0, 1), new Vector2(0, -1),
        new Vector2(0.7f, 0.7f), new Vector2(-0.7f, 0.7f), new Vector2(0.7f, -0.7f), new Vector2(-0.7f, -0.7f)
    };

    public Color color = Color.black;
    public float distance = 1f;

    public override void ModifyMesh(VertexHelper vh)
    {
        if (!IsActive()) return;
        verts.Clear();
        vh.GetUIVertexStream(verts);
        int count = verts.Count;
        // The outline copies first, then the original on top.
        List<UIVertex> output = new List<UIVertex>(count * (directions.Length + 1));
        foreach (Vector2 direction in directions)
        {
            for (int i = 0; i < count; i++)
            {
                UIVertex vertex = verts[i];
                vertex.position += (Vector3)(direction * distance);
                Color32 recolor = color;
                // The outline alpha is scaled by each vertex's own alpha, so faded text gets a
                // faded outline.
                recolor.a = (byte)(recolor.a * vertex.color.a / 255);
                vertex.color = recolor;
                output.Add(vertex);
            }
        }
        // The original vertices are appended last so their triangles draw above the outline
        // copies.
        output.AddRange(verts);
        vh.Clear();
        vh.AddUIVertexTriangleStream(output);
    }
}
