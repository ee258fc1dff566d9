using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Cryptography;

namespace updater
{
    public partial class Form1 : Form
    {
        public Form1()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set only by the check click, which is also the only path that enables the download
        /// button. The completion handler can therefore rely on it holding the version in index 0
        /// and the expected hash in index 1.
        /// </summary>
        string[] txtContent;
        private void btnExit_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }
        /// <summary>
        /// One client is kept for the life of the form, so every download click reuses it and its
        /// handler subscriptions.
        /// </summary>
        WebClient wc = new WebClient();
        private void btnGetUpdate_Click(object sender, EventArgs e)
        {
            
            btnGetUpdate.Enabled = false;
            pbUpdate.Value = 0;
            pbUpdate.Visible = true;

            // Removing the handlers before adding them keeps exactly one subscription each after
            // repeated clicks. Removing a handler that was never added does nothing.
            wc.DownloadProgressChanged -= new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
            wc.DownloadFileCompleted -= new System.ComponentModel.AsyncCompletedEventHandler(Wc_DownloadFileCompleted);
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(wc_DownloadProgressChanged);
            wc.DownloadFileCompleted += new System.ComponentModel.AsyncCompletedEventHandler(Wc_DownloadFileCompleted);

            // These settings apply to the whole process and must be set before the request is
            // made.
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;


            // The file name is appended directly to the UpdateUrl setting, so that setting needs a
            // trailing slash. The relative target path resolves against the current working
            // directory.
            wc.DownloadFileAsync(new Uri(System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"] + "Release.exe"), "Amouzesh_Update.exe");
        }

        private void Wc_DownloadFileCompleted(object sender, System.ComponentModel.AsyncCompletedEventArgs e)
        {
            // A failed or cancelled download leaves the button enabled so the user can retry.
            if (e.Error != null || e.Cancelled)
            {
                btnGetUpdate.Enabled = true;
                txtLog.AppendText("\r\nدانلود فایل با مشکل مواجه شد.\r\nلطفاً مجدداً تلاش نمایید.");
                return;
            }
            txtLog.AppendText("\r\n\r\nآپدیت دانلود شد.\r\n در حال بررسی صحت فایل .... \r\nلطفاً تا اتمام عملیات منتظر بمانید.");
            
            // The comparison is exact and case-sensitive, so the server's second line must be
            // uppercase hex without dashes.
            if( txtContent[1] == Get_File_Hash("Amouzesh_Update.exe"))
            {
                // Progress percentages top out at 100, while the bar's Maximum is 110. This fills
                // the bar completely once verification passes.
                pbUpdate.Value = pbUpdate.Maximum;
                txtLog.AppendText("\r\nصحت فایل تایید شد.\r\n انجام بروز رسانی ...");
                UpdateApp();
            }
            else
            {
                txtLog.AppendText("\r\nفایل دانلود شده نامعتبر است.\r\nمجددا تلاش نمایید..\r\n");
            }
        }

        private void UpdateApp()
        {
            //First close App to replace it with new one
            Process[] runningProcs = Process.GetProcessesByName("Amouzesh");

            foreach (Process curProc in runningProcs)
            {
                // CloseMainWindow asks each running instance to close. WaitForExit then blocks
                // this UI thread, with no timeout, until that instance ends, so the update starts
                // only after every instance has exited.
                curProc.CloseMainWindow();
                curProc.WaitForExit();
            }

            Process.Start("Amouzesh_Update.exe");
        }
        private string Get_File_Hash(string fileName)
        {
            string fileHash;
            using (FileStream fs = System.IO.File.OpenRead(fileName))
            {
                // BitConverter yields text like "AB-CD-…". Removing the dashes gives "ABCD…",
                // which is 40 hex characters for SHA-1.
                fileHash = BitConverter.ToString(SHA1.Create().ComputeHash(fs));
            }
            fileHash = fileHash.Replace("-", "");
            txtLog.AppendText("\r\n\r\nهش فایل :\r\n" + fileHash + "\r\n");
            return fileHash;
        }
        void wc_DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {

            // A progress event that arrives after the client is no longer busy is treated as a
            // failure, and the form is reset for another attempt.
            if (wc.IsBusy)
            {
                pbUpdate.Value = e.ProgressPercentage;
            } else
            {
                btnGetUpdate.Enabled = true;
                pbUpdate.Visible = false;
                wc.CancelAsync();
                txtLog.AppendText("\r\nدانلود فایل با مشکل مواجه شد.\r\nلطفاً مجدداً تلاش نمایید.");
            }
        }

        private void Form1_Load(object sender, EventArgs e)
        {
        
        }

        private void btnCheckForUpdate_Click(object sender, EventArgs e)
        {
            txtLog.Text = "";
            pbUpdate.Value = 0;
            string strCurentVesion = "";
            string strUpdateVersion = "";
            string fileHash = "";


           

            txtLog.Text += "دریافت اطلاعات از اینترنت\r\n";
            //dowanload VerInfo By http
            WebClient NwWC = new WebClient();
            System.Net.ServicePointManager.Expect100Continue = true;
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;



            // On a WebException, any earlier info file is deleted so the existence and length
            // check below sends the user to the invalid-data message. File.Delete does not throw
            // when the file is absent.
            try
            {
                NwWC.DownloadFile(System.Configuration.ConfigurationManager.AppSettings["UpdateUrl"] + "AmUp", "VerInfo.txt");
            }
            catch (WebException)
            {
                File.Delete("VerInfo.txt");
            }


            FileInfo VerInfo = new FileInfo("VerInfo.txt");
            //check if VerInfo file Downloaded correctly
            if (VerInfo.Exists && VerInfo.Length > 0)
            {
                txtLog.AppendText("بررسی اطلاعات دریافتی و تطبیق با نسخه جاری ...\r\n");
                txtContent = File.ReadAllLines("VerInfo.txt");
                strUpdateVersion = txtContent[0];

                strCurentVesion = FileVersionInfo.GetVersionInfo("Amouzesh.exe").FileVersion;


                txtLog.Text += "نسخه نرم\u200Cافزار فعلی : " + strCurentVesion + "\r\n";
                txtLog.Text += "نسخه نرم\u200Cافزار سرور : " + strUpdateVersion + "\r\n";

                Version curVer = new Version(strCurentVesion);
                Version updateVer = new Version(strUpdateVersion);

                //check for current version
                if (curVer.CompareTo(updateVer) < 0)
                {
                    txtLog.AppendText("\r\nنسخه جدیدتری از نرم\u200Cافزار منتشر شده است.\r\n می\u200Cتوانید آنرا نصب نمایید ...\r\n");
                    btnGetUpdate.Enabled = true;

                    if (File.Exists("Amouzesh_Update.exe"))
                    {
                        
                        txtLog.AppendText("\r\nیک نسخه از فایل آپدیت روی سیستم شما موجود می باشد\r\nبررسی صحت فایل موجود ...");
                        fileHash = Get_File_Hash("Amouzesh_Update.exe");
                        if (txtContent[1] == fileHash)
                        {
                            txtLog.AppendText("\r\nفایل آپدیت دانلود شده معتبر است.\r\nلطفاً تا پایان بروزرسانی منتظر بمانید.");
                            UpdateApp();
                        }
                        else
                        {
                            txtLog.AppendText("\r\nفایل دانلود شده معتبر نیست.\r\nلطفاً جهت دانلود از اینترنت اقدام نمایید.");
                            // Forcing a collection and waiting for finalizers runs the finalizers
                            // of unreferenced objects before the file is deleted.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                            File.Delete(Path.Combine(Application.StartupPath, "Amouzesh_Update.exe"));
                            btnGetUpdate.Enabled = true;
                        }
                    } 
                    else
                    {
                        txtLog.AppendText("\r\nلطفاً جهت دانلود از اینترنت اقدام نمایید.");
                        btnGetUpdate.Enabled = true;
                    }

                }
                else
                {
                    txtLog.AppendText("نسخه در حال استفاده به روز می باشد.\r\nنیازی به آپدیت نرم افزار وجود ندارد.");
                }
            }
            else
            {
                txtLog.AppendText("\r\nاطلاعات دریافتی معتبر نیست.\r\nلطفاً مجددا تلاش نمایید.");
            }
        }
    }
}
