// Stand-in for the media player's COM objects (ProgId WMPlayer.OCX), which exist only on Windows;
// the player is a host program and is not rebuilt. It plays nothing: it opens WAV clips for their
// duration, keeps a position that play, pause, stop and seek move, the errors of clips it could not
// open and the modes it was given.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using WMPLib;

namespace WMPlayer
{
    [ProgId("WMPlayer.OCX")]
    public class WindowsMediaPlayer
    {
        private readonly Controls _controls = new Controls();
        private readonly Errors _errors = new Errors();
        private string _url;

        public IWMPControls controls => _controls;
        public IWMPError Error => _errors;
        public IWMPSettings settings { get; } = new Settings();
        public IWMPMedia currentMedia { get; private set; }

        public string URL
        {
            get => _url;
            set
            {
                _url = value;
                // The real player starts playing a newly set URL while autoStart is on, which is
                // its default. Here the clip is only opened and left stopped at 0.
                _controls.stop();
                try
                {
                    // Only WAV files are read here, and they are read at once, so duration is
                    // known as soon as URL is set. The real player opens many formats
                    // asynchronously and reports a duration of 0 until the media is open.
                    currentMedia = new Media(WaveDuration(value));
                }
                catch (IOException e)
                {
                    currentMedia = null;
                    _errors.Add(e.Message);
                }
            }
        }

        /// <summary>
        /// The data chunk's length over the format chunk's bytes per second.
        /// </summary>
        private static double WaveDuration(string path)
        {
            using (var reader = new BinaryReader(File.OpenRead(path), Encoding.ASCII))
            {
                if (new string(reader.ReadChars(4)) != "RIFF" || reader.ReadInt32() < 0 || new string(reader.ReadChars(4)) != "WAVE")
                {
                    throw new InvalidDataException("Not a WAV clip: " + path);
                }
                int bytesPerSecond = 0;
                while (true)
                {
                    string id = new string(reader.ReadChars(4));
                    int size = reader.ReadInt32();
                    if (id == "data")
                    {
                        return (double)size / bytesPerSecond;
                    }
                    byte[] chunk = reader.ReadBytes(size);
                    if (id == "fmt ")
                    {
                        bytesPerSecond = BitConverter.ToInt32(chunk, 8);
                    }
                }
            }
        }

        private class Controls : IWMPControls
        {
            private readonly Stopwatch _playing = new Stopwatch();
            private double _from;

            public void play() => _playing.Start();
            public void pause() => _playing.Stop();

            public void stop()
            {
                _playing.Reset();
                _from = 0;
            }

            public double currentPosition
            {
                get => _from + _playing.Elapsed.TotalSeconds;
                set
                {
                    _from = value;
                    if (_playing.IsRunning)
                    {
                        _playing.Restart();
                    }
                    else
                    {
                        _playing.Reset();
                    }
                }
            }
        }

        private class Media : IWMPMedia
        {
            public Media(double duration) => this.duration = duration;
            public double duration { get; }
        }

        private class Errors : IWMPError
        {
            private readonly List<IWMPErrorItem> _items = new List<IWMPErrorItem>();
            public void Add(string description) => _items.Add(new ErrorItem(description));
            public IWMPErrorItem this[int dwIndex] => _items[dwIndex];
        }

        private class ErrorItem : IWMPErrorItem
        {
            public ErrorItem(string description) => errorDescription = description;
            public string errorDescription { get; }
        }

        public class Settings : IWMPSettings
        {
            private readonly Dictionary<string, bool> _modes = new Dictionary<string, bool>();
            public void setMode(string bstrMode, bool varfMode) => _modes[bstrMode] = varfMode;
            public bool getMode(string bstrMode) => _modes.TryGetValue(bstrMode, out bool on) && on;
        }
    }
}
