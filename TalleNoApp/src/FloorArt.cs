using System.Collections.Generic;
using UnityEngine;

namespace TalleNo.App
{
    /// <summary>
    /// 광산 층·구역 그림 — Resources/floors/&lt;층&gt;, Resources/zones/&lt;구역&gt;.
    /// 층 그림이 없으면 그 층이 속한 구역 그림, 그것도 없으면 null이라 부르는 쪽이 그림 없이 그린다.
    /// </summary>
    public static class FloorArt
    {
        const int FloorsPerZone = 25;   // 25층마다 한 구역
        static readonly Dictionary<string, Texture2D> _texs = new Dictionary<string, Texture2D>();

        public static Texture2D Tex(int n)
        {
            var t = Load("floors/" + n);
            return t != null ? t : Zone((n - 1) / FloorsPerZone + 1);
        }

        public static Texture2D Zone(int z) { return Load("zones/" + z); }

        // 없는 그림도 null로 기억해 Resources.Load는 경로마다 한 번만 부른다
        static Texture2D Load(string path)
        {
            Texture2D t;
            if (_texs.TryGetValue(path, out t)) return t;
            t = Resources.Load<Texture2D>(path);
            _texs[path] = t;
            return t;
        }
    }
}
