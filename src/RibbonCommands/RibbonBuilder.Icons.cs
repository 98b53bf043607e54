/*
 * Ribbon icons: a button's image is the PNG named after its icon key in the Icons folder beside the
 * plug-in (key.png, or key_32.png for the large size). No icon files ship, so buttons show their
 * text only.
 */
using System;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RibbonCommands
{
    internal static partial class RibbonBuilder
    {
        /// <summary>按图标键加载按钮图片；找不到文件时返回 null（只显示文字）。</summary>
        private static ImageSource LoadBitmapImage(string key, bool large)
        {
            if (string.IsNullOrEmpty(key)) return null;
            var dir = Path.GetDirectoryName(typeof(RibbonBuilder).Assembly.Location) ?? ".";
            var file = Path.Combine(dir, "Icons", key + (large ? "_32" : "") + ".png");
            return File.Exists(file) ? new BitmapImage(new Uri(file)) : null;
        }
    }
}
