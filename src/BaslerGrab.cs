/*
 * Opens a Basler camera chosen by its rank among the sorted serial numbers, grabs single frames,
 * converts them to 24-bit blue-green-red bytes and shows them in a WinForms window. OpenCamera
 * must succeed first, because it creates the shared Camera, trims the image size to multiples of
 * 4, sizes the shared byte buffer and sets the converter format. GetImage, the exposure and gain
 * accessors and the Acquire button all rely on that setup. GetImage fills and returns the one
 * buffer, and CopyByteArrayToBMP turns it into a Bitmap for the picture box. Errors are shown in
 * message boxes and reported as false, null, -1 or -99999 instead of being thrown.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Collections.Generic;
using Basler.Pylon;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;

namespace BaslerGrab
{
    /// <summary>
    /// A form that doubles as the camera API: the public methods can be called without the window,
    /// and the button handlers only forward to them.
    /// </summary>
    public class BaslerGrab : Form
    {
        PictureBox pictureBox1;
        Button btnOpen;
        Button btnAcquire;
        Button btnClose;

        /// <summary>
        /// One converter is reused for every frame; its output format is set in OpenCamera, so
        /// frames converted before that would not use the blue-green-red layout.
        /// </summary>
        PixelDataConverter converter = new PixelDataConverter();
        /// <summary>
        /// Sized to width * height * 3 in OpenCamera and overwritten by each successful GetImage,
        /// so an array returned earlier changes on the next grab.
        /// </summary>
        byte[] imgBuf;

        Camera camera;
        /// <summary>
        /// Valid only inside GetImage's using block, which disposes it when the block ends.
        /// </summary>
        IGrabResult grabResult;
        /// <summary>
        /// Cameras reporting an SFNC version below 2.0.0 are driven through the integer
        /// ExposureTimeRaw and GainRaw parameters, others through the floating ExposureTime and
        /// Gain.
        /// </summary>
        private static Version sfnc2_0_0 = new Version(2, 0, 0);

        /// <summary>
        /// Stays 0 x 0 until OpenCamera reads the camera; afterwards it holds the trimmed size that
        /// gives the layout of GetImage's bytes.
        /// </summary>
        public Size imgsz = new Size(0, 0);
        /// <summary>
        /// Updated once camera.Open returns, so it keeps the new serial even if a later step in
        /// OpenCamera fails.
        /// </summary>
        public string serialno = "";

        /// <summary>
        /// Constructor of the BaslerGrab.dll.
        /// </summary>
        public BaslerGrab()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Open the camera with the specified serial order.
        /// If there is only one camera, the num is 0.
        /// </summary>
        /// <param name="cam_order">Order of camera by serial number assending order (eg. 0, 1, 2...).</param>
        /// <returns>Success or not.</returns>
        public bool OpenCamera(int cam_order)
        {
            try
            {
                // An empty string means no camera at that rank or an enumeration error;
                // GetSerialNumber has already shown a message in both cases.
                string camserialno = this.GetSerialNumber(cam_order);
                if (camserialno == "")
                    return false;
                // A camera opened before is closed first, so the same device can be opened again.
                this.Terminate();
                camera = new Camera(camserialno);
                // Registered before Open so the handler runs while the camera opens.
                camera.CameraOpened += Configuration.AcquireSingleFrame;
                camera.Open();
                serialno = camserialno;

                // Limits the stream grabber to one buffer.
                camera.Parameters[PLCameraInstance.MaxNumBuffer].SetValue(1); 

                imgsz.Width = (int)camera.Parameters[PLCamera.Width].GetValue();
                imgsz.Height = (int)camera.Parameters[PLCamera.Height].GetValue();
                // Trimming example: a width of 1294 gives 1294 % 4 = 2, so 1292 is written back to
                // the camera. A width that is a multiple of 4 makes each 24-bit row w * 3 bytes
                // with no padding, which the flat copy in CopyByteArrayToBMP needs. Writing the
                // value back to the camera keeps grabbed frames the same size as imgBuf.
                int crop = imgsz.Width % 4;
                if (crop != 0)
                {
                    int newsz = imgsz.Width - crop;
                    camera.Parameters[PLCamera.Width].SetValue(newsz);
                    imgsz.Width = newsz;
                }
                crop = imgsz.Height % 4;
                if (crop != 0)
                {
                    int newsz = imgsz.Height - crop;
                    camera.Parameters[PLCamera.Height].SetValue(newsz);
                    imgsz.Height = newsz;
                }

                // Three bytes per pixel, for example 1292 * 964 * 3 = 3,736,464 bytes.
                imgBuf = new byte[imgsz.Width * imgsz.Height * 3];
                // Blue-green-red order is also the in-memory byte order of Format24bppRgb bitmaps,
                // so the buffer can be copied into a Bitmap unchanged.
                converter.OutputPixelFormat = PixelType.BGR8packed;

                // On failure the camera is closed again and false is returned, but serialno and
                // imgsz already hold the new values.
                if (!camera.CanWaitForFrameTriggerReady)
                {
                    System.Windows.Forms.MessageBox.Show("CanWaitForFrameTriggerReady = false");
                    this.Terminate();
                    return false;
                }
                return true;
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Get image once the ***Open*** button has been pressed once.
        /// </summary>
        public byte[] GetImage(int timeout_ms)
        {
            // OpenCamera must have succeeded first; with no camera the call throws, which is
            // caught, shown and turned into null.
            try
            {
                // With TimeoutHandling.Return a timeout does not throw but gives no grab result. A
                // grab that times out or reports GrabSucceeded as false gives null.
                grabResult = camera.StreamGrabber.GrabOne(timeout_ms, TimeoutHandling.Return);
                using (grabResult)
                {
                    if (grabResult != null && grabResult.GrabSucceeded)
                    {
                        byte[] input = (grabResult as IImage).PixelData as byte[];

                        // The converter writes into imgBuf using the frame's own width, height and
                        // padding, which match the size fixed in OpenCamera.
                        this.converter.Convert(
                            this.imgBuf,
                            input,
                            (grabResult as IImage).PixelTypeValue,
                            (grabResult as IImage).Width,
                            (grabResult as IImage).Height,
                            (grabResult as IImage).PaddingX,
                            (grabResult as IImage).Orientation);

                        // The shared buffer itself is returned, not a copy.
                        return imgBuf;
                    }
                    return null;
                }
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(exception.Message);
                return null;
            }

        }

        /// <summary>
        /// Gets exposure. After **Open** button press.
        /// Variable param options: "min", "max", "step", "current".
        /// Gets current exposure.
        /// </summary>
        /// <param name="min_max_step_current">Parameter options: "min", "max", "step", "current".</param>
        /// <returns>Double exposure time in us.</returns>
        public double GetExposure(string min_max_step_current)
        {
            // An unrecognised option returns -99999 without a message, while exceptions return the
            // same value after showing one. Callers therefore cannot tell the two cases apart.
            try
            {
                if (this.camera.GetSfncVersion() < sfnc2_0_0)
                {
                    if (min_max_step_current == "min")
                        return this.camera.Parameters[PLCamera.ExposureTimeRaw].GetMinimum();
                    else if (min_max_step_current == "max")
                        return this.camera.Parameters[PLCamera.ExposureTimeRaw].GetMaximum();
                    else if (min_max_step_current == "step")
                        return this.camera.Parameters[PLCamera.ExposureTimeRaw].GetIncrement();
                    else if (min_max_step_current == "current")
                        return this.camera.Parameters[PLCamera.ExposureTimeRaw].GetValue();
                    else
                        return -99999;
                }
                else
                {
                    if (min_max_step_current == "min")
                        return this.camera.Parameters[PLCamera.ExposureTime].GetMinimum();
                    else if (min_max_step_current == "max")
                        return this.camera.Parameters[PLCamera.ExposureTime].GetMaximum();
                    else if (min_max_step_current == "step")
                        return (double)this.camera.Parameters[PLCamera.ExposureTime].GetIncrement();
                    else if (min_max_step_current == "current")
                        return this.camera.Parameters[PLCamera.ExposureTime].GetValue();
                    else
                        return -99999;
                }
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(exception.Message);
                return -99999;
            }
        }

        /// <summary>
        /// Set camera exposure. ***Open*** button must be pressed.
        /// </summary>
        /// <param name="val">double exposure time in us.</param>
        /// <returns>Success or not.</returns>
        public int SetExposure(double val)
        {
            try
            {
                // On the raw path the value is cast to long, so 100.9 becomes 100. The method
                // returns 0 on success and -1 after showing the exception.
                if (this.camera.GetSfncVersion() < sfnc2_0_0)
                {
                    this.camera.Parameters[PLCamera.ExposureTimeRaw].SetValue((long)val);
                }
                else
                {
                    this.camera.Parameters[PLCamera.ExposureTime].SetValue(val);
                }
                return 0;
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(exception.Message);
                return -1;
            }
        }

        /// <summary>
        /// Get camera gain.
        /// </summary>
        /// <param name="min_max_step_current">options: min, max, step, current.</param>
        public double GetGain(string min_max_step_current)
        {
            try
            {
                if (this.camera.GetSfncVersion() < sfnc2_0_0)
                {
                    if (min_max_step_current == "min")
                        return this.camera.Parameters[PLCamera.GainRaw].GetMinimum();
                    else if (min_max_step_current == "max")
                        return this.camera.Parameters[PLCamera.GainRaw].GetMaximum();
                    else if (min_max_step_current == "step")
                        return this.camera.Parameters[PLCamera.GainRaw].GetIncrement();
                    else if (min_max_step_current == "current")
                        return this.camera.Parameters[PLCamera.GainRaw].GetValue();
                    else
                        return -99999;
                }
                else
                {
                    if (min_max_step_current == "min")
                        return this.camera.Parameters[PLCamera.Gain].GetMinimum();
                    else if (min_max_step_current == "max")
                        return this.camera.Parameters[PLCamera.Gain].GetMaximum();
                    else if (min_max_step_current == "step")
                        return (double)this.camera.Parameters[PLCamera.Gain].GetIncrement();
                    else if (min_max_step_current == "current")
                        return this.camera.Parameters[PLCamera.Gain].GetValue();
                    else
                        return -99999;
                }
            }
            catch (Exception exception)
            {
                // Exceptions with this HResult return -99999 silently; all others are also shown
                // in a message box.
                if (exception.HResult != -2146233079)
                    System.Windows.Forms.MessageBox.Show(exception.Message);
                return -99999;
            }
        }

        /// <summary>
        /// Set camera gain.
        /// </summary>
        /// <param name="val">double value.</param>
        /// <returns>int success or not.</returns>
        public int SetGain(double val)
        {
            try
            {
                // As in SetExposure, the raw gain path truncates the value to a whole number.
                if (this.camera.GetSfncVersion() < sfnc2_0_0)
                {
                    this.camera.Parameters[PLCamera.GainRaw].SetValue((long)val);
                }
                else
                {
                    this.camera.Parameters[PLCamera.Gain].SetValue(val);
                }
                return 0;
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(exception.Message);
                return -1;
            }
        }

        /// <summary>
        /// Call when the camera will not be used anymore.
        /// </summary>
        public void Terminate()
        {
            // Safe before any camera was opened. The camera field is not cleared afterwards, so it
            // still holds the closed instance.
            if (camera == null)
                return;
            camera.StreamGrabber.Stop();
            camera.Close();
        }

        /// <summary>
        /// Gets the pstring serial number of the camera by their serial number order.
        /// For example, serialorder = 0 for the camera with the lowest serial number.
        /// </summary>
        /// <param name="serialorder">Order of camera by serial number assending order (eg. 0, 1, 2...).</param>
        /// <returns>Serial number.</returns>
        string GetSerialNumber(int serialorder)
        {
            try
            {
                // Serials are sorted as strings, not as numbers, so "23001234" ranks before
                // "9000123". A negative order passes the Count check, but the indexing then
                // throws; the exception is caught, shown, and the method returns "".
                List<ICameraInfo> cams = CameraFinder.Enumerate();
                List<string> serialnos = new List<string>();
                if (cams.Count > serialorder)
                {
                    foreach (ICameraInfo item in cams)
                    {
                        serialnos.Add(item[CameraInfoKey.SerialNumber]);
                    }
                    serialnos.Sort();
                    return serialnos[serialorder];
                }
                System.Windows.Forms.MessageBox.Show("Basler camera for s/n order " + serialorder.ToString() + " not found.");
                return "";
            }
            catch (Exception exception)
            {
                System.Windows.Forms.MessageBox.Show(exception.Message);
                return "";
            }

        }

        /// <summary>
        /// Copies a byte array with 3 bytes per pixel into a new bitmap.
        /// </summary>
        Bitmap CopyByteArrayToBMP(byte[] bytearr, int w, int h, PixelFormat pixfmt)
        {
            // The flat copy assumes the bitmap stride equals w * 3, which holds because OpenCamera
            // trims the width to a multiple of 4. An array shorter than w * h * 3 bytes makes
            // Marshal.Copy throw.
            Bitmap bitmap = new Bitmap(w, h, pixfmt);
            BitmapData bmpData = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
            IntPtr ptr = bmpData.Scan0;
            Marshal.Copy(bytearr, 0, ptr, w * h * 3);
            bitmap.UnlockBits(bmpData);

            return bitmap;
        }


        private void BtnOpen_Click(object sender, EventArgs e)
        {
            // Rank 0 opens the camera whose serial sorts first.
            this.OpenCamera(0);
        }

        private void BtnAcquire_Click(object sender, EventArgs e)
        {
            // Makes up to 10 grabs with a 3000 ms timeout each and stops at the first null, so i
            // ends as the number of frames shown. For example, 10 frames in 2.5 s report "2.50,
            // 4.00 fps". The loop blocks the UI thread, so Refresh is needed to paint each frame
            // as it arrives.
            DateTime tmst = DateTime.Now;
            int i;
            for (i = 0; i < 10; i++)
            {
                byte[] img = GetImage(3000);
                if (img == null)
                    break;
                Image shown = this.pictureBox1.Image;
                this.pictureBox1.Image = CopyByteArrayToBMP(img, imgsz.Width, imgsz.Height, PixelFormat.Format24bppRgb);
                // The bitmap shown before is released at once instead of piling up.
                if (shown != null)
                    shown.Dispose();
                this.pictureBox1.Refresh();
            }
            TimeSpan dur = DateTime.Now - tmst;
            System.Windows.Forms.MessageBox.Show((dur.TotalMilliseconds / 1000).ToString("0.00") + ", " + (i / (dur.TotalMilliseconds / 1000)).ToString("0.00") + " fps");
        }

        private void BtnClose_Click(object sender, EventArgs e)
        {
            // The camera can be reopened afterwards with the Open button.
            this.Terminate();
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            // A camera left open when the form goes away is closed.
            if (disposing)
                this.Terminate();
            // Terminate runs before the base disposal, so the camera is stopped and closed while
            // the form is still intact.
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.btnOpen = new System.Windows.Forms.Button();
            this.btnAcquire = new System.Windows.Forms.Button();
            this.btnClose = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(18, 10);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(525, 409);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // btnOpen
            // 
            this.btnOpen.Location = new System.Drawing.Point(549, 12);
            this.btnOpen.Name = "btnOpen";
            this.btnOpen.Size = new System.Drawing.Size(123, 23);
            this.btnOpen.TabIndex = 1;
            this.btnOpen.Text = "Open";
            this.btnOpen.UseVisualStyleBackColor = true;
            this.btnOpen.Click += new System.EventHandler(this.BtnOpen_Click);
            // 
            // btnAcquire
            // 
            this.btnAcquire.Location = new System.Drawing.Point(549, 41);
            this.btnAcquire.Name = "btnAcquire";
            this.btnAcquire.Size = new System.Drawing.Size(123, 23);
            this.btnAcquire.TabIndex = 2;
            this.btnAcquire.Text = "Acquire";
            this.btnAcquire.UseVisualStyleBackColor = true;
            this.btnAcquire.Click += new System.EventHandler(this.BtnAcquire_Click);
            // 
            // btnClose
            // 
            this.btnClose.Location = new System.Drawing.Point(549, 70);
            this.btnClose.Name = "btnClose";
            this.btnClose.Size = new System.Drawing.Size(123, 23);
            this.btnClose.TabIndex = 3;
            this.btnClose.Text = "Close";
            this.btnClose.UseVisualStyleBackColor = true;
            this.btnClose.Click += new System.EventHandler(this.BtnClose_Click);
            // 
            // BaslerGrab
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(684, 450);
            this.Controls.Add(this.btnClose);
            this.Controls.Add(this.btnAcquire);
            this.Controls.Add(this.btnOpen);
            this.Controls.Add(this.pictureBox1);
            this.Name = "Form1";
            this.Text = "Form1";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion
    }
}
