/*
 * Loads, clears, saves and serializes images in WinForms PictureBox controls, downloading from
 * URLs synchronously or asynchronously, or reading local files. Code that touches the control goes
 * through SetImageFromData, ShowErrorMessage or ClearImage, which re-invoke themselves on the
 * control's UI thread when called from another thread. Asynchronous loads share one static
 * WebClient, so a new load first cancels a download that is still busy. Most failures show a modal
 * error box on the control's form instead of throwing; the argument checks throw for a null
 * control or an empty URL.
 */
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Drawing;

namespace Zalriza.Common
{
    public static class ImageLoader
    {
        /// <summary>
        /// Holds the WebClient of the asynchronous download in progress, or null; it is shared
        /// across all callers and all controls, so each LoadImageAsync call cancels whatever busy
        /// download is stored here before replacing it.
        /// </summary>
        private static WebClient currentWebClient = null;

        /// <summary>
        /// 从URL加载图片到PictureBox (同步方式)
        /// </summary>
        /// <param name="pictureBox">目标PictureBox</param>
        /// <param name="url">图片URL</param>
        /// <returns>成功返回true，失败返回false</returns>
        public static bool LoadImage(PictureBox pictureBox, string url)
        {
            if (pictureBox == null)
            {
                throw new ArgumentNullException("pictureBox");
            }

            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("URL不能为空");
            }

