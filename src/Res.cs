/*
 * Reads an embedded resource of this assembly fully into a byte array and throws when the name is
 * absent. The audio and texture loaders use it for audio.json, audio.bin and the tex/ PNGs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace LakeNoodle
{
    // ------------------------------------------------------------ embedded resources
    internal static class Res
    {
        internal static byte[] Get(string name)
        {
            using (var s = typeof(Res).Assembly.GetManifestResourceStream(name))
            {
                if (s == null) throw new Exception("missing embedded resource " + name);
                var ms = new MemoryStream(); s.CopyTo(ms); return ms.ToArray();
            }
        }
    }
}
