// CPU stand-in for a Direct3D 11 device that runs this project's CSMain kernel (see the README).
// Textures keep their pixels in memory as B8G8R8A8, 4 bytes a pixel; buffers keep their elements.
using System;
using System.Runtime.InteropServices;
using SharpDX.D3DCompiler;
using SharpDX.Direct3D;
using SharpDX.DXGI;

namespace SharpDX.Direct3D11
{
    public enum DeviceCreationFlags { None }
    public enum ResourceUsage { Default, Staging }
    [Flags] public enum BindFlags { None = 0, ShaderResource = 8, UnorderedAccess = 128 }
    [Flags] public enum CpuAccessFlags { None = 0, Read = 0x20000 }
    [Flags] public enum ResourceOptionFlags { BufferStructured = 64 }
    public enum Filter { MinMagMipLinear }
    public enum TextureAddressMode { Clamp }
    public enum MapMode { Read }
    [Flags] public enum MapFlags { None = 0 }

    public class Device : ComObject
    {
        /// <summary>
        /// Both arguments are ignored and the constructor never fails, unlike SharpDX, which throws
        /// when no hardware device can be created.
        /// </summary>
        public Device(DriverType driverType, DeviceCreationFlags flags)
        {
            ImmediateContext = new DeviceContext();
        }

        public DeviceContext ImmediateContext { get; }
    }

    public abstract class Resource : ComObject { }

    public struct BufferDescription
    {
        public int SizeInBytes;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
        public int StructureByteStride;
        public ResourceOptionFlags OptionFlags;
    }

    public class Buffer : Resource
    {
        internal byte[] Data;

        public static Buffer Create<T>(Device device, T[] data, BufferDescription description) where T : struct
        {
            var buffer = new Buffer { Data = new byte[description.SizeInBytes] };
            System.Buffer.BlockCopy(data, 0, buffer.Data, 0, Math.Min(description.SizeInBytes, System.Buffer.ByteLength(data)));
            return buffer;
        }

        // Structured buffer reads of 4-byte elements: out of range reads 0.
        internal uint LoadUInt(uint index) => index < Data.Length / 4 ? BitConverter.ToUInt32(Data, (int)index * 4) : 0;
        internal float LoadFloat(uint index) => index < Data.Length / 4 ? BitConverter.ToSingle(Data, (int)index * 4) : 0;

        public override void Dispose() => Data = null;
    }

    public struct Texture2DDescription
    {
        public int Width;
        public int Height;
        public int MipLevels;
        public int ArraySize;
        public Format Format;
        public SampleDescription SampleDescription;
        public ResourceUsage Usage;
        public BindFlags BindFlags;
        public CpuAccessFlags CpuAccessFlags;
    }

    public class Texture2D : Resource
    {
        internal readonly int Width, Height;
        internal byte[] Data;
        internal GCHandle Mapped;

        public Texture2D(Device device, Texture2DDescription description)
        {
            Width = description.Width;
            Height = description.Height;
            Data = new byte[Width * Height * 4];
        }

        public Texture2D(Device device, Texture2DDescription description, DataRectangle[] data) : this(device, description)
        {
            for (int y = 0; y < Height; y++)
                Marshal.Copy(data[0].DataPointer + y * data[0].Pitch, Data, y * Width * 4, Width * 4);
        }

        public override void Dispose() => Data = null;
    }

    public class ShaderResourceView : ComObject
    {
        internal readonly Resource Resource;
        public ShaderResourceView(Device device, Resource resource) => Resource = resource;
    }

    public class UnorderedAccessView : ComObject
    {
        internal readonly Texture2D Texture;
        public UnorderedAccessView(Device device, Texture2D texture) => Texture = texture;
    }

    public struct SamplerStateDescription
    {
        public Filter Filter;
        public TextureAddressMode AddressU, AddressV, AddressW;
        public float MaximumLod, MinimumLod;
    }

    /// <summary>Samples bilinear with clamp addressing, the only state this project sets.</summary>
    public class SamplerState : ComObject
    {
        public SamplerState(Device device, SamplerStateDescription description) { }

