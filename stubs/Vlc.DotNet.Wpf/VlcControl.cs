// Stand-in for the VLC player control (Vlc.DotNet.Wpf and Vlc.DotNet.Forms), which no package
// registry here serves. It plays nothing: it keeps the stream it was told to play, asking for the
// native library folder first as the player does.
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
        private string _playing;

        public event EventHandler<Forms.VlcLibDirectoryNeededEventArgs> VlcLibDirectoryNeeded;

        public void Play(string mrl)
        {
            if (_libDirectory == null)
            {
                var args = new Forms.VlcLibDirectoryNeededEventArgs();
                VlcLibDirectoryNeeded?.Invoke(this, args);
                _libDirectory = args.VlcLibDirectory;
            }
            _playing = mrl;
        }

        public void Stop()
        {
            _playing = null;
        }
    }

    public class VlcControl : UserControl
    {
        public VlcMediaPlayer MediaPlayer { get; } = new VlcMediaPlayer();
    }
}
