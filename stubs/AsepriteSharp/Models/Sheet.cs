// Stand-in for AsepriteSharp's sprite sheet model (the library is served by no registry): only
// the members that DeviceManager.SendAnimation reads.
using System.Collections.Generic;
using System.Drawing;

namespace AsepriteSharp.Models
{
    public class Sheet
    {
        public List<Frame> Frames { get; set; }
        public Metadata Metadata { get; set; }
    }

    public class Frame
    {
        /// <summary>The frame's place in the sheet image, in pixels.</summary>
        public Rectangle Rect { get; set; }

        /// <summary>How long the frame is shown, in milliseconds.</summary>
        public int Duration { get; set; }
    }

    public class Metadata
    {
        /// <summary>The file name of the sheet image.</summary>
        public string Image { get; set; }
    }
}
