// Substituto do modulo de imagens do motor: LoadImage decodifica PNG (e o que o StbImageSharp ler)
// para RGBA, com a primeira linha embaixo, como o motor guarda.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        public static bool LoadImage(Texture2D tex, byte[] dados)
        {
            ImageResult img;
            try { img = ImageResult.FromMemory(dados, ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            var px = new Color32[img.Width * img.Height];
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    px[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            tex.Reinitialize(img.Width, img.Height);
            tex.SetPixels32(px);
            tex.Apply(true);
            return true;
        }
    }
}
