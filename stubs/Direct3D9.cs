// Stand-in for SlimDX's Direct3D9 and the vvvv host's texture helpers (VVVV.PluginInterfaces.V2.EX9,
// VVVV.Utils.SlimDX). No GPU: a Texture holds its width x height 32-bit texels in memory.
using System;
using System.Collections.Generic;
using SlimDX.Direct3D9;

namespace SlimDX.Direct3D9
{
    /// <summary>
    /// SlimDX's Device is built from a Direct3D object, an adapter and present parameters; this
    /// stub takes no arguments and holds nothing, so each new Device serves only as a distinct
    /// dictionary key.
    /// </summary>
    public class Device
    {
    }

    public class Texture : IDisposable
    {
        /// <summary>
        /// Unlike SlimDX, which also takes a level count, usage, format and pool and allocates on
        /// the GPU, this stub keeps a single level of width*height texels in a managed array.
        /// </summary>
        public Texture(Device device, int width, int height)
        {
            Width = width;
            Height = height;
            Texels = new uint[width * height];
        }

        public int Width { get; }
        public int Height { get; }
        public uint[] Texels { get; private set; }

        public void Dispose()
        {
            Texels = null;
        }
    }
}

namespace VVVV.PluginInterfaces.V2.EX9
{
    public static class TextureResource
    {
        public static TextureResource<TMetadata> Create<TMetadata>(TMetadata metadata, Func<TMetadata, Device, Texture> create)
        {
            return new TextureResource<TMetadata>(metadata, create);
        }
    }

    /// <summary>
    /// Makes its texture with the create function the first time a device asks for it, and keeps it.
    /// </summary>
    public class TextureResource<TMetadata> : IDisposable
    {
        private readonly Func<TMetadata, Device, Texture> FCreate;
        private readonly Dictionary<Device, Texture> FTextures = new Dictionary<Device, Texture>();

        public TextureResource(TMetadata metadata, Func<TMetadata, Device, Texture> create)
        {
            Metadata = metadata;
            FCreate = create;
        }

        public TMetadata Metadata { get; }

        public Texture this[Device device]
        {
            get
            {
                if (!FTextures.TryGetValue(device, out Texture texture))
                {
                    texture = FCreate(Metadata, device);
                    FTextures[device] = texture;
                }
                return texture;
            }
        }

        public void Dispose()
        {
            foreach (Texture texture in FTextures.Values) texture.Dispose();
            FTextures.Clear();
        }
    }
}

namespace VVVV.Utils.SlimDX
{
    public unsafe delegate void TexelFill<TMetadata>(uint* data, int row, int col, int width, int height, TMetadata metadata);

    public static class TextureUtils
    {
        public static Texture CreateTexture(Device device, int width, int height)
        {
            return new Texture(device, width, height);
        }

        /// <summary>
        /// Calls fill once per texel, with a pointer to the texture's texels.
        /// </summary>
        public static unsafe void Fill32BitTexInPlace<TMetadata>(Texture texture, TMetadata metadata, TexelFill<TMetadata> fill)
        {
            fixed (uint* data = texture.Texels)
            {
                for (int row = 0; row < texture.Height; row++)
                    for (int col = 0; col < texture.Width; col++)
                        fill(data, row, col, texture.Width, texture.Height, metadata);
            }
        }

        public static unsafe void SetPtrVal2D(uint* data, uint value, int row, int col, int width)
        {
            data[row * width + col] = value;
        }
    }

    public static class UInt32Utils
    {
        public static uint fromARGB(byte a, byte r, byte g, byte b)
        {
            return (uint)(a << 24 | r << 16 | g << 8 | b);
        }
    }
}
