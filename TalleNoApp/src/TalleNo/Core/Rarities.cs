using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.Core
{
    /// <summary>
    /// 등급 이름과 색. 스페셜은 무지개, 태초는 주황 불빛으로 시간에 따라 변하므로
    /// 부르는 쪽(RainbowTick)이 틈틈이 다시 칠한다.
    /// </summary>
    public static class Rarities
    {
        static readonly string[] Names = { "일반", "고급", "희귀", "에픽", "전설", "신화", "아티팩트", "스페셜", "태초" };

        // 일반 ~ 아티팩트 — 말풍선 등급 테두리(SkinBorder)와 같은 색. 스페셜·태초는 Color가 그때그때 계산한다
        static readonly Color[] Cols =
        {
            Hex(0x8A96A2), Hex(0x22A45D), Hex(0x2D7FF9), Hex(0x9B3DE0), Hex(0xE8A800), Hex(0xE8367D), Hex(0x0891B2),
        };
        static readonly Color First0 = Hex(0xFF5A1F), First1 = Hex(0xFFC24A);   // 태초 #ff5a1f ↔ #ffc24a

        static Color Hex(uint rgb) => new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);
        static int Index(Rarity r) => Mathf.Clamp((int)r, 0, Names.Length - 1);

        public static string Name(Rarity r) => Names[Index(r)];

        public static Color Color(Rarity r)
        {
            int i = Index(r);
            if (i < Cols.Length) return Cols[i];
            if (i == (int)Rarity.스페셜) return Rainbow(0.7f, 0.95f, 0f);
            // 태초는 2초에 한 번 주황과 금빛 사이를 오간다
            return UnityEngine.Color.Lerp(First0, First1, 0.5f + 0.5f * Mathf.Sin(Time.realtimeSinceStartup * Mathf.PI));
        }

        // 칸 바탕 — 등급 색을 옅게 깐다
        public static Color Tint(Rarity r)
        {
            var c = Color(r);
            c.a = 0.14f;
            return c;
        }

        /// <summary>
        /// 지금 시각의 무지개 색 — 3초에 한 바퀴. offset(0~1)만큼 색상환을 앞서 간다.
        /// </summary>
        public static Color Rainbow(float saturation, float value, float offset)
        {
            return UnityEngine.Color.HSVToRGB(Mathf.Repeat(Time.realtimeSinceStartup / 3f + offset, 1f), saturation, value);
        }

        // 네 변이 색상환을 1/4씩 나눠 가진 무지개 테두리
        public static void RainbowBorder(VisualElement ve)
        {
            ve.style.borderTopColor = Rainbow(0.7f, 0.95f, 0f);
            ve.style.borderRightColor = Rainbow(0.7f, 0.95f, 0.25f);
            ve.style.borderBottomColor = Rainbow(0.7f, 0.95f, 0.5f);
            ve.style.borderLeftColor = Rainbow(0.7f, 0.95f, 0.75f);
        }
    }
}
