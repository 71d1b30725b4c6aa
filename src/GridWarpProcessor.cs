/*
 * Warps a bitmap on the GPU with a Direct3D 11 compute shader, mapping a grid of source points
 * onto a grid of destination points. ProcessImage runs the steps in a fixed order: it fades the
 * input's top and bottom alpha and uploads it as a texture, then creates the output texture and
 * the control-point and grid-size buffers, dispatches the shader, copies the result into a new
 * Bitmap, and releases those per-call resources. The device, immediate context and compiled shader
 * are created once per instance and shared by every call. The per-call resources sit in fields
 * between steps, so two calls running at once on one instance would overwrite each other's
 * resources.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using SharpDX;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using SharpDX.D3DCompiler;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using MapFlags = SharpDX.Direct3D11.MapFlags;
using Rectangle = System.Drawing.Rectangle;
using DataBox = SharpDX.DataBox;

namespace VR180UtilityWin
{
    public class GridWarpProcessor : IDisposable
    {
        /// <summary>
        /// Created once in the constructor on a hardware adapter; every texture, buffer and view
        /// below is made on this device, and all copies and dispatches go through its immediate
        /// context.
        /// </summary>
        private Device device;
        private DeviceContext context;
        /// <summary>
        /// Runs one thread per output pixel in 16x16 groups. Each thread scans the destination
        /// quads row by row (row i, then column j) and uses the first one where all four edge cross
        /// products share a sign, so a pixel on an edge shared by two quads takes the earlier quad.
        /// The sign test accepts quads wound either way. A pixel inside no quad is written as
        /// transparent black (0,0,0,0).
        /// </summary>
        private ComputeShader computeShader;
        /// <summary>
        /// Flat float array that the shader reads as x,y pairs: the first M*N pairs are source
        /// points and the next M*N are destination points, each block stored row by row. A point's
        /// x is at (row*N+col)*2, plus M*N*2 for a destination point; in a 3x3 grid, destination
        /// row 1 column 2 is floats 28 and 29. The shader reads 4*M*N floats from it.
        /// </summary>
        private Buffer controlPointsBuffer;
        /// <summary>
        /// Holds the point row and column counts (M, N), which ProcessImage sets to one more than
        /// the cell counts it receives; the shader loops over the (M-1)*(N-1) quads between these
        /// points.
        /// </summary>
        private Buffer gridSizeBuffer;
        private Texture2D inputTexture;
        private Texture2D outputTexture;
        private UnorderedAccessView outputUAV;
        private ShaderResourceView inputSRV;

        /// <summary>
        /// Each matched pixel is mapped back by inverse bilinear interpolation.
        /// P(u,v)=d1+(d2-d1)u+(d4-d1)v+(d1-d2+d3-d4)uv, with d1..d4 being top-left, top-right,
        /// bottom-right and bottom-left, is solved for u as a quadratic (linear when the uv term
        /// vanishes) and then for v. Both are clamped to 0..1 and applied to the source quad.
        /// Example: square (0,0),(10,0),(10,10),(0,10) and pixel (5,2) give a=0, b=-100, c=50, so
        /// u=0.5; the x denominator is zero, so v=2/10=0.2 from y.
        /// </summary>
        private const string COMPUTE_SHADER_SOURCE = @"
struct GridPoint {
    float2 position;
};

float cross2d(float2 a, float2 b) 
{
    return a.x * b.y - a.y * b.x;
}

bool isPointInQuad(float2 pt, float2 p1, float2 p2, float2 p3, float2 p4) 
{    
    float2 v1 = p2 - p1;
    float2 v2 = p3 - p2;
    float2 v3 = p4 - p3;
    float2 v4 = p1 - p4;
    
    float2 vp1 = pt - p1;
    float2 vp2 = pt - p2;
    float2 vp3 = pt - p3;
    float2 vp4 = pt - p4;
    
    float cross1 = cross2d(v1, vp1);
    float cross2 = cross2d(v2, vp2);
    float cross3 = cross2d(v3, vp3);
    float cross4 = cross2d(v4, vp4);
    
    return (cross1 >= 0 && cross2 >= 0 && cross3 >= 0 && cross4 >= 0) ||
           (cross1 <= 0 && cross2 <= 0 && cross3 <= 0 && cross4 <= 0);
}

float2 getWarpedCoordinate(float2 pt,
                           float2 src1, float2 src2, float2 src3, float2 src4,
                           float2 dst1, float2 dst2, float2 dst3, float2 dst4)
{
    float dx1 = dst2.x - dst1.x;
    float dx2 = dst4.x - dst1.x;
    float dx3 = dst1.x - dst2.x + dst3.x - dst4.x;
    float dy1 = dst2.y - dst1.y;
    float dy2 = dst4.y - dst1.y;
    float dy3 = dst1.y - dst2.y + dst3.y - dst4.y;

    float x = pt.x - dst1.x;
    float y = pt.y - dst1.y;

    float aCoeff = -dx1 * dy3 + dy1 * dx3;
    float bCoeff = x * dy3 - y * dx3 - dx1 * dy2 + dy1 * dx2;
    float cCoeff = x * dy2 - y * dx2;

    float u;
    if (abs(aCoeff) < 1e-6)
    {
        u = -cCoeff / bCoeff;
    }
    else
    {
        float disc = bCoeff * bCoeff - 4.0 * aCoeff * cCoeff;
        if (disc < 0.0)
            return float2(0, 0);
        u = (-bCoeff + sqrt(disc)) / (2.0 * aCoeff);
        // The root inside the quad is the other one when the quad's rows run the other way round.
        float u2 = (-bCoeff - sqrt(disc)) / (2.0 * aCoeff);
        if ((u < 0.0 || u > 1.0) && u2 >= 0.0 && u2 <= 1.0)
            u = u2;
    }

    float denominator = dx2 + dx3 * u;
    float v;
    if (abs(denominator) > 1e-6)
    {
        v = (x - dx1 * u) / denominator;
    }
    else
    {
        denominator = dy2 + dy3 * u;
        if (abs(denominator) > 1e-6)
            v = (y - dy1 * u) / denominator;
        else
            return float2(0, 0);
    }

    u = clamp(u, 0.0, 1.0);
    v = clamp(v, 0.0, 1.0);

    float2 s1 = src2 - src1;
    float2 s2 = src4 - src1;
    float2 s3 = src1 - src2 + src3 - src4;
    return src1 + s1 * u + s2 * v + s3 * u * v;
}

GridPoint getControlPoint(StructuredBuffer<float> controlPoints, uint M, uint N, uint row, uint col, bool isDestination) 
{
    uint offset = isDestination ? M * N * 2 : 0;
    uint index = (row * N + col) * 2 + offset;
    GridPoint pt;
    pt.position = float2(controlPoints[index], controlPoints[index + 1]);
    return pt;
}

Texture2D<float4> inputImage : register(t0);
RWTexture2D<float4> outputImage : register(u0);
StructuredBuffer<float> controlPoints : register(t1);
StructuredBuffer<uint> gridSize : register(t2);
SamplerState textureSampler : register(s0);

[numthreads(16, 16, 1)]
void CSMain(uint3 id : SV_DispatchThreadID)
{
    uint2 gid = id.xy;
    uint2 texSize;
    uint2 iTexSize;
    outputImage.GetDimensions(texSize.x, texSize.y);
    inputImage.GetDimensions(iTexSize.x, iTexSize.y);
    
    if (gid.x >= texSize.x || gid.y >= texSize.y)
        return;
    
    float2 pt = float2(gid);
    
    uint M = gridSize[0];
    uint N = gridSize[1];
    
    bool found = false;
    float4 resultColor = float4(0, 0, 0, 0);
    
    for (uint i = 0; i < M - 1 && !found; i++) {
        for (uint j = 0; j < N - 1 && !found; j++) {
            GridPoint dstTopLeft = getControlPoint(controlPoints, M, N, i, j, true);
            GridPoint dstTopRight = getControlPoint(controlPoints, M, N, i, j + 1, true);
            GridPoint dstBottomLeft = getControlPoint(controlPoints, M, N, i + 1, j, true);
            GridPoint dstBottomRight = getControlPoint(controlPoints, M, N, i + 1, j + 1, true);
            
            if (isPointInQuad(pt,
                dstTopLeft.position, dstTopRight.position,
                dstBottomRight.position, dstBottomLeft.position)) {
                
                GridPoint srcTopLeft = getControlPoint(controlPoints, M, N, i, j, false);
                GridPoint srcTopRight = getControlPoint(controlPoints, M, N, i, j + 1, false);
                GridPoint srcBottomLeft = getControlPoint(controlPoints, M, N, i + 1, j, false);
                GridPoint srcBottomRight = getControlPoint(controlPoints, M, N, i + 1, j + 1, false);
                //outputImage[gid] = float4(0, 0, 1, 1);
                //return;

                float2 warpedCoord = getWarpedCoordinate(pt,
                        srcTopLeft.position, srcTopRight.position,
                        srcBottomRight.position, srcBottomLeft.position,
                        dstTopLeft.position, dstTopRight.position,
                        dstBottomRight.position, dstBottomLeft.position);

                float2 normalizedCoord = warpedCoord / float2(iTexSize);
                resultColor = inputImage.SampleLevel(textureSampler, normalizedCoord, 0);
                found = true;
                break;
            }
        }
    }
    
    outputImage[gid] = resultColor;
}";

        /// <summary>
        /// Creating the device and compiling the shader here means any failure in either happens
        /// once, at construction, and each later ProcessImage call reuses them.
        /// </summary>
        public GridWarpProcessor()
        {
            InitializeDirectX();
        }

        private void InitializeDirectX()
        {
            device = new Device(SharpDX.Direct3D.DriverType.Hardware, DeviceCreationFlags.None);
            context = device.ImmediateContext;

            // Compiled at run time from the source string with entry point CSMain and the cs_5_0
            // profile, which needs a feature level 11 device.
            var shaderBytecode = ShaderBytecode.Compile(COMPUTE_SHADER_SOURCE, "CSMain", "cs_5_0");
            computeShader = new ComputeShader(device, shaderBytecode);
        }

        /// <summary>
        /// gridM and gridN count cells, not points: the buffers get gridM+1 by gridN+1 points, so 2
        /// by 2 cells means 3x3 points and a 36-float array. width and height size only the output.
        /// The input keeps its own size, and the shader turns its pixel coordinates into 0..1 by
        /// dividing by that size. inputBitmap itself is changed by the alpha fade before it is
        /// uploaded.
        /// </summary>
        public Bitmap ProcessImage(Bitmap inputBitmap, float[] controlPoints, uint gridM, uint gridN, int width, int height)
        {
            CreateInputTexture(inputBitmap, 10);
            CreateOutputTexture(width, height);
            CreateBuffers(controlPoints, gridM+1, gridN+1);
            ExecuteComputeShader(width, height);
            var result = GetOutputBitmap(width, height);
            // Releases the textures, views and buffers made by this call; the device and shader
            // stay for the next call.
            CleanupResources();
            return result;
        }

        /// <summary>
        /// The bitmap is locked as 32bpp ARGB, whose bytes lie in memory as B,G,R,A, the same order
        /// as B8G8R8A8_UNorm, so rows are uploaded without conversion. Direct3D copies the initial
        /// data while it creates the texture, which is why the bitmap can be unlocked right
        /// afterwards.
        /// </summary>
        private void CreateInputTexture(Bitmap bitmap, int featherPixels = 10)
        {
            ApplyAlphaFeathering(bitmap, featherPixels);
            
            var bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadOnly,
                PixelFormat.Format32bppArgb);

            var textureDesc = new Texture2DDescription
            {
                Width = bitmap.Width,
                Height = bitmap.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None
            };

            var dataBox = new DataRectangle(bitmapData.Scan0, bitmapData.Stride);
            inputTexture = new Texture2D(device, textureDesc, new[] { dataBox });
            // Bound to slot t0, the shader's inputImage.
            inputSRV = new ShaderResourceView(device, inputTexture);

            bitmap.UnlockBits(bitmapData);
        }
        
        /// <summary>
        /// Scales the alpha byte of the top and bottom featherPixels rows in place and leaves color
        /// bytes and middle rows untouched. Top row y gets the factor y/featherPixels, so row 0
        /// becomes fully transparent. Bottom row y gets (height-1-y)/featherPixels, so the last row
        /// becomes 0; with height 2048 and a width of 10, rows 2038..2047 get 0.9 down to 0. With
        /// featherPixels 10, alpha 255 on row 5 becomes 127, because the byte cast truncates 127.5.
        /// If height is under twice featherPixels, the two bands overlap and those rows are scaled
        /// twice.
        /// </summary>
        private unsafe void ApplyAlphaFeathering(Bitmap bitmap, int featherPixels)
        {
            // A zero or negative width leaves the bitmap unchanged and skips the lock.
            if (featherPixels <= 0)
            {
                return;
            }
            // 📝学习说明：Alpha渐变处理
            // 锁定Bitmap内存，访问像素alpha通道数据
            var bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, bitmap.Width, bitmap.Height),
                ImageLockMode.ReadWrite,
                PixelFormat.Format32bppArgb);

            byte* scan0 = (byte*)bitmapData.Scan0;
            int stride = bitmapData.Stride;
            int width = bitmap.Width;
            int height = bitmap.Height;
    
            // 顶部渐变处理
            for (int y = 0; y < Math.Min(featherPixels, height); y++)
            {
                // 计算渐变系数（0→1线性变化）
                float factor = (float)y / featherPixels;
                byte* row = scan0 + y * stride;
        
                // 处理当前行所有像素
                for (int x = 0; x < width; x++)
                {
                    // 📌 只修改第4个字节（Alpha通道）
                    byte* pixel = row + x * 4;
                    byte alpha = pixel[3];
                    pixel[3] = (byte)(alpha * factor);
                }
            }

            // 底部渐变处理（反向计算）
            for (int y = Math.Max(0, height - featherPixels); y < height; y++)
            {
                // 反向渐变系数（1→0）
                float factor = (float)(height - 1 - y) / featherPixels;
                byte* row = scan0 + y * stride;
        
                for (int x = 0; x < width; x++)
                {
                    byte* pixel = row + x * 4;
                    byte alpha = pixel[3];
                    pixel[3] = (byte)(alpha * factor);
                }
            }

            bitmap.UnlockBits(bitmapData);
        }


        /// <summary>
        /// Uses the same B8G8R8A8 layout as the input, so the read-back maps straight onto a 32bpp
        /// ARGB bitmap. The UnorderedAccess flag lets the shader write the texture through
        /// outputUAV at slot u0.
        /// </summary>
        private void CreateOutputTexture(int width, int height)
        {
            var textureDesc = new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.UnorderedAccess | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None
            };

            outputTexture = new Texture2D(device, textureDesc);
            outputUAV = new UnorderedAccessView(device, outputTexture);
        }

        /// <summary>
        /// Both buffers are structured with a one-element stride of 4 bytes, matching
        /// StructuredBuffer&lt;float&gt; at t1 and StructuredBuffer&lt;uint&gt; at t2 in the
        /// shader. gridM and gridN arrive here already as point counts.
        /// </summary>
        private void CreateBuffers(float[] controlPoints, uint gridM, uint gridN)
        {
            var controlPointsDesc = new BufferDescription
            {
                SizeInBytes = controlPoints.Length * sizeof(float),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                StructureByteStride = sizeof(float),
                OptionFlags = ResourceOptionFlags.BufferStructured
            };
            controlPointsBuffer = Buffer.Create(device, controlPoints, controlPointsDesc);

            var gridSizeData = new uint[] { gridM, gridN };
            var gridSizeDesc = new BufferDescription
            {
                SizeInBytes = gridSizeData.Length * sizeof(uint),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                StructureByteStride = sizeof(uint),
                OptionFlags = ResourceOptionFlags.BufferStructured
            };
            gridSizeBuffer = Buffer.Create(device, gridSizeData, gridSizeDesc);
        }

        /// <summary>
        /// Binds slots to match the shader's registers: t0 input, t1 control points, t2 grid size,
        /// u0 output, s0 sampler.
        /// </summary>
        private void ExecuteComputeShader(int width, int height)
        {
            context.ComputeShader.Set(computeShader);
            context.ComputeShader.SetShaderResource(0, inputSRV);
            // These views are created fresh on each call and are released after the dispatch.
            var controlPointsSRV = new ShaderResourceView(device, controlPointsBuffer);
            var gridSizeSRV = new ShaderResourceView(device, gridSizeBuffer);
            context.ComputeShader.SetShaderResource(1, controlPointsSRV);
            context.ComputeShader.SetShaderResource(2, gridSizeSRV);
            context.ComputeShader.SetUnorderedAccessView(0, outputUAV);

            // Uses linear filtering with clamped addressing, so a normalized coordinate outside
            // 0..1 reads the nearest edge texel instead of wrapping. The input has a single mip
            // level, so SampleLevel at level 0 filters only between neighbouring texels.
            var samplerDesc = new SharpDX.Direct3D11.SamplerStateDescription
            {
                Filter = SharpDX.Direct3D11.Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
                MaximumLod = float.MaxValue,
                MinimumLod = 0
            };

            var samplerState = new SharpDX.Direct3D11.SamplerState(device, samplerDesc);
            context.ComputeShader.SetSampler(0, samplerState);
            // Rounds up to whole 16x16 groups to match numthreads(16,16,1): 4096x2048 gives
            // 256x128 groups. A width of 100 gives 7 groups (112 threads), and the 12 extra
            // threads return at the shader's bounds check.
            int threadGroupsX = (width + 15) / 16;
            int threadGroupsY = (height + 15) / 16;
            context.Dispatch(threadGroupsX, threadGroupsY, 1);
            samplerState.Dispose();
            controlPointsSRV.Dispose();
            gridSizeSRV.Dispose();
        }

        /// <summary>
        /// The output texture has no CPU access, so it is copied into a readable staging texture
        /// and mapped. Rows are copied one at a time because the mapped RowPitch can be wider than
        /// width*4 and differ from the bitmap's Stride. Each row moves exactly width*4 bytes, which
        /// are B,G,R,A on both sides.
        /// </summary>
        private Bitmap GetOutputBitmap(int width, int height)
        {
            var stagingDesc = new Texture2DDescription
            {
                Width = width,
                Height = height,
                MipLevels = 1,
                ArraySize = 1,
                Format = Format.B8G8R8A8_UNorm,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Staging,
                BindFlags = BindFlags.None,
                CpuAccessFlags = CpuAccessFlags.Read
            };

            var stagingTexture = new Texture2D(device, stagingDesc);
            // CopyResource needs matching size and format, which the staging description takes
            // from the output texture.
            context.CopyResource(outputTexture, stagingTexture);

            // Mapping for read waits until the dispatch and copy have finished, so the bytes read
            // below are the shader's output.
            var dataBox = context.MapSubresource(stagingTexture, 0, MapMode.Read, MapFlags.None);
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var bitmapData = bitmap.LockBits(
                new Rectangle(0, 0, width, height),
                ImageLockMode.WriteOnly,
                PixelFormat.Format32bppArgb);

            unsafe
            {
                byte* source = (byte*)dataBox.DataPointer;
                byte* dest = (byte*)bitmapData.Scan0;
                
                for (int y = 0; y < height; y++)
                {
                    byte* sourceRow = source + y * dataBox.RowPitch;
                    byte* destRow = dest + y * bitmapData.Stride;
                    
                    for (int x = 0; x < width * 4; x++)
                    {
                        destRow[x] = sourceRow[x];
                    }
                }
            }

            bitmap.UnlockBits(bitmapData);
            // Unmapped only after the loop, since DataPointer points at the texture's data only
            // while it is mapped.
            context.UnmapSubresource(stagingTexture, 0);
            stagingTexture.Dispose();
            return bitmap;
        }

        /// <summary>
        /// The null-conditional calls skip resources that were never created, as when Dispose runs
        /// before any ProcessImage call.
        /// </summary>
        private void CleanupResources()
        {
            inputSRV?.Dispose();
            outputUAV?.Dispose();
            inputTexture?.Dispose();
            outputTexture?.Dispose();
            controlPointsBuffer?.Dispose();
            gridSizeBuffer?.Dispose();
        }

        /// <summary>
        /// Releases the per-call resources first, then the shader, context and device, so objects
        /// made on the device go before the device itself.
        /// </summary>
        public void Dispose()
        {
            CleanupResources();
            computeShader?.Dispose();
            context?.Dispose();
            device?.Dispose();
        }
    }
}
