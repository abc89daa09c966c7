/*
 * Reads a vwf file from the input stream as a vvvv node and outputs header text, one warp texture
 * and the raw bytes of one warp map and one bitmap. When the Read bang fires, Evaluate scans the
 * stream in 4-byte steps for vwf1 and vwf2 tags. Each matching Block subclass then parses its own
 * header at that offset, and their ToString text is joined into String Data. Evaluate next walks
 * the payload from a fixed offset as back-to-back pairs: a float warp map sized from the matching
 * vwf2 header's width and height, then a bitmap sized from its own header. Only the pair chosen by
 * Block, taken modulo the pair count, is copied to the raw outputs. The texture's CreateTexture
 * and FillTexture callbacks read pixel floats from the same input stream at Info.Indice.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Text;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Utils.Streams;

using VVVV.PluginInterfaces.V2.EX9;
using SlimDX.Direct3D9;
using VVVV.Core.Logging;
using VVVV.Utils.SlimDX;


/*
 * The Good Raw Template
 */

namespace VVVV.Nodes
{
    #region PluginInfo
    [PluginInfo(Name = "ReaderVwf",
                Category = "Raw", //try to use an existing one
                Help = "Basic raw template which copies up to count bytes from the input to the output",
                Tags = "")]
    #endregion PluginInfo
    #region Vwf format specification
        /// <summary>
        /// 
        /// Vwf Block:
        /// Every vwf block is ending with a 0 in 4 byte padding.
        /// 
        /// Vwf1:
        /// -MagicNumber [char - 4 byte]
        /// -# blocks [integer - 4 byte]
        /// -offset first block? [integer - 4 byte]
        /// -reserved [integer - 4 byte]
        /// 
        /// Vwf2:
        /// -MagicNumber [char - 4 byte] (ex: vwf2)
        /// -sizeheader [integer 4 bytes]
        /// -flags [integer - 4 byte]
        /// -HMonitor[integer - 4 byte]
        /// -size [integer - 4 byte]
        /// -width [integer - 4 byte]
        /// -height [integer - 4 byte]
        /// -White [float 4 bytes * 4(RGB+A)]
        /// -Black [float 4 bytes * 4(RGB+A)]
        /// -Reserved info [float 4 bytes * n] (ex : 16)
        /// -Name [string - 256 bytes]
        /// 
        /// Warp Map:
        /// -----
        /// VWF Header -- vwf2 - type 3
        /// Width over X
        /// Height over Y
        /// ??????
        /// Size in BYTES
        /// Number of colums
        /// Number of rows
        /// ??????
        /// 
        /// Then for each pixel, 4 float per channel (RGBW), For 64 bit, use 4 doubles.
        /// ----
        /// </summary>
    #endregion Vwf format specification
    public class RawReaderVwfNode : IPluginEvaluate, IPartImportsSatisfiedNotification
    {
        #region Fields

        /// <summary>
        /// Metadata carried by a texture resource. It is what CreateTexture and FillTexture receive
        /// when the device builds the texture.
        /// </summary>
        public class Info
        {
            /// <summary>
            /// Slice is the output slice index. Width and Height size the Direct3D texture, and
            /// CreateTexture raises any value below 1 to 1.
            /// </summary>
            public int Slice;
            public int Width;
            public int Height;
            public long Indice; //indice of the texture in the file
        }
        /// <summary>
        /// The whole vwf file is one stream. Evaluate, the Block parsers and FillTexture all move
        /// its single Position, so every reader seeks before reading.
        /// </summary>
        [Input("Input", IsSingle = true)]
        public ISpread<Stream> FStreamIn;
        /// <summary>
        /// This is the chosen pair index, taken modulo the pair count. With 2 pairs, a value of 5
        /// selects pair 1.
        /// </summary>
        [Input("Block", IsSingle = true)]
        public ISpread<int> FBlock;
        /// <summary>
        /// Parsing runs only on the frame where this bang changes to true. Other frames just keep
        /// one slice per output and flush the streams.
        /// </summary>
        [Input("Read", IsSingle = true, IsBang = true)]
        public IDiffSpread<bool> FRead;

