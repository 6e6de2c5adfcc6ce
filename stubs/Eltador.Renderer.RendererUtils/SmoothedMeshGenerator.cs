// Stand-in for the renderer host's mesh utilities (Eltador.Renderer.RendererUtils): smooth vertex normals for exported faces.
using Eltador.Cad.FlatWorld;
using Eltador.WorldExport;
using GlmSharp;

namespace Eltador.Renderer.RendererUtils;

public class SmoothedMeshGenerator
{
    /// <summary>The face with normals averaged from the triangles around each vertex (area weighted).</summary>
    public ExportedFace GenerateSmoothMesh(ExportedFace face) => face with { Normals = SmoothNormals(face.Points, face.TriangleIndices) };

    public static FlatWorldFace GenerateSmoothMesh(FlatWorldFace face) => face with { Normals = SmoothNormals(face.Points, face.TriangleIndices) };

    private static vec3[] SmoothNormals(vec3[] points, int[] idx)
    {
        var normals = new vec3[points.Length];
        for (int t = 0; t + 2 < idx.Length; t += 3)
        {
            vec3 a = points[idx[t]], b = points[idx[t + 1]], c = points[idx[t + 2]];
            vec3 n = vec3.Cross(b - a, c - a);
            normals[idx[t]] += n;
            normals[idx[t + 1]] += n;
            normals[idx[t + 2]] += n;
        }
        for (int i = 0; i < normals.Length; i++)
            normals[i] = normals[i].Length > 0 ? normals[i].Normalized : new vec3(0, 0, 1);
        return normals;
    }
}
