// CPU stand-in for a Direct3D 11 device that runs this project's CSMain kernel (see the README).
// GridWarpKernel.CSMain follows CSMain in GridWarpProcessor's COMPUTE_SHADER_SOURCE line by line,
// in float arithmetic as the GPU computes it.
using System;

namespace SharpDX.Direct3D11
{
    internal struct Float2
    {
        public float x, y;
        public Float2(float x, float y) { this.x = x; this.y = y; }
        public static Float2 operator +(Float2 a, Float2 b) => new Float2(a.x + b.x, a.y + b.y);
        public static Float2 operator -(Float2 a, Float2 b) => new Float2(a.x - b.x, a.y - b.y);
        public static Float2 operator *(Float2 a, float s) => new Float2(a.x * s, a.y * s);
    }

    /// <summary>
    /// Dispatch builds this class whenever the entry point is CSMain and never reads the compiled
    /// source, so a change to the shader text has no effect here, unlike Direct3D, which runs
    /// whatever the source compiles to; the two must be kept in step by hand.
    /// </summary>
    internal class GridWarpKernel
    {
        private readonly Texture2D inputImage;      // t0
        private readonly uint M, N;                 // t2, gridSize[0] and gridSize[1]
        private readonly Float2[] sourcePoints, destinationPoints; // t1, read once per dispatch
        private readonly SamplerState textureSampler; // s0
        private readonly Texture2D outputImage;     // u0

        public GridWarpKernel(Texture2D input, Buffer points, Buffer size, SamplerState sampler, Texture2D output)
        {
            inputImage = input;
            M = size.LoadUInt(0);
            N = size.LoadUInt(1);
            sourcePoints = new Float2[M * N];
            destinationPoints = new Float2[M * N];
            for (uint i = 0; i < M * N; i++)
            {
                sourcePoints[i] = getControlPoint(points, M, N, i / N, i % N, false);
                destinationPoints[i] = getControlPoint(points, M, N, i / N, i % N, true);
            }
            textureSampler = sampler;
            outputImage = output;
        }

        // The float2 differences are written out per component, which Mono runs much faster.
        private static bool isPointInQuad(in Float2 pt, in Float2 p1, in Float2 p2, in Float2 p3, in Float2 p4)
        {
            float cross1 = (p2.x - p1.x) * (pt.y - p1.y) - (p2.y - p1.y) * (pt.x - p1.x);
            float cross2 = (p3.x - p2.x) * (pt.y - p2.y) - (p3.y - p2.y) * (pt.x - p2.x);
            float cross3 = (p4.x - p3.x) * (pt.y - p3.y) - (p4.y - p3.y) * (pt.x - p3.x);
            float cross4 = (p1.x - p4.x) * (pt.y - p4.y) - (p1.y - p4.y) * (pt.x - p4.x);

            return (cross1 >= 0 && cross2 >= 0 && cross3 >= 0 && cross4 >= 0) ||
                   (cross1 <= 0 && cross2 <= 0 && cross3 <= 0 && cross4 <= 0);
        }

        /// <summary>HLSL clamp: a NaN gives the lower bound, as the GPU's max does.</summary>
        private static float clamp01(float v) => v > 0f ? (v < 1f ? v : 1f) : 0f;

        private static Float2 getWarpedCoordinate(Float2 pt,
            Float2 src1, Float2 src2, Float2 src3, Float2 src4,
            Float2 dst1, Float2 dst2, Float2 dst3, Float2 dst4)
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
            if (Math.Abs(aCoeff) < 1e-6f)
            {
                u = -cCoeff / bCoeff;
            }
            else
            {
                float disc = bCoeff * bCoeff - 4.0f * aCoeff * cCoeff;
                if (disc < 0.0f)
                    return new Float2(0, 0);
                u = (-bCoeff + (float)Math.Sqrt(disc)) / (2.0f * aCoeff);
                // The root inside the quad is the other one when the quad's rows run the other way round.
                float u2 = (-bCoeff - (float)Math.Sqrt(disc)) / (2.0f * aCoeff);
                if ((u < 0.0f || u > 1.0f) && u2 >= 0.0f && u2 <= 1.0f)
                    u = u2;
            }

            float denominator = dx2 + dx3 * u;
            float v;
            if (Math.Abs(denominator) > 1e-6f)
            {
                v = (x - dx1 * u) / denominator;
            }
            else
            {
                denominator = dy2 + dy3 * u;
                if (Math.Abs(denominator) > 1e-6f)
                    v = (y - dy1 * u) / denominator;
                else
                    return new Float2(0, 0);
            }

            u = clamp01(u);
            v = clamp01(v);

            Float2 s1 = src2 - src1;
            Float2 s2 = src4 - src1;
            Float2 s3 = src1 - src2 + src3 - src4;
            return src1 + s1 * u + s2 * v + s3 * u * v;
        }

        private static Float2 getControlPoint(Buffer controlPoints, uint M, uint N, uint row, uint col, bool isDestination)
        {
            uint offset = isDestination ? M * N * 2 : 0;
            uint index = (row * N + col) * 2 + offset;
            return new Float2(controlPoints.LoadFloat(index), controlPoints.LoadFloat(index + 1));
        }

        public void CSMain(uint gidX, uint gidY)
        {
            uint texSizeX = (uint)outputImage.Width, texSizeY = (uint)outputImage.Height;

            if (gidX >= texSizeX || gidY >= texSizeY)
                return;

            var pt = new Float2(gidX, gidY);

            bool found = false;
            float[] resultColor = null;

            for (uint i = 0; i < M - 1 && !found; i++)
            {
                for (uint j = 0; j < N - 1 && !found; j++)
                {
                    ref Float2 dstTopLeft = ref destinationPoints[i * N + j];
                    ref Float2 dstTopRight = ref destinationPoints[i * N + j + 1];
                    ref Float2 dstBottomLeft = ref destinationPoints[(i + 1) * N + j];
                    ref Float2 dstBottomRight = ref destinationPoints[(i + 1) * N + j + 1];

                    if (isPointInQuad(pt, dstTopLeft, dstTopRight, dstBottomRight, dstBottomLeft))
                    {
                        Float2 srcTopLeft = sourcePoints[i * N + j];
                        Float2 srcTopRight = sourcePoints[i * N + j + 1];
                        Float2 srcBottomLeft = sourcePoints[(i + 1) * N + j];
                        Float2 srcBottomRight = sourcePoints[(i + 1) * N + j + 1];

                        Float2 warpedCoord = getWarpedCoordinate(pt,
                            srcTopLeft, srcTopRight, srcBottomRight, srcBottomLeft,
                            dstTopLeft, dstTopRight, dstBottomRight, dstBottomLeft);

                        resultColor = textureSampler.SampleLevel(inputImage,
                            warpedCoord.x / inputImage.Width, warpedCoord.y / inputImage.Height);
                        found = true;
                        break;
                    }
                }
            }

            // UNorm writes saturate and round.
            int o = (int)(gidY * texSizeX + gidX) * 4;
            for (int c = 0; c < 4; c++)
                outputImage.Data[o + c] = resultColor == null ? (byte)0 : (byte)(clamp01(resultColor[c]) * 255f + 0.5f);
        }
    }
}
