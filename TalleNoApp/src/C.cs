using UnityEngine;

namespace TalleNo.App
{
    /// <summary>연출 글씨·색 램프에 쓰는 팔레트(화면에 이미 쓰이는 색에서 골랐다).</summary>
    public static class C
    {
        public static readonly Color Ink = new Color32(0x33, 0x41, 0x4D, 255);       // 본문 글씨
        public static readonly Color Ink3 = new Color32(0x8A, 0x96, 0xA2, 255);      // 옅은 글씨(힌트)
        public static readonly Color Dust = new Color32(0x7A, 0x8A, 0x97, 255);      // 먼지 회색
        public static readonly Color Mine = new Color32(0xF0, 0x8C, 0x00, 255);      // 광맥 주황
        public static readonly Color Prismite = new Color32(0x9B, 0x3D, 0xE0, 255);  // 프리즘 보라
        public static readonly Color Edge = new Color32(0xE0, 0x39, 0x39, 255);      // 날 선 빨강
        public static readonly Color Elite = new Color32(0x2D, 0x7F, 0xF9, 255);     // 정예 파랑
    }
}
