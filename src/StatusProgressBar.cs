/*
 * Collapsed from construction, the bar takes no layout space until Start; Stop collapses it again
 * and halts the indeterminate animation.
 */
using System.Windows;
using System.Windows.Controls;

namespace NewsLive
{
    /// <summary>
    /// 状态进度条：载入时显示（Start），完成后隐藏（Stop）
    /// </summary>
    public class StatusProgressBar : ProgressBar
    {
        public StatusProgressBar()
        {
            this.Visibility = Visibility.Collapsed;
        }

        public void Start()
        {
            this.IsIndeterminate = true;
            this.Visibility = Visibility.Visible;
        }

        public void Stop()
        {
            this.IsIndeterminate = false;
            this.Visibility = Visibility.Collapsed;
        }
    }
}
