using System;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace Eonevpn.Core.Animations
{
    // SKELETON: issue 3 fills this in.
    public static class PageTransitionHelper
    {
        public static Task SlideTransitionAsync(ContentControl host, UserControl page, bool isBackward) => throw new NotImplementedException();
    }
}
