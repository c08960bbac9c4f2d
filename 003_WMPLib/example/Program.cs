using System;
using Microsoft.VisualBasic;
using WMPLib;

namespace WMPLibExample
{
    /// <summary>
    /// Drives the media player through the WMPLib interfaces: plays a clip and seeks in it, reads
    /// its duration, reads the error left by a clip that can't be opened, and sets a mode.
    /// Usage: WMPLibExample clip missing-clip
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            dynamic player = Interaction.CreateObject("WMPlayer.OCX");
            player.URL = args[0];

            IWMPControls controls = player.controls;
            controls.play();
            controls.pause();
            controls.currentPosition = 0.5;
            Console.WriteLine("position after seek: {0:0.0} s", controls.currentPosition);
            controls.stop();

            IWMPMedia media = player.currentMedia;
            Console.WriteLine("duration: {0:0.0} s", media.duration);

            player.URL = args[1];
            IWMPError error = player.Error;
            Console.WriteLine("error: {0}", error[0].errorDescription);

            IWMPSettings settings = player.settings;
            settings.setMode("loop", true);
            Console.WriteLine("loop mode: {0}", ((dynamic)settings).getMode("loop"));
        }
    }
}
