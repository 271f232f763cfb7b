/*
 * Stand-in for Unity (not a renderer): meshes, materials, textures, compute shaders and buffers
 * keep what is set on them so the host can read it back; nothing is drawn or run on a GPU.
 */
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
        RFloat = 18
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        RFloat = 14
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum MeshTopology
    {
        Triangles = 0
    }

    public enum ComputeBufferType
    {
        Default = 0,
        Raw = 1
    }

    public class Mesh : Object
    {
        List<Vector3> vertexList = new List<Vector3>();
        List<Vector2> uvList = new List<Vector2>();
        int[] indices = new int[0];

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public int vertexCount => vertexList.Count;

        public void MarkDynamic()
        {
        }

        public void SetVertices(List<Vector3> inVertices)
        {
            vertexList = new List<Vector3>(inVertices);
        }

        /// <summary>
        /// The channel is ignored and a single UV list is kept, whereas Unity stores UVs separately
        /// for each channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            uvList = new List<Vector2>(uvs);
        }

        /// <summary>
        /// Topology and submesh are ignored here; Unity keeps a separate index list for each
        /// submesh.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            this.indices = (int[])indices.Clone();
        }

        /// <summary>
        /// Nothing here reads the bounds, and the SDK sets its own right after.
        /// </summary>
        public void RecalculateBounds()
        {
        }
    }

    public class MeshFilter : Component
    {
        public Mesh mesh { get; set; }
    }

    public class Renderer : Component
    {
        Material instance;

        /// <summary>
        /// This renderer's own material, made on first use.
        /// </summary>
        public Material material
        {
            get => instance ??= new Material();
            set => instance = value;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetMatrix(string name, Matrix4x4 value) => values[name] = value;
        public void SetVectorArray(string name, List<Vector4> value) => values[name] = value.ToArray();

        public float GetFloat(string name)
        {
            return values.TryGetValue(name, out object value) ? (float)value : 0;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        byte[] data;

        /// <summary>
        /// Both formats used here take four bytes a pixel.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // mipChain is ignored, so only the base level is allocated, whereas Unity also
            // allocates mip levels when it is true.
            data = new byte[width * height * 4];
        }

        public byte[] GetRawTextureData()
        {
            return (byte[])data.Clone();
        }

        public void LoadRawTextureData(byte[] data)
        {
            this.data = (byte[])data.Clone();
        }

        public void Apply()
        {
        }
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
        }

        public bool enableRandomWrite { get; set; }

        public bool Create()
        {
            return true;
        }
    }

    /// <summary>
    /// The shader assets are not in this repo: kernels get numbers by name, values are kept, and
    /// Dispatch runs nothing.
    /// </summary>
    public class ComputeShader : Object
    {
        List<string> kernels = new List<string>();
        Dictionary<string, object> values = new Dictionary<string, object>();

        public int FindKernel(string name)
        {
            // An unknown name is simply given the next number here, while Unity throws an
            // ArgumentException for a kernel the shader does not have.
            if (!kernels.Contains(name))
            {
                kernels.Add(name);
            }
            return kernels.IndexOf(name);
        }

        /// <summary>
        /// The kernel index is ignored, so a value set for one kernel is seen by all of them; Unity
        /// binds textures and buffers to each kernel separately.
        /// </summary>
        public void SetTexture(int kernelIndex, string name, Texture texture) => values[name] = texture;
        public void SetBuffer(int kernelIndex, string name, ComputeBuffer buffer) => values[name] = buffer;
        public void SetInt(string name, int value) => values[name] = value;

        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ)
        {
        }

        protected override Object Clone()
        {
            var copy = (ComputeShader)base.Clone();
            copy.kernels = new List<string>(kernels);
            copy.values = new Dictionary<string, object>(values);
            return copy;
        }
    }

    /// <summary>
    /// Keeps count * stride bytes; SetData copies an array in and GetData copies it back out.
    /// </summary>
    public class ComputeBuffer : IDisposable
    {
        readonly byte[] data;

        public ComputeBuffer(int count, int stride, ComputeBufferType type)
        {
            data = new byte[count * stride];
        }

        public void SetData(Array source)
        {
            Buffer.BlockCopy(source, 0, data, 0, Buffer.ByteLength(source));
        }

        public void GetData(Array destination)
        {
            Buffer.BlockCopy(data, 0, destination, 0, Buffer.ByteLength(destination));
        }

        public void Dispose()
        {
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat
    {
        UInt16,
        UInt32
    }
}
