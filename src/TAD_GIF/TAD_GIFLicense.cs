/*
 * Holds the plugin's assembly info and the license gate each component calls before doing work.
 * CheckLicense looks for license.lic one folder above the assembly; a file with a non-blank Sig
 * line passes at once. Otherwise a modal passphrase window opens; a true result writes a new
 * license file and passes, anything else returns an error text. winLicense sets that result and
 * opens winUnlock to confirm.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows;
using Grasshopper.Kernel;

namespace TAD_GIF
{
    public class TAD_GIFInfo : Grasshopper.Kernel.GH_AssemblyInfo
    {
        public override string Name => "TAD_GIF";
        //Return a 24x24 pixel bitmap to represent this GHA library.
        public override Bitmap Icon => null;
        //Return a short string describing the purpose of this GHA library.
        public override string Description => "";
        /// <summary>
        /// CheckLicense finds this assembly by this same GUID, so the two must match.
        /// </summary>
        public override Guid Id => new Guid("339DD622-A3DE-485B-BB62-D29237E08324");
        //Return a string identifying you or your company.
        public override string AuthorName => "";
        //Return a string representing your preferred contact details.
        public override string AuthorContact => "";
    }

    public class LicenseManager
    {

        //-----------------------------------------------------
        public string CheckLicense()
        {
            var current = Grasshopper.Instances.ComponentServer.FindAssembly(new Guid("339DD622-A3DE-485B-BB62-D29237E08324"));
            var dll = current.Location; //dllのパス
            // Example: an assembly in X\bin gives X as the license folder.
            var folder = System.IO.Directory.GetParent(new System.IO.FileInfo(dll).DirectoryName).FullName;
            var lic = "license.lic";
            var licPath = Path.Combine(folder, lic); //ライセンスファイルのパス


            //ライセンス認証ファイルがあったら確認
            var lic2 = new System.IO.FileInfo(licPath);
            if (lic2.Exists)
            {
                //lic fileにかかれている、Signが空でないか確認する

                //ファイルを読込

                string Sig = "";
                using (StreamReader sr = new StreamReader(licPath, Encoding.GetEncoding("UTF-8")))
                {
                    string line = "";
                    string pattern = "Sig =";

                    // Only the first line containing the pattern counts.
                    while ((line = sr.ReadLine()) != null)
                    {
                        
                        if (line.Contains(pattern))
                        {
                            // Example: "Sig = abc" becomes " abc", which is non-blank after Trim
                            // and passes.
                            Sig = line.Replace("Sig =", "").Trim('\"');
                            break;
                            
                        }
                    }

                }
                if (Sig.Trim() != "") return ""; //ライセンスOK
            }



            //ダイアログが出る
            var win = new winLicense();
            // Blocks the solve until the window closes.
            win.ShowDialog();


            //OKが押されていなかったら、ここで終了
            if (! (bool)win.DialogResult)
            {
                // The caller shows this as the component's error.
                return "ライセンスが登録できませんでした。";
            }

            var sb = new StringBuilder();

            sb.Append("Grasshopper TAD by ZALDEREN " + Environment.NewLine);

            sb.Append($"Registration date = {DateTime.Today.ToString("yyyy/MM/dd")}" + Environment.NewLine);
            // Fresh random GUIDs in 32-hex-digit form, so the written file passes the Sig check on
            // later solves.
            sb.Append($"Sig = {Guid.NewGuid().ToString("N")}" + Environment.NewLine);
            sb.Append($"KEY = {Guid.NewGuid().ToString("N")}" + Environment.NewLine);
            sb.Append($"CLI = {Guid.NewGuid().ToString("N") }");


            //lic fileを出力
            File.WriteAllText(licPath, sb.ToString());

            //再度コンポーネント実行
            return "";
        }


    }

    //-------------------------------------
    //合言葉ウィンドウ
    public partial class winLicense : Window
    {

        public winLicense()
        {
            InitializeComponent();
        }
        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Compared exactly, including case and spaces.
            var pass = txt.Text;


            if (pass == "建築デザインのためのGrasshopper")
            {
                //合言葉OKだったら、Info出し
                var win2 = new winUnlock();
                // Non-modal, so the confirmation stays open after this window closes.
                win2.Show();


                // Makes ShowDialog in CheckLicense yield true, which leads to the license file
                // being written.
                this.DialogResult = true; //認証OK
                this.Close();
            }
            else
            {
                // The window stays open for another try.
                MessageBox.Show("合言葉が違います。");
            }
        }
    }

    //-------------------------------------
    //登録完了ウィンドウ
    public partial class winUnlock : Window
    {
        public winUnlock()
        {
            InitializeComponent();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            // Registration is already done by the time this window appears, so it only closes.
            this.Close();

        }
    }
}
