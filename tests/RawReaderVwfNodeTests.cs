/*
 * Each test reads sample.vwf (or a damaged copy), hands it to Host.Join as a MemoryStream with a
 * chosen block, and runs one Evaluate frame. The checks then cover the text report, the raw warp
 * and blend streams, the lazily made texture and the Success flag. The last test sets FRead and
 * FBlock between frames. The static tables give each block's warp and bitmap offsets and sizes in
 * the file.
 */
using System;
using System.IO;
using System.Linq;
using RawReaderVwfExample;
using SlimDX.Direct3D9;
using VVVV.Core.Logging;
using VVVV.Nodes;
using Xunit;

namespace RawReaderVwfTests
{
    // sample.vwf: vwf1 at 0, a vwf2 header per block at 16, 400 and 784, then 3 blocks of a warp
    // map and a bitmap from 4500: 4 x 3 (192 + 90 bytes), 2 x 2 (64 + 70) and 4 x 3.
    public class RawReaderVwfNodeTests
    {
        private static readonly byte[] Sample = File.ReadAllBytes("sample.vwf");
        /// <summary>
        /// Each warp map takes 16 bytes per texel, and its bitmap follows it directly: 4500 + 192 +
        /// 90 = 4782, then 4782 + 64 + 70 = 4916.
        /// </summary>
        private static readonly int[] WarpOffsets = { 4500, 4782, 4916 };
        /// <summary>
        /// Each bitmap starts right after its warp map: 4500 + 192 = 4692, 4782 + 64 = 4846 and
        /// 4916 + 192 = 5108.
        /// </summary>
        private static readonly int[] BlendOffsets = { 4692, 4846, 5108 };
        private static readonly int[] Widths = { 4, 2, 4 };
        private static readonly int[] Heights = { 3, 2, 3 };
        private static readonly int[] BlendSizes = { 90, 70, 90 };

        /// <summary>
        /// Runs the whole host path once, with the Read bang set by Host.Join, so each test sees
        /// the outputs of a single frame.
        /// </summary>
        private static RawReaderVwfNode Read(byte[] file, int block)
        {
            RawReaderVwfNode node = Host.Join(new MemoryStream(file), block, new ConsoleLogger());
            node.Evaluate(1);
            return node;
        }

        private static byte[] Bytes(Stream stream)
        {
            return ((MemoryStream)stream).ToArray();
        }

        private static void AssertHeaders(string report)
        {
            // The report text uses a space before every newline, and these substrings must match
            // it exactly, spaces included.
            Assert.Contains("Indice: 0 \nMagicNumber: vwf1 \nNumBlocks: 6 \nOffs: 16 \n", report);
            Assert.Contains("Indice: 16 \nMagicNumber: vwf2 \nSizeHeader: 380 \n", report);
            Assert.Contains("Size: 192 \nWidth: 4 \nHeight: 3 \n", report);
            Assert.Contains("Indice: 400 \nMagicNumber: vwf2 \n", report);
            Assert.Contains("Size: 64 \nWidth: 2 \nHeight: 2 \n", report);
            Assert.Contains("Name: sample", report);
        }

        [Fact]
        public void ReportsHeadersAndEveryBlock()
        {
            RawReaderVwfNode node = Read(Sample, 0);
            string report = node.FStringData[0];
            AssertHeaders(report);
            for (int b = 0; b < 3; b++)
            {
                // The expected size is width*height*16, so block 0 gives 4 * 3 * 16 = 192 and
                // block 1 gives 2 * 2 * 16 = 64.
                Assert.Contains("WARPTEXTURE\nindice:" + WarpOffsets[b] + "\nwidth: " + Widths[b] + "\nheight" + Heights[b] + "\nsize: " + Widths[b] * Heights[b] * 16 + "\n", report);
                Assert.Contains("BLENDTEXTURE(bmp)\nindice:" + BlendOffsets[b] + "\nsize: " + BlendSizes[b] + "\n", report);
            }
            Assert.True(node.FSuccess[0]);
        }

