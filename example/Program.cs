// The host's part: does what vvvv does for one frame of the ReaderVwf node, and no more.
// Usage: dotnet run --project example -- <file.vwf> [block] [folder]
using System;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using SlimDX.Direct3D9;
using VVVV.Core.Logging;
using VVVV.Nodes;
using VVVV.PluginInterfaces.V2;
using VVVV.PluginInterfaces.V2.EX9;

namespace RawReaderVwfExample
{
    public static class Host
    {
        /// <summary>
        /// Gives every pin a Spread, sets Block and a Read bang, and composes the node as the host
        /// does: the container exports the logger, and SatisfyImportsOnce sets FLogger and calls
        /// OnImportsSatisfied.
        /// </summary>
        public static RawReaderVwfNode Join(Stream input, int block, ILogger logger)
        {
            var node = new RawReaderVwfNode
            {
                FStreamIn = new Spread<Stream>(input),
                FBlock = new Spread<int>(block),
                FRead = new Spread<bool>(true),
                FStringData = new Spread<string>(),
                FWarpTextureOut = new Spread<TextureResource<RawReaderVwfNode.Info>>(),
                FDataWarpOut = new Spread<Stream>(),
                FDataBlendOut = new Spread<Stream>(),
                FSuccess = new Spread<bool>()
            };
            var container = new CompositionContainer();
            container.ComposeExportedValue(logger);
            container.SatisfyImportsOnce(node);
            return node;
        }

        public static void Main(string[] args)
        {
            using (Stream input = File.OpenRead(args[0]))
            {
                RawReaderVwfNode node = Join(input, args.Length > 1 ? int.Parse(args[1]) : 0, new ConsoleLogger());
                node.Evaluate(1);
                Console.WriteLine(node.FStringData[0]);
                Console.WriteLine("Success: " + node.FSuccess[0]);
                Console.WriteLine("WarpData (Raw): " + node.FDataWarpOut[0].Length + " bytes");
                Console.WriteLine("BlendData (Raw): " + node.FDataBlendOut[0].Length + " bytes");
                Texture texture = node.FWarpTextureOut[0][new Device()];
                Console.WriteLine("Warp Texture Out: " + texture.Width + " x " + texture.Height);
                for (int col = 0; col < texture.Width; col++) Console.Write(texture.Texels[col].ToString("X8") + " ");
                Console.WriteLine();
                if (args.Length > 2)
                {
                    File.WriteAllBytes(Path.Combine(args[2], "warp.raw"), ((MemoryStream)node.FDataWarpOut[0]).ToArray());
                    File.WriteAllBytes(Path.Combine(args[2], "blend.bmp"), ((MemoryStream)node.FDataBlendOut[0]).ToArray());
                }
            }
        }
    }
}