        /// <summary>
        /// Texel centres sit at (i+0.5)/size; UNorm bytes read as byte/255. Returns the four
        /// channels in the texture's byte order.
        /// </summary>
        internal float[] SampleLevel(Texture2D texture, float u, float v)
        {
            float tx = u * texture.Width - 0.5f, ty = v * texture.Height - 0.5f;
            float x0 = (float)Math.Floor(tx), y0 = (float)Math.Floor(ty);
            float fx = tx - x0, fy = ty - y0;
            int left = Clamp((int)x0, texture.Width), right = Clamp((int)x0 + 1, texture.Width);
            int top = Clamp((int)y0, texture.Height), bottom = Clamp((int)y0 + 1, texture.Height);
            var color = new float[4];
            for (int c = 0; c < 4; c++)
            {
                float upper = Texel(texture, left, top, c) * (1 - fx) + Texel(texture, right, top, c) * fx;
                float lower = Texel(texture, left, bottom, c) * (1 - fx) + Texel(texture, right, bottom, c) * fx;
                color[c] = upper * (1 - fy) + lower * fy;
            }
            return color;
        }

        private static int Clamp(int i, int size) => i < 0 ? 0 : i >= size ? size - 1 : i;
        private static float Texel(Texture2D t, int x, int y, int c) => t.Data[(y * t.Width + x) * 4 + c] / 255f;
    }

    public class ComputeShader : ComObject
    {
        internal readonly ShaderBytecode Bytecode;
        public ComputeShader(Device device, ShaderBytecode bytecode) => Bytecode = bytecode;
    }

    /// <summary>What is bound to the compute stage: t0 to t2, u0 and s0.</summary>
    public class CommonShaderStage
    {
        internal ComputeShader Shader;
        internal readonly ShaderResourceView[] ShaderResources = new ShaderResourceView[3];
        internal UnorderedAccessView UnorderedAccessView;
        internal SamplerState Sampler;

        public void Set(ComputeShader shader) => Shader = shader;
        public void SetShaderResource(int slot, ShaderResourceView view) => ShaderResources[slot] = view;
        /// <summary>
        /// The slot is ignored and a single view is kept, unlike Direct3D, which binds one view per
        /// slot.
        /// </summary>
        public void SetUnorderedAccessView(int slot, UnorderedAccessView view) => UnorderedAccessView = view;
        public void SetSampler(int slot, SamplerState sampler) => Sampler = sampler;
    }

    public class DeviceContext : ComObject
    {
        public CommonShaderStage ComputeShader { get; } = new CommonShaderStage();

        /// <summary>Runs the bound kernel on the CPU over thread groups of 16 by 16.</summary>
        public void Dispatch(int threadGroupCountX, int threadGroupCountY, int threadGroupCountZ)
        {
            var stage = ComputeShader;
            if (stage.Shader?.Bytecode.EntryPoint != "CSMain")
                throw new NotSupportedException("The CPU stand-in runs only this project's CSMain kernel.");
            var kernel = new GridWarpKernel(
                (Texture2D)stage.ShaderResources[0].Resource, (Buffer)stage.ShaderResources[1].Resource,
                (Buffer)stage.ShaderResources[2].Resource, stage.Sampler, stage.UnorderedAccessView.Texture);
            // The Z count is ignored, and the whole grid runs before Dispatch returns, unlike
            // Direct3D, where Dispatch only queues the work for the GPU.
            int width = threadGroupCountX * 16;
            System.Threading.Tasks.Parallel.For(0, threadGroupCountY * 16, y =>
            {
                for (int x = 0; x < width; x++)
                    kernel.CSMain((uint)x, (uint)y);
            });
        }

        public void CopyResource(Resource source, Resource destination)
        {
            // Only textures can be copied here, and a buffer throws InvalidCastException; Direct3D
            // copies buffers as well.
            var from = (Texture2D)source;
            Array.Copy(from.Data, ((Texture2D)destination).Data, from.Data.Length);
        }

        /// <summary>The pixels stay pinned, and DataPointer valid, until UnmapSubresource.</summary>
        public DataBox MapSubresource(Texture2D resource, int subresource, MapMode mode, MapFlags flags)
        {
            // The subresource, mode and flags are ignored, unlike Direct3D, which uses them.
            resource.Mapped = GCHandle.Alloc(resource.Data, GCHandleType.Pinned);
            return new DataBox(resource.Mapped.AddrOfPinnedObject(), resource.Width * 4);
        }

        public void UnmapSubresource(Texture2D resource, int subresource) => resource.Mapped.Free();
    }
}
