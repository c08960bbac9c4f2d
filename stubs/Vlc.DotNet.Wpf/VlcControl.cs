// Stand-in for the VLC player control (Vlc.DotNet.Wpf and Vlc.DotNet.Forms), which no package
// registry here serves; a player is not rebuilt. It plays nothing: on the first Play it asks for
// the native library folder, as the player does.
using System;
using System.IO;
using System.Windows.Controls;

namespace Vlc.DotNet.Forms
{
    public class VlcLibDirectoryNeededEventArgs : EventArgs
    {
        public DirectoryInfo VlcLibDirectory { get; set; }
    }
}

namespace Vlc.DotNet.Wpf
{
    /// <summary>
    /// No WPF object, so it may be called from any thread.
    /// </summary>
    public class VlcMediaPlayer
    {
        private DirectoryInfo _libDirectory;

        public event EventHandler<Forms.VlcLibDirectoryNeededEventArgs> VlcLibDirectoryNeeded;

        public void Play(string mrl)
        {
            if (_libDirectory == null)
            {
                var args = new Forms.VlcLibDirectoryNeededEventArgs();
                VlcLibDirectoryNeeded?.Invoke(this, args);
                _libDirectory = args.VlcLibDirectory;
            }
        }

        public void Stop()
        {
        }
    }

    public class VlcControl : UserControl
    {
        public VlcMediaPlayer MediaPlayer { get; } = new VlcMediaPlayer();
    }
}
