using System;
using System.Drawing;
using Forms = System.Windows.Forms;

namespace CynerioVPN.Helper
{
    public static class ScaleParseHelper
    {
        /// <summary>
        /// 마우스 커서 위치를 WPF 단위(1/96 인치)로 돌려준다. Cursor.Position 은 물리 픽셀이라
        /// 시스템 DPI 로 나눈다: 150%(144 DPI)에서 (1500, 900) 은 (1000, 600) 이 된다.
        /// </summary>
        public static void getMouseCursorPosition(out Point point)
        {
            var position = Forms.Cursor.Position;

            using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
            {
                point = new Point(
                    (int)(position.X * 96 / graphics.DpiX),
                    (int)(position.Y * 96 / graphics.DpiY));
            }
        }
    }
}
