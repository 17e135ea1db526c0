/*
 * Puts a page into a host and slides it in horizontally over 250 ms with a cubic ease-out,
 * returning a Task that completes when the animation's Completed event fires.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Eonevpn.Core.Animations
{
    public static class PageTransitionHelper
    {
        /// <summary>
        /// 페이지를 host에 넣고 오른쪽(isBackward면 왼쪽)에서 밀어 넣는다. 슬라이드가 끝나면 Task가 끝난다.
        /// </summary>
        public static Task SlideTransitionAsync(ContentControl host, UserControl page, bool isBackward)
        {
            var done = new TaskCompletionSource<bool>();
            var width = host.ActualWidth;
            // The start offset is the host's current width, so the page begins just outside the
            // visible area: a width of 800 starts at X=800, or -800 when going backward, and
            // animates to 0. A host that has not been laid out has width 0 and shows no slide.
            var transform = new TranslateTransform(isBackward ? -width : width, 0);

            page.RenderTransform = transform;
            host.ClipToBounds = true; // 밀려 들어오는 페이지가 영역 밖에 그려지지 않게
            host.Content = page;

            var animation = new DoubleAnimation(transform.X, 0, TimeSpan.FromMilliseconds(250))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            animation.Completed += (s, e) => done.TrySetResult(true);
            transform.BeginAnimation(TranslateTransform.XProperty, animation);
            return done.Task;
        }
    }
}