        /// <summary>
        /// Holds a text dump of every parsed header, plus offset and size lines for each warp map
        /// and bitmap walked.
        /// </summary>
        [Output("String Data")]
        public ISpread<string> FStringData;
        [Output("Warp Texture Out")]
        public ISpread<TextureResource<Info>> FWarpTextureOut;
        /// <summary>
        /// Holds the raw float bytes of the chosen warp map, width*height*16 bytes long.
        /// </summary>
        [Output("WarpData (Raw)")]
        public ISpread<Stream> FDataWarpOut;
        /// <summary>
        /// Holds the bytes of the chosen bitmap, from its BM signature to the size its header
        /// states.
        /// </summary>
        [Output("BlendData (Raw)")]
        public ISpread<Stream> FDataBlendOut;
        /// <summary>
        /// True only on a Read frame where the walk covered every pair without running past the
        /// stream or the vwf2 headers.
        /// </summary>
        [Output("Success", IsSingle = true, IsBang = true)]
        public ISpread<bool> FSuccess;

        [Import]
        public ILogger FLogger;
        #endregion fields & pins

        #region Vwf classes
        /// <summary>
        /// A header found at a known stream offset. GetData seeks to that offset and fills the
        /// fields, and ToString formats them for String Data.
        /// </summary>
        public abstract class Block
        {
            public abstract void GetData(Stream stream);
            public abstract override string ToString();
        }
        /// <summary>
        /// Four 4-byte fields read from the tag offset: the tag, a block count, an offset and a
        /// reserved int.
        /// </summary>
        public class Vwf1 : Block
        {
	        protected long Indice;
		    protected string MagicNumber;
            protected int NumBlocks;
            protected int Offs;
            protected int Reserved;


	        /// <summary>
	        /// ind is the byte offset where the scan found the tag. GetData overwrites the preset
	        /// MagicNumber with the bytes actually read.
	        /// </summary>
	        public Vwf1(long ind)
	        {
                Indice = ind;
		        MagicNumber = "vwf1";
	        }

	        public override void GetData(Stream stream)
	        {
                // Seeking comes first because the scan and the other blocks leave the shared
                // cursor elsewhere.
                stream.Position = Indice;
		        byte[] dataInt = new byte[4]; //Int 4bytes
                //Magic number
                stream.Read(dataInt, 0, 4);
                MagicNumber = Encoding.UTF8.GetString(dataInt);
                //NumBlock
                stream.Read(dataInt, 0, 4);
                // BitConverter uses the machine's byte order, which is little-endian on x86 and
                // x64.
                NumBlocks = BitConverter.ToInt32(dataInt, 0);
                //OFFS
                stream.Read(dataInt, 0, 4);
                Offs = BitConverter.ToInt32(dataInt, 0);
                //Reserved
                stream.Read(dataInt, 0, 4);
                Reserved = BitConverter.ToInt32(dataInt, 0);
	        }

	        public override string ToString()
	        {
		        string val = "";
		        val += "---------\n";
		        val += "Indice: " + Indice.ToString() + " \n";
		        val += "MagicNumber: " + MagicNumber + " \n";
		        val += "NumBlocks: " + NumBlocks.ToString() + " \n";
		        val += "Offs: " + Offs.ToString() + " \n";
		        val += "Reserved: " + Reserved.ToString() + " \n";
		        val += "---------\n";
		        return val;
	        }

        }

        /// <summary>
        /// A vwf2 header holds seven ints, 4 white floats, 4 black floats, 16 reserved floats and a
        /// 256-byte name. That is 28 + 96 + 256 = 380 bytes from the tag.
        /// </summary>
        public class Vwf2 : Block
        {
            //Header
            protected long Indice;

            protected string MagicNumber;
            protected int SizeHeader;
            protected int Flags;
            protected int HMonitor;
            protected int Size;

            protected int Width;
            protected int Height;

            protected float[] White;
            protected float[] Black;

            protected float[] ReservedInfo;

            protected string Name;

            public Vwf2(long ind)
            {
                Indice = ind;
                MagicNumber = "vwf2";
            }


