/*
 * Builds a flat grid mesh of width × height vertices on the 0..1 square at z = 0. Its UVs are
 * mapped per orientation, and each grid cell gets two triangles. Orientations 1 and 2 swap the
 * dimensions and turn the UV mapping a quarter turn. For example, width 3 and height 2 give 6
 * vertices, 2 cells and 12 indices. The mesh is marked dynamic and uses 32-bit indices, so large
 * grids fit.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace DorvaRa.API.Internal
{
    internal class DepthUtils
    {
        /// <summary>
        /// 空のメッシュをcolumn*rowのサイズで生成します。
        /// </summary>
        public static Mesh MakeEmptyMesh(int width, int height, int orientation)
        {
            // 90度回転させるので
            if (orientation == 1 || orientation == 2)
            {
                int temp = height;
                height = width;
                width = temp;
            }

            var mesh = new Mesh();

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();

            for (int i = 0; i < height; i++)
            {
                for (int j = 0; j < width; j++)
                {
                    // Columns run left to right and rows top to bottom, so row 0 is at y = 1.
                    var x = j / (width - 1.0f);
                    var y = 1.0f - (i / (height - 1.0f));
                    verts.Add(new Vector3(x, y, 0));

                    if (orientation == 1 || orientation == 2)
                    {
                        uvs.Add(new Vector2(1.0f - y, x));
                    }
                    else if (orientation == 3)
                    {
                        uvs.Add(new Vector2(x, y));
                    }
                    else if (orientation == 4)
                    {
                        uvs.Add(new Vector2(1.0f - x, 1.0f - y));
                    }
                }
            }

            var indices = new int[6 * (width - 1) * (height - 1)];
            var pos = 0;
            for (int i = 0; i < width - 1; i++)
            {
                for (int j = 0; j < height - 1; j++)
                {
                    // Vertices are stored row by row, so the cell at column i and row j starts at
                    // j × width + i; its triangles are (tl, tl+1, tl+width) and (tl+1, tl+1+width,
                    // tl+width).
                    var topLeft = j * width + i;
                    indices[pos++] = topLeft;
                    indices[pos++] = topLeft + 1;
                    indices[pos++] = topLeft + width;
                    indices[pos++] = topLeft + 1;
                    indices[pos++] = topLeft + 1 + width;
                    indices[pos++] = topLeft + width;
                }
            }

            mesh.indexFormat = IndexFormat.UInt32;
            mesh.MarkDynamic();
            mesh.SetVertices(verts);
            mesh.SetIndices(indices, MeshTopology.Triangles, 0);
            mesh.SetUVs(0, uvs);
            mesh.RecalculateBounds();

            return mesh;
        }
    }
}
