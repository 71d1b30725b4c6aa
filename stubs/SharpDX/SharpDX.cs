// CPU stand-in for a Direct3D 11 device that runs this project's CSMain kernel (see the README).
// It holds only the SharpDX types and members that src/GridWarpProcessor.cs uses.
using System;

namespace SharpDX
{
    /// <summary>Base of every device object; Dispose releases what the object holds.</summary>
    public abstract class ComObject : IDisposable
    {
        public virtual void Dispose() { }
    }

    /// <summary>Rows of pixels in memory: a pointer to the first and the bytes from one row to the next.</summary>
    public struct DataRectangle
    {
        public DataRectangle(IntPtr dataPointer, int pitch)
        {
            DataPointer = dataPointer;
            Pitch = pitch;
        }

        public IntPtr DataPointer;
        public int Pitch;
    }

    /// <summary>A mapped subresource, readable by the CPU until it is unmapped.</summary>
    public struct DataBox
    {
        public DataBox(IntPtr dataPointer, int rowPitch)
        {
            DataPointer = dataPointer;
            RowPitch = rowPitch;
        }

        public IntPtr DataPointer;
        public int RowPitch;
    }
}

namespace SharpDX.Direct3D
{
    public enum DriverType { Hardware }
}

namespace SharpDX.DXGI
{
    /// <summary>The stand-in keeps every texture as B8G8R8A8, 4 bytes a pixel.</summary>
    public enum Format { B8G8R8A8_UNorm }

    public struct SampleDescription
    {
        public SampleDescription(int count, int quality)
        {
            Count = count;
            Quality = quality;
        }

        public int Count;
        public int Quality;
    }
}

namespace SharpDX.D3DCompiler
{
    /// <summary>Parses no HLSL: it keeps the source and the entry point for the device to run.</summary>
    public class ShaderBytecode
    {
        public string Source { get; private set; }
        public string EntryPoint { get; private set; }

        public static ShaderBytecode Compile(string source, string entryPoint, string profile)
        {
            return new ShaderBytecode { Source = source, EntryPoint = entryPoint };
        }
    }
}
