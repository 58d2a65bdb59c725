using System;

namespace TalleNo.Core
{
    /// <summary>
    /// 장비 옵션 — 값이 곧 opt/roll/bon 배열과 GameState.opts의 인덱스다.
    /// Power(전투력)는 옵션 줄이 아니라서 PickOptions.All에 없다.
    /// </summary>
    public enum PickOption { Gold, Crit, Farm, Power }

    public static class PickOptions
    {
        // 옵션 줄 순서 (골드 · 크리티컬 · 파밍)
        public static readonly PickOption[] All = { PickOption.Gold, PickOption.Crit, PickOption.Farm };

        /// <summary>
        /// Formats an option value with the option's display step (Power 1, Crit 0.1, the others
        /// 0.01) and the unit appended, without a sign: Text(Crit, 12.34f, "%") gives "12.3%".
        /// </summary>
        public static string Text(PickOption o, float value, string unit)
        {
            string f = o == PickOption.Power ? "0" : o == PickOption.Crit ? "0.#" : "0.##";
            return value.ToString(f) + unit;
        }

        // 서버 opts가 없을 때 쓰는 이름·단위 (골드는 고정값, 나머지는 %)
        public static OptionInfo Fallback(PickOption o)
        {
            switch (o)
            {
                case PickOption.Gold: return new OptionInfo { name = "골드 획득량", unit = "" };
                case PickOption.Crit: return new OptionInfo { name = "크리티컬 확률", unit = "%" };
                case PickOption.Farm: return new OptionInfo { name = "아이템 파밍률", unit = "%" };
                default: return new OptionInfo { name = "전투력", unit = "" };
            }
        }
    }

    // game.opts 원소 — 옵션 하나의 합계와 출처별 몫
    [Serializable] public class OptionInfo
    {
        public string name;
        public string unit;           // "" / "%"
        public float total;           // 합계
        public float baseAmt;         // 감정 값
        public float refAmt;          // 재련
        public float added;           // 강화
        public float bonus;           // 보너스 룰렛
        public float gear;            // 다른 부위 장비
    }

    // game.gearEnh 원소 — 곡괭이 말고 다른 칸의 강화 정보
    [Serializable] public class GearEnh
    {
        public int slot;              // EquipSlot 값
        public string item;           // 낀 장비 id (없으면 빈 칸)
        public int plus;
        public int opt;               // 이 칸이 올리는 옵션 (PickOption 값)
        public float added;           // 강화 누적
        public long cost;             // 랜덤 강화 비용
        public long costPlain;        // 일반 강화 비용
        public float chance;
        public float[] chanceBy;      // 강화석 개수 0~scrollMax → 확률
        public float gainFixed;       // 일반 강화 한 번의 수치
        public float gainMin;         // 랜덤 강화 범위
        public float gainMax;
        public int breakFrom;         // 파괴 위험 시작 (0 = 곡괭이 설정)
        public float[] breakBy;       // 강화석 개수별 파괴 위험 (비면 곡괭이 설정)

        /// <summary>
        /// Same rule as GameState.ChanceWith: without a table the flat chance; n is clamped into
        /// the table.
        /// </summary>
        public float ChanceWith(int n)
        {
            if (chanceBy == null || chanceBy.Length == 0) return chance;
            if (n < 0) n = 0;
            if (n >= chanceBy.Length) n = chanceBy.Length - 1;
            return chanceBy[n];
        }
    }
}