            try
            {
                MyLog.WritLog("loadImage:"+url);
                using (WebClient client = new WebClient())
                {
                    // DownloadData blocks the calling thread until the whole response body
                    // arrives; called on the UI thread, the form stops responding meanwhile.
                    byte[] imageData = client.DownloadData(url);
                    SetImageFromData(pictureBox, imageData);
                    // True means only that the bytes arrived: SetImageFromData catches its own
                    // decode errors and shows a message, so a bad image still returns true here.
                    return true;
                }
            }
            catch (WebException ex)
            {
                // Network failures, including HTTP error statuses, arrive as WebException and get
                // the network prefix; every other exception falls to the general handler below,
                // and both paths return false.
                ShowErrorMessage(pictureBox, "网络错误: " + ex.Message);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(pictureBox, "错误: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// 从URL异步加载图片到PictureBox
        /// </summary>
        /// <param name="pictureBox">目标PictureBox</param>
        /// <param name="url">图片URL</param>
        public static void LoadImageAsync(PictureBox pictureBox, string url)
        {
            LoadImageAsync(pictureBox, url, null, null);
        }

        /// <summary>
        /// 从URL异步加载图片到PictureBox，带完成回调
        /// </summary>
        /// <param name="pictureBox">目标PictureBox</param>
        /// <param name="url">图片URL</param>
        /// <param name="completedCallback">完成回调，参数表示是否成功</param>
        public static void LoadImageAsync(PictureBox pictureBox, string url, Action<bool> completedCallback)
        {
            LoadImageAsync(pictureBox, url, completedCallback, null);
        }

        /// <summary>
        /// 从URL异步加载图片到PictureBox，带完成回调和进度回调
        /// </summary>
        /// <param name="pictureBox">目标PictureBox</param>
        /// <param name="url">图片URL</param>
        /// <param name="completedCallback">完成回调，参数表示是否成功</param>
        /// <param name="progressCallback">进度回调，参数为下载百分比和已下载字节数</param>
        public static void LoadImageAsync(PictureBox pictureBox, string url, 
                                         Action<bool> completedCallback, 
                                         Action<int, long, long> progressCallback)
        {
            if (pictureBox == null)
            {
                throw new ArgumentNullException("pictureBox");
            }

            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("URL不能为空");
            }

            // 取消之前的下载操作
            CancelCurrentDownload();
            
            // 创建新的WebClient
            currentWebClient = new WebClient();
            
            // 设置进度事件处理程序
            if (progressCallback != null)
            {
                // Attached only when a progress callback is given; the event's percentage, bytes
                // received and total size are passed straight through.
                currentWebClient.DownloadProgressChanged += (sender, e) => {
                    progressCallback(e.ProgressPercentage, e.BytesReceived, e.TotalBytesToReceive);
                };
            }

            // 设置下载完成事件处理程序
            currentWebClient.DownloadDataCompleted += (sender, e) => {
                try
                {
                    bool success = false;
                    
                    // Cancelled and failed downloads both leave success false and never call
                    // SetImageFromData, so the previous image stays in the control and the
                    // callback receives false.
                    if (e.Cancelled)
                    {
                        ShowErrorMessage(pictureBox, "下载已取消");
                    }
                    else if (e.Error != null)
                    {
                        ShowErrorMessage(pictureBox, "下载错误: " + e.Error.Message);
                    }
                    else
                    {
                        SetImageFromData(pictureBox, e.Result);
                        // Set even if SetImageFromData reported a decode error, because that
                        // method handles its own exceptions and returns normally.
                        success = true;
                    }
                    
                    if (completedCallback != null)
                    {
                        completedCallback(success);
                    }
                }
                catch (Exception ex)
                {
                    // Reached when showing a message or the callback itself throws; if the
                    // callback threw after a successful load, it is called a second time here with
                    // false.
                    ShowErrorMessage(pictureBox, "处理图片时出错: " + ex.Message);
                    
                    if (completedCallback != null)
                    {
                        completedCallback(false);
                    }
                }
                finally
                {
                    if (currentWebClient != null)
                    {
                        currentWebClient.Dispose();
                        currentWebClient = null;
                    }
                }
            };

            // 开始异步下载
            currentWebClient.DownloadDataAsync(new Uri(url));
        }

        /// <summary>
        /// 取消当前图片下载
        /// </summary>
        public static void CancelCurrentDownload()
        {
            // Only a busy client is cancelled and released; an idle client left in the field is
            // not touched.
            if (currentWebClient != null && currentWebClient.IsBusy)
            {
                currentWebClient.CancelAsync();
                currentWebClient.Dispose();
                currentWebClient = null;
            }
        }

        /// <summary>
        /// 从字节数组设置PictureBox图像
        /// </summary>
        private static void SetImageFromData(PictureBox pictureBox, byte[] imageData)
        {
            // 确保在UI线程上操作
            if (pictureBox.InvokeRequired)
            {
                // Invoke is synchronous, so the worker thread waits until the UI thread has
                // decoded and assigned the image; in that nested call InvokeRequired is false and
                // the code below runs.
                pictureBox.Invoke(new Action<PictureBox, byte[]>(SetImageFromData), 
                                 new object[] { pictureBox, imageData });
                return;
            }

            try
            {
                using (MemoryStream ms = new MemoryStream(imageData))
                {
                    // 释放原有图像资源
                    Image oldImage = pictureBox.Image;
                    // The image is detached from the control before it is disposed, so the control
                    // never holds a disposed image.
                    pictureBox.Image = null;
                    
                    if (oldImage != null)
                    {
                        oldImage.Dispose();
                    }
                    
                    // 加载新图像
                    pictureBox.Image = Image.FromStream(ms);
                    
                    // 设置图像显示模式
                    pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
                }
            }
            catch (ArgumentException ex)
            {
                // Image.FromStream throws ArgumentException when the bytes are not a recognized
                // image format, such as a text response.
                ShowErrorMessage(pictureBox, "图片格式错误: " + ex.Message);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(pictureBox, "设置图片时出错: " + ex.Message);
            }
        }

        /// <summary>
        /// 显示错误消息
        /// </summary>
        private static void ShowErrorMessage(PictureBox pictureBox, string message)
        {
            // 确保在UI线程上操作
            if (pictureBox.InvokeRequired)
            {
                // Marshals to the UI thread the same way, so a message box is always owned by the
                // thread that created the control.
                pictureBox.Invoke(new Action<PictureBox, string>(ShowErrorMessage), 
                                 new object[] { pictureBox, message });
                return;
            }

            // 查找父窗体
            Form parentForm = pictureBox.FindForm();
            // FindForm returns null when the control is not on a form; the message box is then
            // shown without an owner.
            MessageBox.Show(parentForm, message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// 清除PictureBox中的图像并释放资源
        /// </summary>
        public static void ClearImage(PictureBox pictureBox)
        {
            // A null control is a no-op here, unlike the loaders, which throw.
            if (pictureBox == null)
                return;

            // 确保在UI线程上操作
            if (pictureBox.InvokeRequired)
            {
                pictureBox.Invoke(new Action<PictureBox>(ClearImage), 
                                 new object[] { pictureBox });
                return;
            }

            // Releases the GDI+ bitmap immediately instead of waiting for finalization; an empty
            // control makes this a no-op.
            if (pictureBox.Image != null)
            {
                pictureBox.Image.Dispose();
                pictureBox.Image = null;
            }
        }

        /// <summary>
        /// 从本地文件加载图片到PictureBox
        /// </summary>
        public static void LoadImageFromFile(PictureBox pictureBox, string filePath)
        {
            if (pictureBox == null)
            {
                throw new ArgumentNullException("pictureBox");
            }

            // Runs on the calling thread before marshaling; File.Exists is false for a null or
            // empty path too, so those get an error box rather than an exception.
            if (!File.Exists(filePath))
            {
                ShowErrorMessage(pictureBox, "文件不存在: " + filePath);
                return;
            }

            try
            {
                // 确保在UI线程上操作
                if (pictureBox.InvokeRequired)
                {
                    // The nested call on the UI thread repeats the existence check before loading.
                    pictureBox.Invoke(new Action<PictureBox, string>(LoadImageFromFile), 
                                     new object[] { pictureBox, filePath });
                    return;
                }

                // 释放现有图像
                ClearImage(pictureBox);
                
                // 加载新图像
                pictureBox.Image = Image.FromFile(filePath);
                // Image.FromFile keeps the file open until the image is disposed, for example by
                // the next ClearImage on this control.
                pictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(pictureBox, "加载图片文件失败: " + ex.Message);
            }
        }

        /// <summary>
        /// 将PictureBox中的图像保存到文件
        /// </summary>
        public static bool SaveImageToFile(PictureBox pictureBox, string filePath)
        {
            if (pictureBox == null)
            {
                throw new ArgumentNullException("pictureBox");
            }

            // An empty control shows a message and returns false before any marshaling.
            if (pictureBox.Image == null)
            {
                ShowErrorMessage(pictureBox, "没有图片可以保存");
                return false;
            }

            try
            {
                // 确保在UI线程上操作
                if (pictureBox.InvokeRequired)
                {
                    bool result = false;
                    // Invoke returns only after the delegate finishes on the UI thread, so the
                    // captured result is set by the time it is returned.
                    pictureBox.Invoke(new MethodInvoker(() => {
                        result = SaveImageToFile(pictureBox, filePath);
                    }));
                    return result;
                }

                // 根据文件扩展名确定保存格式
                pictureBox.Image.Save(filePath);
                // Image.Save with only a path encodes in the image's own raw format, so the
                // extension of filePath doesn't choose the encoder; reaching this line means the
                // write finished.
                return true;
            }
            catch (Exception ex)
            {
                ShowErrorMessage(pictureBox, "保存图片失败: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// 获取PictureBox中图像的字节数组
        /// </summary>
        public static byte[] GetImageBytes(PictureBox pictureBox)
        {
            // A null control and an empty control both give null, the same value a failed save
            // gives.
            if (pictureBox == null || pictureBox.Image == null)
            {
                return null;
            }

            try
            {
                using (MemoryStream ms = new MemoryStream())
                {
                    // RawFormat keeps the image's source encoding, so a downloaded JPEG comes back
                    // as JPEG bytes; any exception during the save yields null.
                    pictureBox.Image.Save(ms, pictureBox.Image.RawFormat);
                    return ms.ToArray();
                }
            }
            catch
            {
                return null;
            }
        }
    }
}
