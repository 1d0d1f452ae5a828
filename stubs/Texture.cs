// Stand-in for UnityEngine.Texture / Texture2D and Unity.Collections.NativeArray: a CPU-side pixel
// store with raw access, GetPixel, and real PNG files through StbImageWriteSharp and StbImageSharp.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using Unity.Collections;

namespace UnityEngine
{
    public class Texture : Object
    {
        public int width { get; protected set; }

        public int height { get; protected set; }
    }

    /// <summary>
    /// width x height Color32 values, row-major (x + y * width), y from the bottom. A new texture is
    /// RGBA32; LoadImage makes it ARGB32 as Unity does for a PNG, so a raw Color32 then holds
    /// (a, r, g, b) in its (r, g, b, a) fields.
    /// </summary>
    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        bool argb;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        /// <summary>A view over the texture's own storage: writes change the texture.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct
        {
            return new NativeArray<T>((T[])(object)pixels);
        }

        /// <summary>Nothing to upload: nothing is drawn.</summary>
        public void Apply()
        {
        }

        /// <summary>The pixel in the texture's own format; coordinates wrap around (Repeat).</summary>
        public Color GetPixel(int x, int y)
        {
            x = ((x % width) + width) % width;
            y = ((y % height) + height) % height;
            return ToRgba(pixels[x + y * width]);
        }

        /// <summary>An RGBA PNG, top row first.</summary>
        public byte[] EncodeToPNG()
        {
            byte[] data = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
            {
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    Color32 c = ToRgba(pixels[x + y * width]);
                    int o = (row + x) * 4;
                    data[o] = c.r;
                    data[o + 1] = c.g;
                    data[o + 2] = c.b;
                    data[o + 3] = c.a;
                }
            }
            using MemoryStream stream = new MemoryStream();
            new ImageWriter().WritePng(data, width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        /// <summary>Decodes an image file; the texture takes its size and becomes ARGB32. False if it cannot be read.</summary>
        public bool LoadImage(byte[] data)
        {
            ImageResult image;
            try
            {
                image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            }
            catch (Exception)
            {
                return false;
            }
            width = image.Width;
            height = image.Height;
            pixels = new Color32[width * height];
            argb = true;
            for (int y = 0; y < height; y++)
            {
                int row = (height - 1 - y) * width;
                for (int x = 0; x < width; x++)
                {
                    int o = (row + x) * 4;
                    pixels[x + y * width] = new Color32(image.Data[o + 3], image.Data[o], image.Data[o + 1], image.Data[o + 2]);
                }
            }
            return true;
        }

        Color32 ToRgba(Color32 raw)
        {
            return argb ? new Color32(raw.g, raw.b, raw.a, raw.r) : raw;
        }
    }
}

namespace Unity.Collections
{
    /// <summary>An indexable view over an array owned by someone else (here a texture's pixels).</summary>
    public struct NativeArray<T> where T : struct
    {
        readonly T[] items;

        internal NativeArray(T[] items)
        {
            this.items = items;
        }

        public int Length => items == null ? 0 : items.Length;

        public T this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }
    }
}