            public override void GetData(Stream stream)
            {
                // Seeks to the tag offset first, for the same shared-cursor reason as Vwf1.
                stream.Position = Indice;
                byte[] dataInt = new byte[4]; //Int 4bytes
                byte[] dataName = new byte[256]; //Name 256bytes
                //Magic number
                stream.Read(dataInt, 0, 4);
                MagicNumber = Encoding.UTF8.GetString(dataInt);
                //Size Header
                stream.Read(dataInt, 0, 4);
                SizeHeader = BitConverter.ToInt32(dataInt, 0);
                //flags
                stream.Read(dataInt, 0, 4);
                Flags = BitConverter.ToInt32(dataInt, 0);
                //H monitor
                stream.Read(dataInt, 0, 4);
                HMonitor = BitConverter.ToInt32(dataInt, 0);
                //Size
                stream.Read(dataInt, 0, 4);
                Size = BitConverter.ToInt32(dataInt, 0);
                //Width
                stream.Read(dataInt, 0, 4);
                // Width sits at byte 20 of the header. Evaluate reads it again directly from that
                // offset to size each warp map.
                Width = BitConverter.ToInt32(dataInt, 0);
                //Height
                stream.Read(dataInt, 0, 4);
                Height = BitConverter.ToInt32(dataInt, 0);
                //White
                White = new float[4];
                for (int i = 0; i < White.Length; i++)
                {
                    stream.Read(dataInt, 0, 4);
                    White[i] = BitConverter.ToSingle(dataInt, 0);
                }
                //Black
                Black = new float[4];
                for (int i = 0; i < Black.Length; i++)
                {
                    stream.Read(dataInt, 0, 4);
                    Black[i] = BitConverter.ToSingle(dataInt, 0);
                }
                //Reserved
                ReservedInfo = new float[16];
                for (int i = 0; i < ReservedInfo.Length; i++)
                {
                    stream.Read(dataInt, 0, 4);
                    ReservedInfo[i] = BitConverter.ToSingle(dataInt, 0);
                }
                //Name
                stream.Read(dataName, 0, 256);
                // All 256 bytes are decoded, so any zero padding after the text stays in Name as
                // NUL characters.
                Name = Encoding.UTF8.GetString(dataName);
            }


            public override string ToString()
	        {
		        string val = "";
		        val += "---------\n";
                val += "Indice: " + Indice.ToString() + " \n";
                val += "MagicNumber: " + MagicNumber + " \n";
                val += "SizeHeader: " + SizeHeader.ToString() + " \n";
                val += "Flags: " + Flags.ToString() + " \n";
                val += "HMonitor: " + HMonitor.ToString() + " \n";
                val += "Size: " + Size.ToString() + " \n";

                val += "Width: " + Width.ToString() + " \n";
                val += "Height: " + Height.ToString() + " \n";

                val += "White: \n";
                if (White != null)
                {
                    for (int i = 0; i < White.Length; i++)
                    {
                        val += "    " + White[i].ToString() + " \n";
                    }
                }
                val += "Black: \n";
                if (Black != null)
                {
                    for (int i = 0; i < Black.Length; i++)
                    {
                        val += "    " + Black[i].ToString() + " \n";
                    }
                }
                val += "ReservedInfo: \n";
                if (ReservedInfo != null)
                {
                    // These labels are printed beside the ReservedInfo values by position. Only
                    // the first 16 are used, because ReservedInfo holds 16 floats.
                    string[] nameInfo = new string[] { "Row ind", "Column ind", "Row quantum", "Column quantum", "Original display width", "Original display height", "Type", "OffsetX", "OffsetY", "BlackLevel correction", "BlackLevel dark", "BlackLevel bright", "Identifier", "???", "???", "???", "???" };
                    //unknow value : Row quantum & column quantum always with value 4, even if is 1,2 or more columns
                    for (int i = 0; i < ReservedInfo.Length; i++)
                    {
                        val += "    " + nameInfo[i] + ": " + ReservedInfo[i].ToString() + " \n";
                    }
                }
                val += "Name: " + Name + " \n";
		        val += "---------\n";
		        return val;
	        }
        }
        #endregion Vwf classes

        // On node inter-connections finished
        public void OnImportsSatisfied()
        {
            // The outputs start empty, so downstream nodes see no slices until the first Evaluate
            // sizes them to one.
            FStringData.SliceCount = 0;
            FWarpTextureOut.SliceCount = 0;
            FSuccess.SliceCount = 0;
            FDataWarpOut.SliceCount = 0;
            FDataBlendOut.SliceCount = 0;
        }

