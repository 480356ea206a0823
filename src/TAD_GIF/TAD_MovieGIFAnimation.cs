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
using System.Threading;


namespace TAD_GIF
{

    /// <summary>
    /// Grasshopper component that grabs one frame per whole second of a video and saves the frames
    /// as an animated GIF. It uses the same encoder and parameter rules as GIF From Image.
    /// </summary>
    public class CreateGIFAnimationFromMovie : GH_Component
    {
        private bool run = false;

        public CreateGIFAnimationFromMovie()
          : base("GIF From Movie", "GIF From Movie", "動画ファイルからGIFアニメーションを作成", "TAD", "入出力")
        {
        }

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddTextParameter("MovieFile", "_MovieFile", "動画ファイルのパス", GH_ParamAccess.item);
            pManager.AddTextParameter("OutputFilePath", "_OutFP", "出力ファイルパス", GH_ParamAccess.item);
            pManager.AddIntegerParameter("StartTime", "StartTime_", "開始時間(秒)", GH_ParamAccess.item,0);
            pManager.AddIntegerParameter("EndTime", "EndTime_", "終了時間(秒)", GH_ParamAccess.item,300);
            pManager.AddIntegerParameter("Duration", "Duration_", "動画速度・遅延時間(1：早い～10：遅い)", GH_ParamAccess.item,1);
            pManager.AddIntegerParameter("LoopCount", "LoopCount_", "繰り返し回数(0：無限)", GH_ParamAccess.item,1);
            pManager.AddBooleanParameter("実行", "実行", "ボタン押下で実行", GH_ParamAccess.item);
            pManager[2].Optional = true;
            pManager[3].Optional = true;
            pManager[4].Optional = true;
            pManager[5].Optional = true;
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddTextParameter("message", "message", "message", GH_ParamAccess.item);
        }

