/*
 * Attached properties that let an Image load its picture from the app's local image cache and,
 * when it is not cached and the app is not offline, download it with an optional Referer header
 * and cache the result. Setting SourceWithCustomReferer runs OnSourceWithCustomRefererChanged;
 * SourceRefererUrl is read only at that moment, so it must already be set on the same Image for
 * its value to be sent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Net;

namespace NewsLive
{
    /// <summary>
    /// 原域参照图片
    /// </summary>
    public static class ImageProperties
    {
        /// <summary>
        /// 原域参照
        /// </summary>
        public static readonly DependencyProperty SourceRefererUrlProperty =
            DependencyProperty.RegisterAttached(
            "SourceRefererUrl",
            typeof(string),
            typeof(ImageProperties),
            new PropertyMetadata(null));

        /// <summary>
        /// 后台创建参数
        /// </summary>
        public static readonly DependencyProperty BackgroundCreationProperty =
            DependencyProperty.RegisterAttached(
            "BackgroundCreation",
            typeof(bool),
            typeof(ImageProperties),
            new PropertyMetadata(null));

        /// <summary>
        /// 带参照图片地址
        /// </summary>
        public static readonly DependencyProperty SourceWithCustomRefererProperty =
            DependencyProperty.RegisterAttached(
            "SourceWithCustomReferer",
            typeof(Uri),
            typeof(ImageProperties),
            new PropertyMetadata(new PropertyChangedCallback(OnSourceWithCustomRefererChanged))
            );

        /// <summary>
        /// 动态加载时的事件处理
        /// </summary>
        /// <param name="o">更新对象基</param>
        /// <param name="e">更新后的结果</param>
        static void OnSourceWithCustomRefererChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            Image image = o as Image;
            Uri uri = e.NewValue as Uri;

            // Null leaves the current Source unchanged.
            if (uri == null) return;
            // Designer and relative URIs (app resources) skip the cache and load directly.
            if (DesignerProperties.IsInDesignTool || !uri.IsAbsoluteUri)
            {
                image.Source = new BitmapImage(uri);
                return;
            }
            // initialize the Image.Source property to null to ensure that 
            // two images are not loaded into the slot

            image.Source = null;
            // Cache is tried first; a hit never reaches the network.
            System.IO.Stream s = xSetting.localStorage.LoadImageFromCache(uri);
            if (s != null)
            {
                // Decoding errors are swallowed, leaving the Image empty.
                try
                {
                    BitmapImage bitmapSource = new BitmapImage();

                    // DelayCreation defers decoding until the bitmap is actually needed.
                    bitmapSource.CreateOptions = BitmapCreateOptions.DelayCreation;
                    bitmapSource.SetSource(s);
                    image.Source = bitmapSource;
                }
                catch { }
            }
            else
            {
                // Offline with no cached copy leaves the Image blank rather than downloading.
                if (xSetting.Offline) return;
                WebClient downloader = new WebClient();
                // Referer is sent only when SourceRefererUrl has a value on this Image.
                if (image.GetValue(SourceRefererUrlProperty)!=null)
                {
                    string refererurl = image.GetValue(SourceRefererUrlProperty).ToString();
                    downloader.Headers["Referer"] = refererurl;
                }
                downloader.OpenReadCompleted += (object sender, OpenReadCompletedEventArgs args) =>
                    {
                        if (!args.Cancelled && args.Error == null)
                        {
                            try
                            {
                                BitmapImage bitmapSource = new BitmapImage();

                                bitmapSource.CreateOptions = BitmapCreateOptions.DelayCreation;
                                bitmapSource.SetSource(args.Result);
                                image.Source = bitmapSource;
                                // Cache write is handed to the ThreadInvoke extension under the
                                // original URI, so a later change to the same URI takes the cache
                                // branch above.
                                Action action = () =>
                                {
                                    xSetting.localStorage.SaveImageToCache(uri, args.Result);
                                };
                                action.ThreadInvoke();
                            }
                            catch { }
                        }
                    };
                downloader.OpenReadAsync(uri);
            }
        }

        /// <summary>
        /// 获取需要参照的图片地址
        /// </summary>
        /// <param name="image">图片</param>
        /// <returns>参照图片地址</returns>
        public static Uri GetSourceWithCustomReferer(Image image)
        {
            // Both accessors reject a null Image with ArgumentNullException.
            if (image == null)
            {
                throw new ArgumentNullException("Image");
            }
            return (Uri)image.GetValue(SourceWithCustomRefererProperty);
        }

        /// <summary>
        /// 设定需要参照的图片地址
        /// </summary>
        /// <param name="image">图片</param>
        /// <param name="value">值</param>
        public static void SetSourceWithCustomReferer(Image image, Uri value)
        {
            if (image == null)
            {
                throw new ArgumentNullException("Image");
            }
            image.SetValue(SourceWithCustomRefererProperty, value);
        }
    }
}