        // This method gets called, when Input or Config changes
        // You can remove inputs, config, outputs or the entire method to speed up the node
        public void Evaluate(int spreadMax)
        {
            //init: all data has to be read/flushed from input stream to avoid leaking
            FStringData.SliceCount = 1;
            // Collects all header and payload text. It is published to String Data only on a Read
            // frame.
            string Comment = ""; //logger
            FSuccess.SliceCount = 1;
            // Reset every frame, so Success is true only on the frame that finished a full walk.
            FSuccess[0] = false;
            //init textures
            FWarpTextureOut.ResizeAndDispose(1, CreateTextureResource); //1 texture
            FDataWarpOut.ResizeAndDispose(1, () => new MemoryStream());
            FDataBlendOut.ResizeAndDispose(1, () => new MemoryStream());
            //read stream
            if (FRead.IsChanged && FRead[0])
            {
                byte[] data = new byte[4];
                // The scan starts at byte 0 and each Read advances 4 bytes, so i always equals the
                // offset of the bytes just read. Only tags aligned to 4 bytes are found.
                FStreamIn[0].Position = 0;
                List<Block> blocks = new List<Block>();
                List<long> vwf2Indices = new List<long>(); //one vwf2 header per warp map, in file order
                //#vwf(1..n) per file
                for (long i = 0, l = FStreamIn[0].Length - sizeof(int) * sizeof(int); i < l; i += sizeof(int)) //(file length-4int)
                {
                    // The scan stops 16 bytes (sizeof(int) squared) before the end. For a 100-byte
                    // file it checks offsets 0, 4, ... 80.
                    FStreamIn[0].Read(data, 0, 4);
                    string val = Encoding.UTF8.GetString(data);
                    // A tag is recorded only when it is exactly vwf1 or vwf2. vwf2 offsets are
                    // also kept in their own list, in file order, so pair i can find its size.
                    if (val.Length >= 4 && string.Equals(val.Substring(0, 3), "vwf"))
                    {
                        if (string.Equals(val, "vwf1")) blocks.Add(new Vwf1(i));
                        if (string.Equals(val, "vwf2")) { blocks.Add(new Vwf2(i)); vwf2Indices.Add(i); }
                    }
                }
                // Headers are parsed after the scan, because each GetData moves the shared cursor
                // and would break the sequential scan.
                for (int i = 0; i < blocks.Count; i++)
                {
                    blocks[i].GetData(FStreamIn[0]);
                    Comment += blocks[i].ToString();
                }
                // The int at byte 4 is halved to give the pair count; this is the block count
                // field when the file starts with a vwf1 header. A value of 4 gives 2 pairs, and 0
                // or 1 gives none, so nothing is walked.
                FStreamIn[0].Position = 4; //start data on 0x04
                FStreamIn[0].Read(data, 0, 4);
                int length = BitConverter.ToInt32(data, 0) / 2;
                //init textures
                FWarpTextureOut.ResizeAndDispose(1, CreateTextureResource); //1 texture
                FDataWarpOut.ResizeAndDispose(1, () => new MemoryStream());
                FDataBlendOut.ResizeAndDispose(1, () => new MemoryStream());
                //Read Vwf2 'raw' data
                int vwf2Offset = 4500;
                // Capped at int.MaxValue because offsets, casts and buffer sizes below are ints.
                // Every bound check compares against this value.
                long streamEnd = Math.Min(FStreamIn[0].Length, int.MaxValue);
                bool complete = true;

                for (int i = 0; i < length; i++)
                {
                    // Holds the metadata of the texture currently in the output. It is refreshed
                    // after each reload, so the size test compares against the last loaded
                    // texture.
                    Info info = FWarpTextureOut[0].Metadata;

                    //Get Texture Size from this block's vwf2 header
                    if (i >= vwf2Indices.Count)
                    {
                        // With more pairs than vwf2 headers, there is no size for this pair, so
                        // the walk stops and Success stays false.
                        complete = false;
                        break;
                    }
                    // Width and height sit at bytes 20 and 24 of the i-th vwf2 header, after the
                    // tag, header size, flags, monitor and size fields.
                    FStreamIn[0].Position = vwf2Indices[i] + 20; //Width
                    FStreamIn[0].Read(data, 0, 4);
                    int textureWidth = BitConverter.ToInt32(data, 0);
                    FStreamIn[0].Read(data, 0, 4); //Height
                    int textureHeight = BitConverter.ToInt32(data, 0);
                    // Each pixel takes 16 bytes, four 4-byte floats. 1920x1080 gives 2,073,600
                    // pixels and 33,177,600 bytes. The product is a long, so it cannot wrap before
                    // the bound check.
                    long warpSize = (long)textureWidth * textureHeight * 16;
                    // Negative sizes, or a warp map reaching past streamEnd, end the walk. Passing
                    // this check also means warpSize fits in an int for the casts below.
                    if (textureWidth < 0 || textureHeight < 0 || vwf2Offset + warpSize > streamEnd)
                    {
                        complete = false;
                        break;
                    }
                    //Texture
                    // Blocks after the chosen one are skipped, so the texture left is the chosen block's.
                    if (i <= FBlock[0] % length && (info.Width != textureWidth || ( info.Height != textureHeight ||  i == FBlock[0] % length ) ))
                    {
                        // Reached for an earlier pair whose size differs from the held texture,
                        // and always for the chosen pair. Only the chosen pair copies its warp
                        // bytes.
                        if (i == FBlock[0] % length)
                        {
                            //Warp
                            int pos_Warp = (int)warpSize; //width*height*16 (16 = 4 floats * 4)
                            // The copy reads from the warp map start in 1024-byte chunks and stops
                            // early if the stream returns no more bytes.
                            FStreamIn[0].Position = vwf2Offset;
                            FDataWarpOut[0].Position = 0;
                            FDataWarpOut[0].SetLength(pos_Warp); //must set length for overflow sizes
                            byte[] buffer = new byte[1024];
                            while (pos_Warp > 0)
                            {
                                int read = Math.Min(pos_Warp, buffer.Length);
                                read = FStreamIn[0].Read(buffer, 0, read);
                                if (read == 0)
                                {
                                    break;
                                }
                                FDataWarpOut[i].Write(buffer, 0, read);
                                pos_Warp -= read;
                            }
                        }
                        //load texture
                        FWarpTextureOut[0].Dispose();
                        FWarpTextureOut[0] = LoadTexture(0, textureWidth, textureHeight, vwf2Offset);
                        info = FWarpTextureOut[0].Metadata;
                        FWarpTextureOut[0] = FWarpTextureOut[0];
                    }

                    //write bytes on the nodebrowser
                    Comment += "---------\nWARPTEXTURE\n" + "indice:" + vwf2Offset.ToString();
                    Comment += "\nwidth: " + textureWidth.ToString() + "\nheight" + textureHeight.ToString(); //logger
                    Comment += "\nsize: " + warpSize.ToString();
                    Comment += "\n---------\n";
                    // Moves past the warp map to the bitmap that follows it.
                    vwf2Offset += (int)warpSize;
                    #region Blend texture
                    //Blend
                    FStreamIn[0].Position = vwf2Offset + 2; //header BM
                    // A size field that would lie past streamEnd, or a short read, ends the walk.
                    if (vwf2Offset + 6L > streamEnd || FStreamIn[0].Read(data, 0, 4) < 4) //size data off blend
                    {
                        complete = false;
                        break;
                    }
                    long blendSize = BitConverter.ToUInt32(data, 0);
                    // A size under 6 cannot even cover the signature and size field just read, and
                    // a bitmap past the end is rejected. Otherwise the size fits in an int for
                    // pos_blend.
                    if (blendSize < 6 || vwf2Offset + blendSize > streamEnd)
                    {
                        complete = false;
                        break;
                    }
                    int pos_blend = (int)blendSize;
                    Comment += "---------\nBLENDTEXTURE(bmp)\n" + "indice:" + vwf2Offset.ToString();
                    Comment += "\nsize: " + pos_blend.ToString();
                    Comment += "\n---------\n"; //Offset of bmp, thats raw info => width * height / nchannel

                    // Only the chosen pair's bitmap is copied, starting at its first byte, so
                    // BlendData begins with the BM signature.
                    if (i == FBlock[0] % length)
                    {
                        FStreamIn[0].Position = vwf2Offset;
                        FDataBlendOut[0].Position = 0;
                        FDataBlendOut[0].SetLength(pos_blend); //must set length for overflow sizes
                        byte[] buffer = new byte[1024];
                        while (pos_blend > 0)
                        {
                            int read = Math.Min(pos_blend, buffer.Length);
                            read = FStreamIn[0].Read(buffer, 0, read);
                            if (read == 0)
                            {
                                break;
                            }
                            FDataBlendOut[i].Write(buffer, 0, read);
                            pos_blend -= read;
                        }
                    }
                    #endregion Blend
                    // The next pair's warp map starts right after this bitmap.
                    vwf2Offset += (int)blendSize;
                }

                // Success and String Data are written only on Read frames. Otherwise Success keeps
                // the false set at the top, and String Data is left unchanged.
                FSuccess[0] = complete;
                FStringData[0] = Comment;
            }
            // Flush(true) pushes both stream outputs on every frame, not just on Read frames.
            FDataWarpOut.Flush(true);
            FDataBlendOut.Flush(true);
        }

