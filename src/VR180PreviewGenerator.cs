/*
 * Renders VR180 side-by-side preview frames: a picture or a line of text is laid on a flat plane
 * in front of the viewer, and that plane is projected into each eye's half of the frame. For each
 * eye, GenerateControlPointsForEye maps a grid over the source bitmap to screen positions in an
 * equirectangular half-frame. A GridWarpProcessor then bends the bitmap to fit those points, and
 * the result is drawn into the left or right half. GenerateSpatialPreview crops a stereo
 * side-by-side image into one half per eye, while GeneratePreview warps one texture for both eyes
 * with the caller's offsets and rotation.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Numerics;

namespace VR180UtilityWin
{
    public static class VR180PreviewGenerator
    {
        /// <summary>
        /// Added to offsetY in GeneratePreview; at 0.0 it leaves the vertical offset unchanged.
        /// </summary>
        private const float YAdjustment = 0.0f;
        /// <summary>
        /// Distance between the eyes in plane units; each eye is shifted by half of it, 0.03, in
        /// opposite directions.
        /// </summary>
        private const float EyeSeparation = 6.0f / 100.0f;
        private const float PI = (float)Math.PI;

        /// <summary>
        /// Treats overlayImg as a side-by-side stereo pair, warping its left half for eye 0 and its
        /// right half for eye 1, with no offset or rotation. The returned bitmap belongs to the
        /// caller.
        /// </summary>
        public static Bitmap GenerateSpatialPreview(Bitmap? overlayImg, float distance, int gridRow, int gridCol, int width, int height)
        {
            Bitmap buffer = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(buffer))
            {
                g.Clear(Color.Black);
            }

            int halfFrameWidth = width / 2;
            int halfFrameHeight = height;

            Bitmap output = buffer;
            if (overlayImg == null)
            {
                // Without an overlay the caller gets a plain black frame.
                return output;
            }

            // Aspect ratio comes from one eye's half, because the source holds both eyes side by
            // side.
            float imageWidth = overlayImg.Width / 2.0f;
            float imageHeight = overlayImg.Height;
            // Plane width shrinks with distance, e.g. distance 2 gives 0.6 and distance 0.5 gives
            // 2.4. Its height keeps the half-image aspect: a 3840x1080 overlay gives 0.6 ×
            // 1080/1920 = 0.3375.
            float planeWidth = 1.2f / distance;
            float planeHeight = planeWidth * (imageHeight / imageWidth);

            using (GridWarpProcessor warpProcessor = new GridWarpProcessor())
            {
                using (Graphics og = Graphics.FromImage(output))
                {
                    og.Clear(Color.Transparent);

                    for (int eye = 0; eye <= 1; eye++)
                    {
                        using Bitmap croppedImage = CropOverlayForEye(overlayImg, eye);
                        float[] controlPoints = GenerateControlPointsForEye(
                            croppedImage, eye, planeWidth, planeHeight, distance,
                            0.0f, 0.0f, 0.0f, 0.0f, 0.0f,
                            gridRow, gridCol, halfFrameWidth, halfFrameHeight);

                        using (Bitmap resultImg = warpProcessor.ProcessImage(
                            croppedImage, controlPoints,
                            (uint)gridRow, (uint)gridCol, halfFrameWidth, halfFrameWidth))
                        {
                            if (resultImg != null)
                            {
                                // Eye 0 fills the left half of the frame and eye 1 the right half.
                                int x = eye == 0 ? 0 : halfFrameWidth;
                                og.DrawImage(resultImg, x, 0, halfFrameWidth, halfFrameHeight);
                            }
                        }
                    }
                }
                return output;
            }
        }

        /// <summary>
        /// Copies the left (eyeIndex 0) or right (any other index) half of a side-by-side image
        /// into a new bitmap, which the caller must dispose. For an odd width the rightmost pixel
        /// column is not copied.
        /// </summary>
        private static Bitmap CropOverlayForEye(Bitmap overlayImg, int eyeIndex)
        {
            int halfWidth = overlayImg.Width / 2;
            int height = overlayImg.Height;
            int srcX = eyeIndex == 0 ? 0 : halfWidth;
            Rectangle srcRect = new Rectangle(srcX, 0, halfWidth, height);
            Bitmap croppedBitmap = new Bitmap(halfWidth, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(croppedBitmap))
            {
                g.DrawImage(overlayImg,
                    new Rectangle(0, 0, halfWidth, height),
                    srcRect, GraphicsUnit.Pixel);
            }
            return croppedBitmap;
        }

        /// <summary>
        /// Unlike GenerateSpatialPreview, the same full texture is used for both eyes, so depth
        /// comes only from the eye shift. Rotations are given in degrees.
        /// </summary>
        public static Bitmap GeneratePreview(
            int previewType, // 0=Overlay, 1=Text
            string? overlayText,
            int colorR, int colorG, int colorB,
            string? fontName,
            Bitmap? overlayImg,
            float distance, float planeWidth, float planeHeight,
            float offsetX, float offsetY, float offsetZ,
            float rotationX, float rotationY,
            int gridRow, int gridCol,
            int width, int height)
        {
            int halfFrameWidth = width / 2;

            Bitmap buffer = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            using (Graphics g = Graphics.FromImage(buffer))
            {
                g.Clear(Color.Black);
            }

            float adjustedOffsetY = offsetY + YAdjustment;

            float actualPlaneWidth = planeWidth;
            // Placeholder height, replaced below by the texture's aspect ratio whenever a texture
            // exists.
            float actualPlaneHeight = 1.0f;

            Bitmap? textureSource = null;

            if (overlayImg != null)
            {
                textureSource = overlayImg;
                // Example: planeWidth 2 with a 1920x1080 image gives a plane height of 2 × 1080 /
                // 1920 = 1.125.
                actualPlaneHeight = actualPlaneWidth * textureSource.Height / textureSource.Width;
            }

            // Text mode replaces any supplied image with a rendered text bitmap.
            if (previewType == 1) // Text
            {
                if (!string.IsNullOrEmpty(overlayText))
                {
                    textureSource = CreateColoredTextImage(overlayText, fontName, Color.FromArgb(colorR, colorG, colorB));
                    actualPlaneHeight = actualPlaneWidth * textureSource.Height / textureSource.Width;
                }
                else
                {
                    // No text to show
                    return buffer;
                }
            }
            
            // Reached when previewType is not 1 and no image was given; the black frame is
            // returned as is.
            if (textureSource == null)
            {
                return buffer;
            }

            Bitmap output = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            int halfFrameHeight = height;

            using (GridWarpProcessor warpProcessor = new GridWarpProcessor())
            {
                using (Graphics og = Graphics.FromImage(output))
                {
                    og.Clear(Color.Transparent);
                    for (int eye = 0; eye <= 1; eye++)
                    {
                        float[] controlPoints = GenerateControlPointsForEye(
                            textureSource, eye, actualPlaneWidth, actualPlaneHeight, distance,
                            offsetX, adjustedOffsetY, offsetZ, (rotationX / 180.0f) * PI, (rotationY / 180.0f) * PI,
                            gridRow, gridCol, halfFrameWidth, halfFrameHeight);

                        using (Bitmap resultImg = warpProcessor.ProcessImage(
                            textureSource, controlPoints,
                            (uint)gridRow, (uint)gridCol, halfFrameWidth, halfFrameWidth))
                        {
                            if (resultImg != null)
                            {
                                int x = eye == 0 ? 0 : halfFrameWidth;
                                og.DrawImage(resultImg, x, 0, halfFrameWidth, halfFrameHeight);
                            }
                        }
                    }
                }

                // The black buffer is only returned on the early exits, so once output is built it
                // is no longer needed.
                buffer.Dispose();
                // A text bitmap was made here; an image given by the caller stays the caller's.
                if (textureSource != overlayImg)
                {
                    textureSource.Dispose();
                }
                return output;
            }
        }

        /// <summary>
        /// Returns a flat array: first every texture point as x,y pairs, then every screen position
        /// in the same order. For a grid of gridRow × gridCol cells this is (gridRow+1)·(gridCol+1)
        /// points of each kind.
        /// </summary>
        private static float[] GenerateControlPointsForEye(Bitmap overlayImage, int eyeIndex,
            float planeWidth, float planeHeight, float distance,
            float offsetX, float offsetY, float offsetZ,
            float rotationX, float rotationY,
            int gridRow, int gridCol, int halfFrameWidth, int height)
        {
            float eyeSeparation = (EyeSeparation / 2.0f) * (eyeIndex == 0 ? 1.0f : -1.0f);
            var texturePoints = new List<PointF>();
            var positions = new List<PointF>();

            for (int row = 0; row <= gridRow; row++)
            {
                for (int col = 0; col <= gridCol; col++)
                {
                    // Texture coordinates run from 0 to the bitmap size. v is flipped, so row 0
                    // samples the bottom edge of the bitmap.
                    float u = (float)(col * overlayImage.Width) / gridCol;
                    float v = (float)((gridRow - row) * overlayImage.Height) / gridRow;
                    texturePoints.Add(new PointF(u, v));

                    float gridWidth = planeWidth / gridCol;
                    float gridHeight = planeHeight / gridRow;
                    float halfGridWidth = gridWidth / 2.0f;
                    float halfGridHeight = gridHeight / 2.0f;

                    // Vertices start half a cell in from the plane's left or bottom edge. For
                    // planeWidth 1 and gridCol 2, the x values are -0.25, 0.25 and 0.75.
                    float px = ((-planeWidth / 2.0f) + (col * gridWidth) + halfGridWidth);
                    float py = ((-planeHeight / 2.0f) + (row * gridHeight) + halfGridHeight);
                    float pz = 0.0f;

                    // Rotation
                    float cosX = (float)Math.Cos(rotationX);
                    float sinX = (float)Math.Sin(rotationX);
                    float cosY = (float)Math.Cos(rotationY);
                    float sinY = (float)Math.Sin(rotationY);

                    // Rotate around X axis
                    float temp_py = py * cosX - pz * sinX;
                    float temp_pz = py * sinX + pz * cosX;

                    // Rotate around Y axis
                    float x1 = (px * cosY) + (temp_pz * sinY);
                    float y1 = temp_py;
                    float z1 = (-px * sinY) + (temp_pz * cosY);

                    // Translation (Offset)
                    float x2 = x1 + eyeSeparation + offsetX;
                    float y2 = y1 + offsetY;
                    float z2 = z1 + distance + offsetZ;

                    float d = (float)Math.Sqrt(x2 * x2 + y2 * y2 + z2 * z2);
                    // theta is the azimuth from straight ahead, and phi is the angle down from the
                    // +y axis.
                    float theta = (float)Math.Atan2(x2, z2);
                    float phi = (float)Math.Acos(y2 / d);

                    // theta from -π/2 to π/2 spans the half-frame width, and phi from 0 to π spans
                    // the full height. Example: a centre point at distance 1 for eye 0 has theta ≈
                    // 0.03. With halfFrameWidth 1000, screenX = (0.03 + 1.5708) × 1000 / π ≈
                    // 509.5, floored to 509. A point with y = 0 has phi = π/2 and lands at
                    // height/2.
                    float screenX = ((theta + PI / 2.0f) * halfFrameWidth) / PI;
                    float screenY = (phi * height) / PI;
                    positions.Add(new PointF((float)Math.Floor(screenX), (float)Math.Floor(screenY)));
                }
            }

            var controlPoints = new List<float>();
            foreach (var p in texturePoints)
            {
                controlPoints.Add(p.X);
                controlPoints.Add(p.Y);
            }
            foreach (var p in positions)
            {
                controlPoints.Add(p.X);
                controlPoints.Add(p.Y);
            }

            return controlPoints.ToArray();
        }

        private static Bitmap CreateColoredTextImage(string text, string? fontName, Color textColor)
        {
            // The 1×1 bitmap only supplies a Graphics object for measuring the text.
            using (Bitmap tempBitmap = new Bitmap(1, 1))
            {
                using (Graphics g = Graphics.FromImage(tempBitmap))
                {
                    g.TextRenderingHint = TextRenderingHint.AntiAlias;
                    Font font;
                    // If creating the named font throws, a generic sans-serif font is used
                    // instead, so text still renders.
                    try
                    {
                        font = new Font(fontName!, 48, FontStyle.Regular);
                    }
                    catch
                    {
                        font = new Font(FontFamily.GenericSansSerif, 48, FontStyle.Regular);
                    }

                    SizeF textSize = g.MeasureString(text, font);
                    int width = (int)Math.Ceiling(textSize.Width);
                    int height = (int)Math.Ceiling(textSize.Height);

                    // The bitmap is sized to the measured text, and its aspect sets the plane
                    // height in GeneratePreview. The caller disposes it.
                    Bitmap textBitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    using (Graphics textG = Graphics.FromImage(textBitmap))
                    {
                        // The background stays transparent, so only the glyphs show over the black
                        // frame.
                        textG.Clear(Color.Transparent);
                        textG.TextRenderingHint = TextRenderingHint.AntiAlias;
                        textG.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                        using (SolidBrush brush = new SolidBrush(textColor))
                        {
                            textG.DrawString(text, font, brush, 0, 0);
                        }
                    }
                    font.Dispose();
                    return textBitmap;
                }
            }
        }
    }
}