        protected override void SolveInstance(IGH_DataAccess DA)
        {
            //ライセンス認証
            LicenseManager licman = new LicenseManager();
            string msg = licman.CheckLicense();
            if (msg != "")
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, msg);
                return;
            }

            //コンポーネントへのインプット
            string strPath = "";
            string OutFile = "";

            int sTime = 0;
            int eTime = 300;
            int Duration = 1;
            int Count = 1;
            bool Run = false;

            DA.GetData(0, ref strPath);
            DA.GetData(1, ref OutFile);
            DA.GetData(2, ref sTime);
            DA.GetData(3, ref eTime);
            DA.GetData(4, ref Duration);
            DA.GetData(5, ref Count);
            DA.GetData(6, ref Run);

            // This is the same press-and-release latch as GIF From Image, so the GIF is written
            // once when Run returns to false.
            if (Run == true) this.run = true;
            else
            {
                if(this.run !=true) return;
                else this.run = false;


                //拡張子チェック
                if (!OutFile.Contains(".gif")) OutFile += ".gif";

                //アウトプットファイルパスのディレクトリが存在しなかったら作成しておく
                string Directory = Path.GetDirectoryName(OutFile);
                if (!System.IO.Directory.Exists(Directory))
                    System.IO.Directory.CreateDirectory(Directory);

                //時間が矛盾していたらフォールバック
                if (eTime <= sTime) eTime = sTime + 1;



                //動画ファイルを静止画像に変換
                List<Bitmap> lstBitmap = new List<Bitmap>();
                this.CreateImageFromMovie(strPath, Directory, sTime, eTime, ref lstBitmap);


                //パラメータ調整
                if (Duration < 1) Duration = 1;
                else if (10 < Duration) Duration = 10;
                Duration = Duration * 10;

                if (Count < 0) Count = 0;

                //GIFに変換して保管
                TAD_GIF.CreateGIFAnimationComponent.SaveAnimatedGif(OutFile, lstBitmap.ToArray(), (System.UInt16)Duration, (System.UInt16)Count);


                //Publish results
                DA.SetData(0, OutFile);
            }

            


        }


        /// <summary>
        /// This is a raw unmanaged copy with no bounds checking, so the length passed must fit both
        /// buffers.
        /// </summary>
        [DllImport("Kernel32.dll", CallingConvention = CallingConvention.StdCall)]
        private static extern void RtlMoveMemory(
           IntPtr Destination,
            IntPtr Source,
          [MarshalAs(UnmanagedType.U4)] int Length
          );


        /// <summary>
        /// Seconds sTime through eTime are inclusive, so the defaults 0..300 give up to 301 frames.
        /// The loop stops early at the video's end. All frames are held in memory until the GIF is
        /// written.
        /// </summary>
        private void CreateImageFromMovie(string strPath, string dir, int sTime, int eTime,ref List<Bitmap> lstBitmap)
        {
            // Every Startup is paired with the Shutdown in finally, even when reading throws.
            MediaManager.Startup();      // Initialize the SharpDX/MediaFoundation library

            SourceReader pReader = null;      // Source reader from the MPEG file
         
            try
            {
                // Create a source reader for the MPEG file, and see what type
                // information it holds about the file.

                using (MediaAttributes pAttrs = new MediaAttributes())      // Attributes to configure the reader
                using (MediaType pType = new MediaType())      // Description of each video frame
                {
                    pAttrs.Set(SourceReaderAttributeKeys.EnableVideoProcessing.Guid, true);  // Turn on color conversion

                    // 処理負荷低減のため、連番でセーブはせず、記憶しておく。

                    for (int i = sTime; i <= eTime; i++)
                    {
                        pReader = new SourceReader(strPath, pAttrs);

                        // Configure the media type that the Reader will produce to make it easier to use
                        // The Source Reader can convert the MPEG frame types for you.
                        // For example, to convert to RGB uncompressed:
                        pType.Set(MediaTypeAttributeKeys.MajorType, MediaTypeGuids.Video);
                        // RGB32 is requested so that each pixel is 4 bytes, matching
                        // Format32bppRgb below.
                        pType.Set(MediaTypeAttributeKeys.Subtype, VideoFormatGuids.Rgb32);

                        // Implicitly load codecs required to convert the file's format to FORMAT_RGB32
                        pReader.SetCurrentMediaType(
                            SourceReaderIndex.FirstVideoStream,
                            pType);

                        // Ask the reader for the format it produced (as the reader may have chosen a 
                        // slightly different format to the one you asked for).
                        MediaType pType2 = pReader.GetCurrentMediaType(SourceReaderIndex.FirstVideoStream);

                        // Get the duration, in hundreds of nanoseconds
                        long lDuration = pReader.GetPresentationAttribute<long>(
                            SourceReaderIndex.MediaSource,
                            PresentationDescriptionAttributeKeys.Duration);

                        // Get the frame width and height of the video, as homogeneous 64-bit pairs
                        long lFrameSize = pType2.Get(MediaTypeAttributeKeys.FrameSize);

                        // Read the stride, to determine whether the image is top-down or bottom-up format
                        int pStride = pType2.Get(MediaTypeAttributeKeys.DefaultStride);
                        Rectangle rect = new Rectangle();
                        // FrameSize packs the width in the high 32 bits and the height in the low
                        // 32 bits. For example, 1920×1080 is stored as (1920 << 32) | 1080.
                        rect.Width = (int)(lFrameSize >> 32);
                        rect.Height = (int)(lFrameSize & 0x00000000ffffffff);

                        // Seek to frame
                        long time = i * TimeSpan.TicksPerSecond;

                        // A second at or past the video's length ends the loop.
                        if (lDuration <= time)
                        {
                            break;
                        }
                        pReader.SetCurrentPosition(time);

                        SourceReaderFlags flags;
                        Sample pSample = pReader.ReadSample(
                            SourceReaderIndex.FirstVideoStream, 
                            SourceReaderControlFlags.None, 
                            out int streamIndex,
                            out flags, 
                            out long iTimeStamp );

                        // A seek can land on an earlier keyframe, so samples are read until the
                        // timestamp reaches the target or the stream ends.
                        while((pSample == null || iTimeStamp < time) && (flags & SourceReaderFlags.EndOfStream) == 0)
                        {
                            pSample = pReader.ReadSample(
                            SourceReaderIndex.FirstVideoStream,
                            SourceReaderControlFlags.None,
                            out streamIndex,
                            out flags,
                            out iTimeStamp);
                        }

                        // A missing sample after the end of the stream stops frame collection.
                        if (pSample == null)
                        {
                            break;
                        }

                        using (MediaBuffer pBuffer = pSample.ConvertToContiguousBuffer())
                        {

                            int cbBytes, maxLength;
                            IntPtr pBitmap = pBuffer.Lock(out maxLength, out cbBytes);   
                       
                            Bitmap frame = new Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format32bppRgb);            

                            System.Drawing.Imaging.BitmapData bmpOut = frame.LockBits(rect,
                                    System.Drawing.Imaging.ImageLockMode.WriteOnly,
                                    System.Drawing.Imaging.PixelFormat.Format32bppRgb);

                            // The copy is stride × height bytes, for example 7680 × 1080 =
                            // 8,294,400 at 1920 wide. It fits only when the stride equals width ×
                            // 4, the row size of the frame bitmap.
                            RtlMoveMemory(
                                bmpOut.Scan0,
                                pBitmap,
                                pStride * rect.Height);

                            frame.UnlockBits(bmpOut);

                            pBuffer.Unlock();

                        
                            // The frame now belongs to lstBitmap and goes to SaveAnimatedGif in
                            // this order.
                            lstBitmap.Add(frame);
                        
                        }

                        pSample.Dispose();


                    }
                }
            }
            finally
            {
                if (pReader != null)
                {
                    pReader.Dispose();
                }
                MediaManager.Shutdown();
            }
        }


        /// <summary>
        /// Provides an Icon for every component that will be visible in the User Interface.
        /// Icons need to be 24x24 pixels.
        /// You can add image files to your project resources and access them like this:
        /// return Resources.IconForThisComponent;
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.secondary;
        protected override System.Drawing.Bitmap Icon
        {
            get
            {
                return Properties.Resources.Move2GIF;
            }
        }

        /// <summary>
        /// Each component must have a unique Guid to identify it. 
        /// It is vital this Guid doesn't change otherwise old ghx files 
        /// that use the old ID will partially fail during loading.
        /// </summary>
        public override Guid ComponentGuid
        {
            // Saved definitions find this component by this Guid, so it must not change.
            get { return new Guid("F2DF27EE-87F9-4F5A-BD63-4634FD40EC24"); }
        }
    }
}
