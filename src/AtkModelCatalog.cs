/*
 * Maps the pair of numeric identifiers a mouse reports to a display model name, using a fixed
 * lookup table keyed by text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DeviceBattery
{
    /// <summary>按 CID/MID 查找 ATK 鼠标型号名称。</summary>
    internal static class AtkModelCatalog
    {
        /// <summary>
        /// Keys are the two numbers in decimal, joined as "cid,mid" and compared ordinally. Several
        /// keys share the same name, so a name does not identify a single pair.
        /// </summary>
        private static readonly Dictionary<string, string> Models = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "0,0", "ATK A9 PRO MAX" },
            { "1,2", "ATK A9 Ultimate 3.0" },
            { "1,4", "ATK A9 Mini +" },
            { "1,7", "ATK A9 Ultra Max 2.0 +" },
            { "1,9", "ATK A9 Ultimate +" },
            { "1,16", "ATK A9 Mini" },
            { "1,22", "ATK A9 Ultimate" },
            { "1,26", "ATK A9 Air" },
            { "1,27", "ATK A9 Mini" },
            { "1,28", "ATK A9 Mini" },
            { "1,37", "ATK A9 Ultra Max 2.0 Tri-Mode" },
            { "1,38", "ATK A9 Ultra Max 2.0" },
            { "1,75", "ATK A9 Ultimate Silent" },
            { "2,1", "ATK A9 Pro Max 2.0 NK" },
            { "2,2", "ATK A9 Pro" },
            { "2,3", "ATK A9 NK" },
            { "2,4", "ATK A9 Plus NK" },
            { "2,13", "ATK A9 Plus NK" },
            { "2,14", "ATK A9 Pro Max 2.0 NK" },
            { "2,26", "ATK A9 Plus NK" },
            { "2,27", "ATK A9 Pro Max 2.0 NK" },
            { "2,29", "ATK A9 3.0 NK" },
            { "2,32", "ATK A9 SE 3.0 NK" },
            { "2,34", "ATK A9 Plus 3.0 NK" },
            { "2,35", "ATK A9 Pro Max 3.0 NK" },
            { "2,38", "ATK A9 3.0 NK" },
            { "2,39", "ATK A9 SE 3.0 NK" },
            { "2,40", "ATK A9 Plus 3.0 NK" },
            { "2,41", "ATK A9 Pro Max 3.0 NK" },
            { "2,88", "ATK A9 SE NK" },
            { "2,99", "ATK A9" },
            { "2,107", "ATK A9 X" },
            { "2,120", "ATK A9 NB" }
        };

        public static bool TryResolve(int cid, int mid, out string name)
        {
            // Invariant formatting keeps the key matching the table whatever the current culture;
            // for example, cid 2 and mid 107 give "2,107". Pairs not listed, including negative
            // values, simply miss.
            string key = string.Format(CultureInfo.InvariantCulture, "{0},{1}", cid, mid);
            return Models.TryGetValue(key, out name);
        }

        public static string Resolve(int cid, int mid)
        {
            string name;
            // Unlisted pairs fall back to a generic mouse label. Callers that need to know whether
            // the model was recognised should use TryResolve instead.
            if (!TryResolve(cid, mid, out name)) return "ATK 鼠标";
            return name;
        }
    }
}
