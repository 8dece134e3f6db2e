using System;
using System.IO;
using System.Windows.Media;

namespace AIPowerPlus
{
    /// <summary>
    /// AI Power+ 媒体播放类
    /// </summary>
    public class AppMultimedia
    {
        // 媒体播放器实例
        private readonly MediaPlayer _mediaPlayer = new MediaPlayer();

        // 播放指定文件
        public void Play(string filePath)
        {
            // Missing, null or empty paths return silently, leaving any current media playing.
            if (!File.Exists(filePath))
            {
                return;
            }

            // 先关闭 → 打开 → 播放
            _mediaPlayer.Close(); // 先关闭当前媒体，释放资源
            // The Uri must be absolute, so a relative path is opened by its full path.
            _mediaPlayer.Open(new Uri(Path.GetFullPath(filePath), UriKind.Absolute));
            _mediaPlayer.Play();
        }

        // 释放文件
        public void ReleaseFile()
        {
            _mediaPlayer.Stop();
            _mediaPlayer.Close();
        }
    }
}
