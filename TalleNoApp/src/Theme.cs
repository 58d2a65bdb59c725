/*
 * Holds the current theme key and maps it to display names, descriptions, icon and bubble colors,
 * and preview swatches. Keys, Names and Descs are parallel arrays read through Index. Each color
 * property compares Key directly and falls back to the stone value. Apply makes the root's theme-
 * class match Key, Set validates, stores and applies a key, and Load resets Key to stone.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    /// 네 가지 테마. 기본은 항상 「돌빛 광산」이고, 그 밖의 테마는
    /// 루트에 "theme-" 클래스를 붙여 적용한다.
    public static class Theme
    {
        const string Pref = "talleno.theme";
        public static readonly string[] Keys = { "stone", "amber", "night", "crystal" };
        public static readonly string[] Names = { "돌빛 광산", "호박 동굴", "심야 광산", "수정 동굴" };
        public static readonly string[] Descs = { "돌빛 파랑 · 석판 · 꿀색", "크림 · 짙은 나무 · 주황", "어두운 갱도 · 호박색 등불", "연보라 · 바이올렛" };
        public static string Key { get; private set; } = "stone";
        /// <summary>
        /// An unknown Key makes IndexOf return -1, which is clamped to 0, so Name falls back to the
        /// first entry.
        /// </summary>
        public static int Index => Mathf.Max(0, System.Array.IndexOf(Keys, Key));
        public static string Name => Names[Index];

        /// <summary>
        /// Splits a 0xRRGGBB integer into bytes by shifting and byte truncation, with alpha fixed
        /// at 255; for example, 0x123456 gives r=0x12, g=0x34, b=0x56.
        /// </summary>
        static Color C(uint rgb) => (Color)new Color32((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb, 255);

        public static Color HeaderIcon => Key == "night" ? C(0xC9CEDA) : Key == "crystal" ? C(0xD9D3FF) : Key == "amber" ? C(0xE9DCC8) : C(0xE3EAF0);
        public static Color DockIcon => Key == "night" ? C(0xC9CEDA) : Key == "crystal" ? C(0xD9D3FF) : Key == "amber" ? C(0xE9DCC8) : C(0xC9D4DD);
        public static Color DockIconHover => Color.white;
        /// <summary>
        /// Unlike the neighbouring properties, only night and stone get their own color here; amber
        /// and crystal both fall through to white.
        /// </summary>
        public static Color DockBigIcon => Key == "night" ? C(0x231A05) : Key == "stone" ? C(0x3A2A00) : Color.white;
        public static Color HeaderIconHover => Color.white;
        public static Color ToolIcon => Key == "night" ? C(0x9AA1B2) : Key == "crystal" ? C(0x5E5A80) : Key == "amber" ? C(0x7A6652) : C(0x5B6B78);
        public static Color ToolIconHover => Key == "night" ? C(0xFFFFFF) : Key == "crystal" ? C(0x262048) : Key == "amber" ? C(0x3A2E26) : C(0x26323C);
        public static Color BubbleMine => Key == "night" ? C(0xF5B23C) : Key == "crystal" ? C(0x6D55E8) : Key == "amber" ? C(0xFFC98A) : C(0xFFD86B);
        public static Color BubbleThem => Key == "night" ? C(0x2C303C) : Color.white;

        /// 팔레트 미리보기용 네 가지 색
        public static Color[] Swatch(int i)
        {
            // Case numbers follow the Keys order (1 amber, 2 night, 3 crystal); 0 and any other
            // value return the stone swatch.
            switch (i)
            {
                case 1: return new[] { C(0x3A2E26), C(0xEFE5D4), C(0xFFFFFF), C(0xFFC98A) };
                case 2: return new[] { C(0x101218), C(0x1B1E26), C(0x2C303C), C(0xF5B23C) };
                case 3: return new[] { C(0x2A2350), C(0xE4E7F5), C(0xFFFFFF), C(0x6D55E8) };
                default: return new[] { C(0x2B3844), C(0xC8D5DE), C(0xFFFFFF), C(0xFFD86B) };
            }
        }

        // 시작할 때는 항상 돌빛 광산 — 저장된 테마는 읽지 않는다
        public static void Load() { Key = "stone"; }

        public static void Apply(VisualElement root)
        {
            if (root == null) return;
            // Every theme class is removed first, so switching never leaves two applied; stone is
            // shown by having no class at all.
            foreach (var k in Keys) root.RemoveFromClassList("theme-" + k);
            if (Key != "stone") root.AddToClassList("theme-" + Key);
        }

        public static void Set(string key, VisualElement root)
        {
            // Unknown keys are ignored, leaving Key, the stored pref and the root unchanged.
            if (System.Array.IndexOf(Keys, key) < 0) return;
            Key = key;
            // PlayerPrefs.Save flushes the stored key to disk immediately rather than waiting for
            // the application to quit.
            PlayerPrefs.SetString(Pref, key);
            PlayerPrefs.Save();
            Apply(root);
        }
    }
}
