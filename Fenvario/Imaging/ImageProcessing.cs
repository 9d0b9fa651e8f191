using System;
using System.Drawing;

namespace Fenvario.Imaging
{
    /// <summary>
    /// The grey palette through which the 8-bit images are shown.
    /// </summary>
    public class ImageProcessing
    {
        // Dynamic range (dB) at which the palette leaves the contrast as it is.
        private const float NominalDynamic = 60.0f;

        private static readonly Color[] aPalette = new Color[256];

        static ImageProcessing()
        {
            SetPalette(0.0f, 0, false);
        }

        /// <summary>
        /// Sets the palette. Without apply, or with no dynamic range, it is the plain grey ramp.
        /// Otherwise a wider dynamic range (dB) lowers the contrast around mid grey and a
        /// narrower one raises it, and the attenuation (dB, negative) darkens every level by as
        /// many steps.
        /// </summary>
        public static void SetPalette(float fltAtt, byte bytDynamic, bool bApply)
        {
            lock (aPalette)
            {
                for (int i = 0; i < aPalette.Length; i++)
                {
                    int iLevel = i;
                    if (bApply && bytDynamic > 0)
                        iLevel = (int)Math.Round((i - 128) * NominalDynamic / bytDynamic + 128 + fltAtt);
                    iLevel = Math.Max(0, Math.Min(255, iLevel));
                    aPalette[i] = Color.FromArgb(iLevel, iLevel, iLevel);
                }
            }
        }

        /// <summary>
        /// Copies the palette into the bitmap's palette.
        /// </summary>
        internal static void ApplyPalette(Bitmap bmp)
        {
            System.Drawing.Imaging.ColorPalette palette = bmp.Palette;
            lock (aPalette)
            {
                for (int i = 0; i < palette.Entries.Length && i < aPalette.Length; i++)
                    palette.Entries[i] = aPalette[i];
            }
            bmp.Palette = palette;
        }
    }
}
