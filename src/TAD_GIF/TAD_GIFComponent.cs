/*
 * Turns a list of image files into one animated GIF. On the solve where the run button goes from
 * pressed to released, the component checks the license, loads each path as a Bitmap in input
 * order, maps Duration and LoopCount to GIF values, and calls SaveAnimatedGif. SaveAnimatedGif has
 * GDI+ encode each frame as its own single-frame GIF in a reused MemoryStream, then splices the
 * pieces into one file: header, screen descriptor and loop block from the first frame, then for
 * each frame a delay block, its image descriptor, its color table written as a local table, and
 * its image data. The movie component also calls SaveAnimatedGif.
 */
using System;
using System.IO;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using Grasshopper.Kernel;

using SharpDX.MediaFoundation;
using System.Windows.Controls;
using System.Windows.Media.Media3D;
using System.Windows;

namespace TAD_GIF
{
    public class CreateGIFAnimationComponent : GH_Component
    {
        /// <summary>
        /// Remembers that the button was seen pressed, so the export runs once, on the next solve
        /// where the button reads false.
        /// </summary>
        private bool run = false;
        public CreateGIFAnimationComponent() : base("GIF From Image", "GIF From Img", "複数の画像ファイルからGIFアニメーションを作成", "TAD", "入出力")
        {
        }
        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("ImageFile", "_ImgFile", "複数画像ファイルのパス", GH_ParamAccess.list);
            pManager.AddTextParameter("OutputFilePath", "_OutFP", "出力ファイルパス", GH_ParamAccess.item);
            // Clamped later to 1..10 and multiplied by 10 to give the frame delay in hundredths of
            // a second.
            pManager.AddIntegerParameter("Duration", "Duration_", "動画速度・遅延時間(1：早い～10：遅い)", GH_ParamAccess.item,1);
            pManager.AddIntegerParameter("LoopCount", "LoopCount_", "繰り返し回数(0：無限)", GH_ParamAccess.item, 1);
            pManager.AddBooleanParameter("実行", "実行", "ボタン押下で実行", GH_ParamAccess.item);
            // Only Duration and LoopCount may be left unconnected, in which case their defaults
            // are used.
            pManager[2].Optional = true;
            pManager[3].Optional = true;
        }
        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("message", "message", "message", GH_ParamAccess.item);
        }
        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //ライセンス認証
            LicenseManager licman = new LicenseManager();
            // Any non-empty message means no license was registered, so nothing is read or
            // written.
            string msg = licman.CheckLicense();
            if (msg != "")
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                return;
            }

            //コンポーネントへのインプット
            List<string> ImageFile = new List<string>();
            string OutFile = "";
            int Duration = 1;    // 1000 / 10 = 100ms
            int Count = 1;
            bool Run = false;

            DA.GetDataList(0, ImageFile);
            DA.GetData(1, ref OutFile);
            DA.GetData(2, ref Duration);
            DA.GetData(3, ref Count);
            DA.GetData(4, ref Run);

            if (Run == true) this.run = true;
            else
            {
                // Reached when the button reads false: without an earlier press it returns;
                // otherwise it clears the flag and exports.
                if (this.run != true) return;
                else this.run = false;

                //拡張子チェック
                if (!OutFile.Contains(".gif")) OutFile += ".gif";

                //アウトプットファイルパスのディレクトリが存在しなかったら作成しておく
                string Directory = Path.GetDirectoryName(OutFile);
                if (!System.IO.Directory.Exists(Directory))
                    System.IO.Directory.CreateDirectory(Directory);


                //アーカイブの作成
                List<Bitmap> lstBitmap =new List<Bitmap>();

                foreach(string path in ImageFile) {

                    // A missing or unreadable file throws here, before the output file is created.
                    Bitmap btmp = new Bitmap(System.Drawing.Image.FromFile(path));
                    lstBitmap.Add(btmp);
                }

                if (Duration < 1) Duration = 1;
                else if (10 < Duration) Duration = 10;
                // Example: Duration 3 gives 30, so 0.3 s per frame; 0 or -5 gives 10, and 25 gives
                // 100.
                Duration = Duration * 10;

                // Negative counts become 0, which loops forever.
                if (Count < 0) Count = 0;

                // Every frame gets the same delay.
                SaveAnimatedGif(OutFile, lstBitmap.ToArray(), (System.UInt16)Duration, (System.UInt16)Count);


                //Publish results
                DA.SetData(0, OutFile);
            }


        }

        /// <summary>
        /// 拡張機能　-------------------　↓↓↓↓↓↓ ここから　↓↓↓↓↓↓
        /// </summary>



        // <summary>
        /// β)複数枚Imageからアニメーションgif画像の生成
        /// </summary>
        /// <param name="fileName">出力パス</param>
        /// <param name="baseImages">アニメーションさせるためのImage配列</param>
        /// <param name="delayTime">1/100秒</param>
        /// <param name="loopCount">ループする回数（0で何度もループする）</param>
        public static void SaveAnimatedGif(string fileName, Bitmap[] baseImages, ushort delayTime, ushort loopCount)
        {
            // The output file is created or truncated first; ms holds one encoded frame at a time
            // and is emptied at the end of each pass.
            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var writer = new BinaryWriter(fs))
            using (var ms = new MemoryStream())
            {
                // Decided from the first frame only and then applied to all later frames.
                bool hasGlobalTable = false;
                int globalColorTableSize = 0;
                int baseImagesLength = baseImages.Length;
                for (int i = 0; i < baseImagesLength; i++)
                {
                    var baseImage = baseImages[i];
                    // GDI+ writes a full GIF: 6-byte header, 7-byte screen descriptor, optional
                    // global color table, blocks, image data and a trailing 0x3B.
                    baseImage.Save(ms, System.Drawing.Imaging.ImageFormat.Gif);
                    ms.Position = 0;
                    byte[] globalColorTable = null;
                    // Only the first frame supplies the header and screen descriptor, followed
                    // once by the loop block, which must come before any image.
                    if (i == 0)
                    {
                        writer.Write(ReadBytes(ms, 6));
                        var lsd = ReadBytes(ms, 7);
                        // Byte 4 of the screen descriptor is its packed field; bit 0x80 is the
                        // global table flag and the low three bits N give 2^(N+1) colors.
                        if ((lsd[4] & 0x80) != 0)   // 1ビット目、ゼロ以上なら存在する
                        {
                            globalColorTableSize = lsd[4] & 0x7;
                            hasGlobalTable = true;
                        }
                        else
                        {
                            hasGlobalTable = false;
                        }
                        // The output thus declares no global table; each frame's table is written
                        // as a local table after its descriptor instead.
                        lsd[4] &= 0x78; // 01111000 ・・・グローバルカラーテーブルフラグとテーブルサイズビットをゼロ
                        writer.Write(lsd);
                        writer.Write(GetApplicationExtension(loopCount));
                    }
                    else
                    {
                        // Byte 10 is the same packed field (6 header bytes plus offset 4);
                        // skipping 13 bytes lands on the color table.
                        globalColorTableSize = ms.GetBuffer()[10] & 0x7;   // フレームごとのグローバルカラーテーブルサイズ
                        ms.Position += 13;
                    }
                    if (hasGlobalTable)
                    {
                        // Example: size bits 7 give 2^8 = 256 entries of 3 bytes, so 768 bytes.
                        globalColorTable = ReadBytes(ms, (int)Math.Pow(2, globalColorTableSize + 1) * 3);
                    }
                    // Packed byte 0 sets no transparency and no disposal method.
                    writer.Write(GetGraphicControlExtension(delayTime));
                    // The 8 bytes skipped match one graphic control extension (introducer, label,
                    // size byte, four data bytes, terminator).
                    if (ms.GetBuffer()[ms.Position] == 0x21)    // 0x21の場合Application Extensionブロックがある
                    {
                        ms.Position += 8;
                    }
                    // Separator 0x2C, then left, top, width and height as 2 bytes each, and the
                    // packed field at index 9.
                    var imageDescriptor = ReadBytes(ms, 10);
                    // A frame's own local table takes precedence; with no table of either kind the
                    // frame cannot be written.
                    if (!hasGlobalTable || (imageDescriptor[9] & 0x80) != 0)    // ローカルカラーテーブルがあればそれを使う
                    {
                        if ((imageDescriptor[9] & 0x80) == 0)
                            throw new Exception("Not found color table.");
                        globalColorTableSize = imageDescriptor[9] & 0x7;
                        globalColorTable = ReadBytes(ms, (int)Math.Pow(2, globalColorTableSize + 1) * 3);
                    }
                    // Marks a local table of the given size, e.g. size 7 sets the low bits to
                    // 0x87.
                    imageDescriptor[9] |= 0x80;
                    imageDescriptor[9] |= (byte)globalColorTableSize;
                    writer.Write(imageDescriptor);
                    writer.Write(globalColorTable);
                    // Copies the image data and remaining blocks but not the last byte, the
                    // frame's own trailer.
                    writer.Write(ReadBytes(ms, (int)(ms.Length - ms.Position - 1)));
                    // Only the last frame ends the file with the trailer.
                    if (i == baseImagesLength - 1)
                    {
                        writer.Write((byte)0x3b);
                    }
                    ms.SetLength(0);
                }
            }
        }


        private static byte[] ReadBytes(MemoryStream ms, int count)
        {
            var bytes = new byte[count];
            // If the stream ends early, the remaining bytes stay zero.
            ms.Read(bytes, 0, count);
            return bytes;
        }

        /// <summary>
        /// Application extension block: introducer 0x21, label 0xFF, block size 11, 11 identifier
        /// bytes, a 3-byte sub-block holding 0x01 and the loop count, then a terminator.
        /// </summary>
        private static byte[] GetApplicationExtension(ushort loopCount)
        {
            var bytes = new byte[19];
            bytes[0] = 0x21;
            bytes[1] = 0xff;
            bytes[2] = 0x0b;
            Array.Copy(new byte[] { 0x4e, 0x45, 0x54, 0x53, 0x43, 0x41, 0x50, 0x45, 0x32, 0x2e, 0x30 }, 0, bytes, 3, 11);
            bytes[14] = 0x03;
            bytes[15] = 0x01;
            // BitConverter uses machine byte order, matching the GIF's little-endian fields on
            // little-endian hosts.
            var bLoopCount = BitConverter.GetBytes(loopCount);
            bytes[16] = bLoopCount[0];
            bytes[17] = bLoopCount[1];
            bytes[18] = 0x00;
            return bytes;
        }

        /// <summary>
        /// Graphic control extension: 0x21, 0xF9, size 4, packed 0, the delay in two bytes,
        /// transparent index 0, terminator.
        /// </summary>
        private static byte[] GetGraphicControlExtension(UInt16 delayTime)
        {
            var bytes = new byte[8];
            bytes[0] = 0x21;
            bytes[1] = 0xf9;
            bytes[2] = 0x04;
            bytes[3] = 0x00;
            var dTime = BitConverter.GetBytes(delayTime);
            bytes[4] = dTime[0];
            bytes[5] = dTime[1];
            bytes[6] = 0x00;
            bytes[7] = 0x00;
            return bytes;
        }


        /// <summary>
        /// 拡張機能　-------------------　↑↑↑↑↑↑ ここまで　↑↑↑↑↑↑
        /// </summary>


        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// You can add image files to your project resources and access them like this:
        /// return Resources.IconForThisComponent;
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon => Properties.Resources.Image2GIF;
        public override Guid ComponentGuid
        {
            // This fixed GUID identifies the component in saved definitions, so changing it breaks
            // loading them.
            get { return new Guid("7B7206D8-ABB6-416D-B126-01504AECB3CD"); }
        }
    }
}