        [Fact]
        public void WarpRawIsTheChosenBlockModuloTheCount()
        {
            // With three blocks in the file, block 5 picks index 5 % 3 = 2, which is the warp map
            // at 4916.
            RawReaderVwfNode node = Read(Sample, 5);
            Assert.Equal(Sample.Skip(WarpOffsets[2]).Take(192), Bytes(node.FDataWarpOut[0]));
        }

        [Fact]
        public void BlendRawIsTheChosenBlocksWholeBitmap()
        {
            RawReaderVwfNode node = Read(Sample, 1);
            Assert.Equal(Sample.Skip(BlendOffsets[1]).Take(70), Bytes(node.FDataBlendOut[0]));
        }

        [Fact]
        public void TextureIsMadeFromTheChosenWarpMapWhenAskedFor()
        {
            RawReaderVwfNode node = Read(Sample, 1);
            // Console output is captured because ConsoleLogger writes there; restoring it in
            // finally keeps later output visible even if the indexer throws.
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            Texture texture;
            try { texture = node.FWarpTextureOut[0][new Device()]; }
            finally { Console.SetOut(console); }
            // Exactly one log line here shows that the texture is made only when a device first
            // asks for it, not during Evaluate.
            Assert.Equal("Debug: Create texture" + Environment.NewLine, log.ToString());
            Assert.Equal(2, texture.Width);
            Assert.Equal(2, texture.Height);
            for (int texel = 0; texel < 4; texel++)
            {
                int at = WarpOffsets[1] + texel * 16;
                // The expected texel is packed as ARGB from the texel's four floats: alpha is the
                // fourth float, then red, green and blue are the first three, each scaled by 255
                // and truncated. For floats 1, 0.5, 0 and 1, this gives 0xFFFF7F00.
                uint expected = (byte)(BitConverter.ToSingle(Sample, at + 12) * 255f);
                for (int channel = 0; channel < 3; channel++)
                    expected = expected << 8 | (byte)(BitConverter.ToSingle(Sample, at + channel * 4) * 255f);
                Assert.Equal(expected, texture.Texels[texel]);
            }
        }

        [Fact]
        public void FailsOnACutFileOrABadBitmapSizeButStillReportsHeaders()
        {
            // The file ends 100 bytes into the first 192-byte warp map, so that read comes up
            // short.
            byte[] cut = Sample.Take(WarpOffsets[0] + 100).ToArray();
            byte[] badSize = (byte[])Sample.Clone();
            // In a BMP file header, the file size sits as a 32-bit value at offset 2; writing 5
            // there makes it disagree with the bitmap's 90 bytes.
            BitConverter.GetBytes(5u).CopyTo(badSize, BlendOffsets[0] + 2);
            foreach (byte[] file in new[] { cut, badSize })
            {
                RawReaderVwfNode node = Read(file, 0);
                Assert.False(node.FSuccess[0]);
                AssertHeaders(node.FStringData[0]);
            }
        }

        [Fact]
        public void FramesWithoutReadKeepOutputsUntilTheNextRead()
        {
            RawReaderVwfNode node = Read(Sample, 0);
            string report = node.FStringData[0];
            // A frame without the Read bang reports failure but leaves the report as the same
            // string object and the raw streams as they were.
            node.FRead[0] = false;
            node.Evaluate(1);
            Assert.False(node.FSuccess[0]);
            Assert.Same(report, node.FStringData[0]);
            Assert.Equal(Sample.Skip(WarpOffsets[0]).Take(192), Bytes(node.FDataWarpOut[0]));
            Assert.Equal(Sample.Skip(BlendOffsets[0]).Take(90), Bytes(node.FDataBlendOut[0]));

            // Choosing block 2 and banging Read again replaces both raw outputs with the third
            // block's data.
            node.FBlock[0] = 2;
            node.FRead[0] = true;
            node.Evaluate(1);
            Assert.True(node.FSuccess[0]);
            Assert.Equal(Sample.Skip(WarpOffsets[2]).Take(192), Bytes(node.FDataWarpOut[0]));
            Assert.Equal(Sample.Skip(BlendOffsets[2]).Take(90), Bytes(node.FDataBlendOut[0]));
        }
    }
}
