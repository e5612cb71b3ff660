/*
 * Shows one remote image: it reads it from a local cache when it can, otherwise downloads it, then
 * sizes the control to the picture and swaps a status overlay for the image. Setting Source with
 * AutoDownload on, the Loaded event, or a tap calls WaitDoStartDownload. That method queues behind
 * the static globalDownloading flag, so only one instance loads at a time. StartDownloadImage then
 * claims the flag, which ShowStatus releases on SHOW_IMAGE or IMAGE_ERROR. Downloaded GIFs are
 * re-encoded to JPEG before they are shown and cached, and SaveImage2Library copies the displayed
 * bitmap into the media library.
 */
using ImageTools;
using ImageTools.IO.Gif;
using Microsoft.Phone.Controls;
using Microsoft.Xna.Framework.Media;
using System;
using System.ComponentModel;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace NewsLive
{
    public partial class xImage : UserControl
    {
        public xImage()
        {
            InitializeComponent();
            // Any value of 0 or less turns off scaling, so -1 means the image keeps its pixel
            // width.
            MaxImageWidth = -1;
            // Placeholder size for the status overlay until ImageOpened resizes the control to the
            // decoded picture.
            Width = 100;
            Height = 100;
            // Starting from INIT means the first ShowStatus call of any other state counts as a
            // change and sets up the overlay visuals.
            _current_status = CONTROL_STATUS_ENUM.INIT;
        }

        /// <summary>
        /// 图片地址
        /// </summary>
        public Uri Source
        {
            get
            {
                return _Source;
            }
            set
            {
                _Source = value;
                // Without AutoDownload the new Uri is only stored, and loading waits for a tap on
                // the status image.
                if (AutoDownload)
                {
                    WaitDoStartDownload();
                }
            }
        }

        /// <summary>
        /// 图片读取完成
        /// </summary>
        public bool IsDownloadComplete
        {
            get
            {
                // True only after a bitmap has been decoded and assigned to ImageMain; the cache
                // and network paths both end in SHOW_IMAGE.
                return _current_status == CONTROL_STATUS_ENUM.SHOW_IMAGE;
            }
        }

        /// <summary>
        /// Shared by every instance: StartDownloadImage sets it, and ShowStatus clears it on
        /// SHOW_IMAGE or IMAGE_ERROR, so loads across controls run one at a time.
        /// </summary>
        static bool globalDownloading = false;
        /// <summary>
        /// Time of the most recent StartDownloadImage call; waiters treat a slot held more than 15
        /// seconds past this as abandoned.
        /// </summary>
        static DateTime globalLastDownload = DateTime.MinValue;

        /// <summary>
        /// ImageSource
        /// </summary>
        public BitmapImage BitmapSource { get { return ImageMain.Source as BitmapImage; } }

        /// <summary>
        /// Referer
        /// </summary>
        public Uri Referer
        {
            get
            {
                return _Referer;
            }
            set
            {
                _Referer = value;
            }
        }

        /// <summary>
        /// 自动开始读取图片
        /// </summary>
        public bool AutoDownload { get; set; }

        /// <summary>
        /// 设置最大显示宽度（超过则按比例缩放）
        /// </summary>
        public double MaxImageWidth { get; set; }

        /// <summary>
        /// 清除缓存（内存中的）
        /// </summary>
        public void ClearCache()
        {
            try
            {
                // If ImageMain.Source is not a BitmapImage, _bi is null and the next line throws,
                // which the empty catch swallows.
                BitmapImage _bi = ImageMain.Source as BitmapImage;
                _bi.UriSource = null;
                ImageMain.Source = null;
            }
            catch { }
        }

        /// <summary>
        /// Texts for TextBlockProgress: _WaitText while queued behind another load, and _ImageDraw
        /// while the stream is being decoded.
        /// </summary>
        string _WaitText = "正在等待…";
        string _LoadingText = "载入中…{0:G}%";
        string _ImageDraw = "正在绘制…";
        Uri _Source;
        Uri _Referer;
        /// <summary>
        /// True from StartDownloadImage until SHOW_IMAGE or IMAGE_ERROR; the tap handler checks it
        /// to ignore taps while a load is in flight.
        /// </summary>
        bool _IsStartDownload = false;

        void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // With AutoDownload on but no Source yet, nothing happens here, and setting Source
            // later starts the load.
            if (_Source != null && AutoDownload)
            {
                WaitDoStartDownload();
            }
            else
            {
                if (!AutoDownload)
                    ShowStatus(CONTROL_STATUS_ENUM.WAIT_FOR_CLICK);
            }
        }

        private enum CONTROL_STATUS_ENUM
        {
            INIT = 0,
            WAIT_FOR_CLICK,
            DOWNLODING,
            SHOW_IMAGE,
            IMAGE_ERROR
        }

        private CONTROL_STATUS_ENUM _current_status;

        /// <summary>
        /// The visual changes run only when the state actually changes, but SHOW_IMAGE and
        /// IMAGE_ERROR always release both download flags, even if repeated.
        /// </summary>
        void ShowStatus(CONTROL_STATUS_ENUM status)
        {
            switch (status)
            {
                case CONTROL_STATUS_ENUM.DOWNLODING:
                    if (status != _current_status)
                    {
                        ImageStatus.Source = new BitmapImage(new Uri("/image/pic_downloading.jpg", UriKind.Relative));
                        GridStatus.Visibility = Visibility.Visible;
                        TextBlockProgress.Visibility = Visibility.Visible;
                        ProgressBarDownloading.Visibility = Visibility.Visible;

                        ProgressBarDownloading.IsIndeterminate = true;
                        ProgressBarDownloading.IsEnabled = true;
                    }
                    break;
                case CONTROL_STATUS_ENUM.WAIT_FOR_CLICK:
                    if (status != _current_status)
                    {
                        ImageStatus.Source = new BitmapImage(new Uri("/image/pic_click.jpg", UriKind.Relative));
                        GridStatus.Visibility = Visibility.Visible;
                        TextBlockProgress.Visibility = Visibility.Collapsed;
                        ProgressBarDownloading.Visibility = Visibility.Collapsed;

                        ProgressBarDownloading.IsIndeterminate = false;
                        ProgressBarDownloading.IsEnabled = false;
                    }
                    break;
                case CONTROL_STATUS_ENUM.SHOW_IMAGE:
                    globalDownloading = false;
                    _IsStartDownload = false;
                    if (status != _current_status)
                    {
                        ImageMain.Visibility = Visibility.Visible;
                        GridStatus.Visibility = Visibility.Collapsed;
                    }
                    break;
                case CONTROL_STATUS_ENUM.IMAGE_ERROR:
                    globalDownloading = false;
                    _IsStartDownload = false;
                    if (status != _current_status)
                    {
                        ImageStatus.Source = new BitmapImage(new Uri("/image/pic_error.jpg", UriKind.Relative));
                        GridStatus.Visibility = Visibility.Visible;
                        TextBlockProgress.Visibility = Visibility.Collapsed;
                        ProgressBarDownloading.Visibility = Visibility.Collapsed;

                        ProgressBarDownloading.IsIndeterminate = false;
                        ProgressBarDownloading.IsEnabled = false;
                    }
                    break;
            }

            _current_status = status;
        }

        /// <summary>
        /// 等待其它图片下载完成才开始自身的下载
        /// </summary>
        void WaitDoStartDownload()
        {
            // Shows the downloading overlay at once, including while the control is still queued.
            ShowStatus(CONTROL_STATUS_ENUM.DOWNLODING);
            TextBlockProgress.Text = _WaitText;

            // When the slot is free, the download starts right away; otherwise a BackgroundWorker
            // polls off the UI thread.
            if (globalDownloading)
            {
                var bg = new BackgroundWorker();
                bg.DoWork += (x, y) =>
                    {
                        while (globalDownloading)
                        {
                            Thread.Sleep(TimeSpan.FromSeconds(3));
                            // Example: a load started at T holds the slot; the poll at T+18 sees
                            // T+15 < T+18 and stops waiting, even though the flag is still set.
                            if (globalLastDownload.AddSeconds(15) < DateTime.Now)
                            {
                                //15秒无响应，则直接退出
                                return;
                            }
                        }
                    };
                // BackgroundWorker raises RunWorkerCompleted on the thread that started it, so
                // StartDownloadImage runs back on the UI thread. There the first waiter takes the
                // freed slot, and the others find it taken again and wait on.
                bg.RunWorkerCompleted += (x, y) =>
                    {
                        // Re-checks after the wait: either the slot was freed, or its holder is
                        // stale. Example: at T+18 the holder is stale, so this control starts its
                        // own load despite the flag.
                        if (globalDownloading && globalLastDownload.AddSeconds(15) >= DateTime.Now)
                            WaitDoStartDownload();
                        else
                            StartDownloadImage();
                    };
                bg.RunWorkerAsync();
            }
            else
            {
                StartDownloadImage();
            }
        }

        /// <summary>
        /// 开始请求图片数据
        /// </summary>
        void StartDownloadImage()
        {
            // The slot is claimed even for a cache hit, so the decode of a cached image also
            // blocks other controls until ShowStatus releases it.
            globalDownloading = true;
            globalLastDownload = DateTime.Now;
            _IsStartDownload = true;

            // Looks the image up by _Source; a null stream means it is not cached and the network
            // path below is taken.
            Stream streamCache = xSetting.localStorage.LoadImageFromCache(_Source);

            if (streamCache != null)
            {
                TextBlockProgress.Text = _ImageDraw;

                BitmapImage bi = new BitmapImage();
                bi.ImageOpened += (x2, y2) =>
                {
                    // Worked example: MaxImageWidth 300 and a 600x400 image give Width 300 and
                    // Height 300/600*400 = 200; a 200x100 image keeps 200x100.
                    if (MaxImageWidth > 0)
                    {
                        if (bi.PixelWidth > MaxImageWidth)
                        {
                            Width = MaxImageWidth;
                            Height = MaxImageWidth / bi.PixelWidth * bi.PixelHeight;
                        }
                        else
                        {
                            Width = bi.PixelWidth;
                            Height = bi.PixelHeight;
                        }
                    }
                    else
                    {
                        Width = bi.PixelWidth;
                        Height = bi.PixelHeight;
                    }

                    ImageMain.Source = bi;

                    ShowStatus(CONTROL_STATUS_ENUM.SHOW_IMAGE);
                };
                bi.ImageFailed += (x2, y2) =>
                {
                    ShowStatus(CONTROL_STATUS_ENUM.IMAGE_ERROR);
                };
                // Decodes off the UI thread; ImageOpened or ImageFailed reports the result and
                // ends the load through ShowStatus.
                bi.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                bi.SetSource(streamCache);
                return;
            }

            // Offline with no cached copy ends in IMAGE_ERROR, which also frees the global slot
            // for waiting controls.
            if (xSetting.Offline)
            {
                ShowStatus(CONTROL_STATUS_ENUM.IMAGE_ERROR);
                return;
            }

            WebClient wc = new WebClient();
            if (Referer != null)
            {
                // Sent only when a Referer was assigned; otherwise the request carries none.
                wc.Headers["Referer"] = Referer.ToString();
            }
            wc.DownloadProgressChanged += (x, y) =>
                {
                    // The percentage replaces the waiting text for as long as bytes arrive.
                    TextBlockProgress.Text = y.ProgressPercentage.ToString() + "%";
                };
            wc.OpenReadCompleted += (x, y) =>
                {
                    // A cancelled or failed request shows the error image and releases the slot;
                    // y.Result is not touched in that case.
                    if (y.Cancelled || y.Error != null)
                    {
                        ShowStatus(CONTROL_STATUS_ENUM.IMAGE_ERROR);
                    }
                    else
                    {
                        TextBlockProgress.Text = _ImageDraw;

                        BitmapImage bi = new BitmapImage();
                        bi.ImageOpened += (x2, y2) =>
                        {
                            if (MaxImageWidth > 0)
                            {
                                if (bi.PixelWidth > MaxImageWidth)
                                {
                                    Width = MaxImageWidth;
                                    Height = MaxImageWidth / bi.PixelWidth * bi.PixelHeight;
                                }
                                else
                                {
                                    Width = bi.PixelWidth;
                                    Height = bi.PixelHeight;
                                }
                            }
                            else
                            {
                                Width = bi.PixelWidth;
                                Height = bi.PixelHeight;
                            }

                            ImageMain.Source = bi;

                            ShowStatus(CONTROL_STATUS_ENUM.SHOW_IMAGE);
                        };
                        bi.ImageFailed += (x2, y2) =>
                        {
                            ShowStatus(CONTROL_STATUS_ENUM.IMAGE_ERROR);
                        };

                        // IsGIF rewinds the stream after peeking, so the whole response is still
                        // available to Gif2Jpeg or SetSource.
                        if (IsGIF(y.Result))
                        {
                            MemoryStream _ms = Gif2Jpeg(y.Result);
                            // A null result means decoding or encoding threw inside Gif2Jpeg.
                            if (_ms == null)
                            {
                                ShowStatus(CONTROL_STATUS_ENUM.IMAGE_ERROR);
                                return;
                            }
                            bi.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                            bi.SetSource(_ms);
                            Extensions.ThreadInvoke(() =>
                            {
                                // The JPEG is cached rather than the GIF bytes, so a later cache
                                // hit for this Uri loads the JPEG directly.
                                xSetting.localStorage.SaveImageToCache(_Source, _ms);
                            });
                        }
                        else
                        {
                            bi.CreateOptions = BitmapCreateOptions.BackgroundCreation;
                            bi.SetSource(y.Result);
                            Extensions.ThreadInvoke(() =>
                            {
                                // Cached under the same _Source key that LoadImageFromCache uses,
                                // so the next load of this Uri takes the cache branch.
                                xSetting.localStorage.SaveImageToCache(_Source, y.Result);
                            });
                        }
                    }
                };
            wc.OpenReadAsync(_Source);
        }

        private void ImageStatus_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // A tap starts a load only in manual mode and only when no load of this control is
            // running.
            if (!AutoDownload && !_IsStartDownload)
            {
                WaitDoStartDownload();
            }
        }

        /// <summary>
        /// GifDecoder
        /// </summary>
        private static GifDecoder gifDecoder = null;

        /// <summary>
        /// 是否是Gif图片
        /// </summary>
        /// <param name="stream">stream</param>
        /// <returns>成功与否</returns>
        public static bool IsGIF(Stream stream)
        {
            // The decoder is created lazily, held in a static field and shared by IsGIF and
            // Gif2Jpeg.
            if (gifDecoder == null)
                gifDecoder = new GifDecoder();
            Byte[] bytes = new Byte[gifDecoder.HeaderSize];
            // Reads only HeaderSize bytes to sniff the format; the stream must be seekable so that
            // the position can be reset below.
            stream.Read(bytes, 0, gifDecoder.HeaderSize);
            stream.Position = 0;
            return gifDecoder.IsSupportedFileFormat(bytes);
        }

        /// <summary>
        /// 将Gif格式转为Jpeg
        /// </summary>
        /// <param name="stream">stream</param>
        /// <returns>成功与否</returns>
        public static MemoryStream Gif2Jpeg(Stream stream)
        {
            if (gifDecoder == null)
                gifDecoder = new GifDecoder();
            try
            {
                // Decodes the GIF into an ExtendedImage, converts it to a WriteableBitmap, and
                // encodes it as JPEG at quality 100 with orientation 0.
                ExtendedImage img = new ExtendedImage();
                gifDecoder.Decode(img, stream);
                MemoryStream _ms = new MemoryStream();
                WriteableBitmap jpg = ImageTools.ImageExtensions.ToBitmap(img);
                
                jpg.SaveJpeg(_ms, img.PixelWidth, img.PixelHeight, 0, 100);
                // Back to the start, so the JPEG is read from its first byte.
                _ms.Position = 0;
                return _ms;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Needs a displayed BitmapImage in ImageMain, so it is meant for use after SHOW_IMAGE.
        /// </summary>
        public void SaveImage2Library()
        {
            MediaLibrary media = new MediaLibrary();
            Random r = new Random();
            // Temporary name such as "/TMP12345.jpg", made from a random non-negative int.
            string filename = "/TMP" + r.Next().ToString() + ".jpg";

            IsolatedStorageFile isf = IsolatedStorageFile.GetUserStoreForApplication();

            if (isf.FileExists(filename))
            {
                isf.DeleteFile(filename);
            }

            var iss = isf.CreateFile(filename);
            BitmapImage bi = ImageMain.Source as BitmapImage;
            WriteableBitmap wb = new WriteableBitmap(bi);
            // The bitmap is re-encoded as a full-size JPEG before MediaLibrary receives it.
            wb.SaveJpeg(iss, bi.PixelWidth, bi.PixelHeight, 0, 100);
            iss.Close();

            // The file is reopened for reading because SavePicture reads the picture from the
            // stream passed to it; the temporary file is deleted afterwards.
            iss = isf.OpenFile(filename, System.IO.FileMode.Open, FileAccess.Read);
            media.SavePicture(filename, iss);
            iss.Close();
            isf.DeleteFile(filename);

            MessageBox.Show("保存图片成功！");
        }
    }
}