        #region Texture Generation
        /// <summary>
        /// Builds the default texture used by ResizeAndDispose: 1x1 with Indice 0. When filled, it
        /// reads its single pixel from the first 16 bytes of the input stream.
        /// </summary>
        private TextureResource<Info> CreateTextureResource(int slice)
        {
            var info = new Info()
            {
                Slice = slice,
                Width = 1,
                Height = 1
            };

            //create render target
            return TextureResource.Create(info, CreateTexture);
        }

        /// <summary>
        /// Works like CreateTextureResource, but the Info is sized to a warp map and points at its
        /// byte offset. The pixels are read by CreateTexture and FillTexture, not here.
        /// </summary>
        private TextureResource<Info> LoadTexture(int slice, int width, int height, int indice)
        {
            var info = new Info()
            {
                Slice = slice,
                Width = width,
                Height = height,
                Indice = indice
            };

            //create render target
            return TextureResource.Create(info, CreateTexture);
        }

        /// <summary>
        /// This is the device callback handed to TextureResource.Create. It raises sizes to at
        /// least 1 and writes every pixel through FillTexture.
        /// </summary>
        private unsafe Texture CreateTexture(Info info, Device device)
        {
            FLogger.Log(LogType.Debug, "Create texture");
            Texture tex = TextureUtils.CreateTexture(device, Math.Max(info.Width, 1), Math.Max(info.Height, 1));
            TextureUtils.Fill32BitTexInPlace<Info>(tex, info, FillTexture);
            return tex;
        }

