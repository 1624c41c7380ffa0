// Stand-in for UnityEngine.Graphics, RenderParams, GraphicsBuffer, ComputeShader, Gizmos, QualitySettings and ScreenCapture: drawing does nothing, buffer data is kept.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Draw calls and compute dispatches do nothing, while graphics buffers keep their bytes in
    /// managed memory so that SetData, GetData and the counter copy round-trip.
    /// </summary>
    public static class Graphics
    {
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, NativeArray<T> instanceData, int instanceCount = -1, int startInstance = 0) where T : unmanaged { }
        public static void RenderMeshIndirect(in RenderParams rparams, Mesh mesh, GraphicsBuffer commandBuffer, int commandCount = 1, int startCommand = 0) { }
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Matrix4x4[] matrices, int count, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer, Camera camera) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) { }
        public static void Blit(Texture source, RenderTexture dest, Material mat) { }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat) : this() { material = mat; }
        public Material material { get; set; }
        public Camera camera { get; set; }
        public int layer { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Bounds worldBounds { get; set; }
        public MaterialPropertyBlock matProps { get; set; }
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }

        public struct IndirectDrawIndexedArgs
        {
            public const int size = 20;
            public uint indexCountPerInstance, instanceCount, startIndex, baseVertexIndex, startInstance;
        }

        readonly byte[] _data;
        uint _counter;

        public GraphicsBuffer(Target target, int count, int stride) { this.target = target; this.count = count; this.stride = stride; _data = new byte[count * stride]; }

        public Target target { get; }
        public int count { get; }
        public int stride { get; }

        public void SetData(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(handle.AddrOfPinnedObject(), _data, 0, Math.Min(_data.Length, data.Length * Marshal.SizeOf(data.GetType().GetElementType()))); }
            finally { handle.Free(); }
        }
        public void SetData<T>(List<T> data) where T : struct => MemoryMarshal.AsBytes(CollectionsMarshal.AsSpan(data)).Slice(0, Math.Min(_data.Length, data.Count * Marshal.SizeOf<T>())).CopyTo(_data);
        public void GetData(Array data)
        {
            var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            try { Marshal.Copy(_data, 0, handle.AddrOfPinnedObject(), Math.Min(_data.Length, data.Length * Marshal.SizeOf(data.GetType().GetElementType()))); }
            finally { handle.Free(); }
        }
        public void SetCounterValue(uint counterValue) => _counter = counterValue;
        public static void CopyCount(GraphicsBuffer src, GraphicsBuffer dst, int dstOffsetBytes) => BitConverter.TryWriteBytes(dst._data.AsSpan(dstOffsetBytes), src._counter);
        public void Dispose() { }
    }

    public sealed class ComputeShader : Object
    {
        internal ComputeShader() { }
        /// <summary>
        /// Throws in this stub, while Unity returns the index of the named kernel.
        /// </summary>
        public int FindKernel(string name) => throw new NotImplementedException();
        public void SetBuffer(int kernelIndex, string name, GraphicsBuffer buffer) { }
        public void SetVectorArray(string name, Vector4[] values) { }
        public void SetVector(string name, Vector4 val) { }
        public void SetFloat(string name, float val) { }
        public void SetInt(string name, int val) { }
        /// <summary>
        /// Does nothing here, so no kernel ever writes a buffer, unlike Unity, which runs the
        /// kernel on the GPU.
        /// </summary>
        public void Dispatch(int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// Writes a PNG of a newly made texture with nothing drawn into it, whereas Unity captures
        /// the rendered screen at the end of the frame.
        /// </summary>
        public static void CaptureScreenshot(string filename) => File.WriteAllBytes(filename, new Texture2D(Screen.width, Screen.height, TextureFormat.RGB24, false).EncodeToPNG());
    }
}
