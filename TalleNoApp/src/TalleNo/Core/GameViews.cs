using System;

namespace TalleNo.Core
{
    // 상자 구성 확률 (game.chestInfo) — 몫은 0~1, 등급표는 Rarity 값 순서의 가중치
    [Serializable] public class ChestInfo
    {
        // 보물상자 — 줄마다 몫, 남는 몫은 전용 상자 셋이 나눈다
        public float scroll;
        public float equip;
        public float ore;
        public float reopt;
        public float ticket;
        public float pick;
        public float gold;
        public float[] rarity;        // 장비·광석 줄의 등급 가중치
        public float[] equipRarity;   // 장비 상자
        public float[] pickRarity;    // 선택 상자 (없으면 equipRarity)
        public float pickSpecial;     // 선택 상자 — 스페셜이 먼저 떼어 가는 몫
        public float reoptTicket;     // 재설정 상자 — tk_reroll
        public float reoptPick;       // tk_pick (나머지는 tk_reset)
        public GoldChestInfo goldChest;
    }

    // 황금 상자 — 채굴 골드 몇 분치 + 배수 사다리 + 더블
    [Serializable] public class GoldChestInfo
    {
        public int minMinutes;
        public int maxMinutes;
        public float[] muls;          // 배수
        public float[] weights;       // 배수별 가중치 (합이 1이 아니어도 된다)
        public int doubleMax;         // 더블 가능 횟수
    }

    // 출석 (game.attend) — 한 달 칸 판
    [Serializable] public class AttendInfo
    {
        public int month;
        public int dayOfMonth;
        public int daysInMonth;
        public int cells;             // 이달 칸 수
        public int count;             // 찍은 칸 수
        public bool today;            // 오늘 찍었나
        public int every;             // 0이면 출석을 받지 않는다
        public RewardItem[] table;    // 칸별 보상 (cells개)
        public int streak;            // 연속 일수
        public int streakEvery;       // 연속 보너스 간격
        public RewardItem streakBonus;
        public bool perfectOk;        // 이달 빠진 날이 없다
        public RewardItem perfectBonus;
    }

    // 던전 보상 한 줄 (DungeonInfo.rewards)
    [Serializable] public class DReward
    {
        public string id;
        public string name;
        public int n;
        public float min;             // 열리는 피해 몫 (1 = 처치해야 열림)
        public float pct;             // 열렸을 때 확률 (%)
    }
}