        /// <summary>
        /// Per-pixel callback that reads four floats at Indice + (row*width + col)*16. Row 2, col 3
        /// of a 10-wide map sits 368 bytes past Indice.
        /// </summary>
        private unsafe void FillTexture(uint* data, int row, int col, int width, int height, Info info)
        {
            byte[] fdata = new byte[4]; //Floating value 4bytes
            //start on texture position
            FStreamIn[0].Position = info.Indice + (row * width + col) * 16;
            FStreamIn[0].Read(fdata, 0, 4);
            // Each channel float is scaled by 255 and then truncated by the byte cast, so 0.5
            // becomes 127.5 and then 127.
            float RedF = BitConverter.ToSingle(fdata, 0) * 255f;
            FStreamIn[0].Read(fdata, 0, 4);
            float GreenF = BitConverter.ToSingle(fdata, 0) * 255f;
            FStreamIn[0].Read(fdata, 0, 4);
            float BlueF = BitConverter.ToSingle(fdata, 0) * 255f;
            FStreamIn[0].Read(fdata, 0, 4);
            float AlphaF = BitConverter.ToSingle(fdata, 0) * 255f;

            byte r = (byte)RedF;
            byte g = (byte)GreenF;
            byte b = (byte)BlueF;
            byte a = (byte)AlphaF;
            // The four channels are packed in ARGB order into one 32-bit value for the 32-bit
            // texture.
            uint finalValue = UInt32Utils.fromARGB(a, r, g, b);
            //write data to texture
            TextureUtils.SetPtrVal2D(data, finalValue, row, col, width);
        }
        #endregion
    }
}
