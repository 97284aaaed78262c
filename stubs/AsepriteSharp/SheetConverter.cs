// Stand-in for AsepriteSharp's SheetConverter (the library is served by no registry): reads the
// JSON that Aseprite's Export Sprite Sheet writes, with Newtonsoft.Json.
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using AsepriteSharp.Models;
using Newtonsoft.Json.Linq;

namespace AsepriteSharp
{
    public class SheetConverter
    {
        /// <summary>
        /// "frames" is either an array or an object keyed by frame name; both keep the file's
        /// order. Each frame has "frame" {x, y, w, h} and "duration"; "meta" has "image".
        /// </summary>
        public Sheet Decode(string json)
        {
            JObject root = JObject.Parse(json);
            JToken frames = root["frames"];
            IEnumerable<JToken> frameTokens = frames is JObject byName ? byName.Properties().Select(p => p.Value) : frames.Children();

            return new Sheet
            {
                Frames = frameTokens.Select(f => new Frame
                {
                    Rect = new Rectangle((int)f["frame"]["x"], (int)f["frame"]["y"], (int)f["frame"]["w"], (int)f["frame"]["h"]),
                    Duration = (int)f["duration"]
                }).ToList(),
                Metadata = new Metadata { Image = (string)root["meta"]["image"] }
            };
        }
    }
}
