using System;

namespace TalleNo.Net
{
    // guild: 내 길드 상태 — 길드가 없으면 g가 비거나 g.id가 빈 문자열
    [Serializable] public class GuildPacket { public GuildInfo g; public GuildMe me; }

    [Serializable] public class GuildInfo
    {
        public string id, name, emblem;
        public int color;                 // 엠블렘 색 번호
        public int count, max, online;    // 멤버 수 · 정원 · 접속 중
        public string mode;               // "open" 누구나 가입 | "apply" 가입 신청
        public string notice;
        public GuildApply[] applies;      // 가입 신청(길드장·부길드장에게만 온다)
        public GuildMember[] members;
    }

    [Serializable] public class GuildApply { public string name; }

    [Serializable] public class GuildMember
    {
        public string name;
        public string role;               // "leader" | "sub" | "member"
        public int lv, avatar;
        public bool online;
        public bool me;                   // 내 줄
    }

    // 길드 밖에서도 온다 — 만들기 값, 탈퇴 뒤 대기, 신청 중인 길드
    [Serializable] public class GuildMe
    {
        public string role;
        public long cost;                 // 길드 만들기 골드
        public long coolMs;               // 다시 들어갈 수 있을 때까지 남은 ms
        public string[] pending;          // 신청해 둔 길드 이름
    }

    // glist: 길드 찾기
    [Serializable] public class GListPacket { public GListRow[] list; }

    [Serializable] public class GListRow
    {
        public string id, name, emblem;
        public int color, count, max;
        public string mode;
        public bool applied;              // 내가 신청해 둔 길드
    }

    // glog: 길드 대화방 기록 / gmsg: 한 줄 — 채팅 Msg에 시스템 줄 표식만 더했다
    [Serializable] public class GLogPacket { public GMsg[] log; }

    [Serializable] public class GMsg : Msg { public bool sys; }

    // graid: 이번 주 길드 레이드
    [Serializable] public class GRaidPacket
    {
        public bool inGuild, open, moved;     // moved: 이번 주엔 다른 길드에서 이미 쳤다
        public int left, perDay;              // 오늘 남은 도전
        public long closeAt;                  // 결산 시각(ms)
        public string boss, bossId, guildName;
        public int stage;                     // 지금 단계(1부터)
        public float pct;                     // 지금 단계에서 깎은 몫 0~1
        public long stageHp, hp0, dmg;        // 이번 단계 체력 · 1단계 체력 · 우리 길드 누적 피해
        public float mul;                     // 단계마다 체력 배수
        public int myRank;                    // 우리 길드 서버 순위(0 = 없음)
        public GRaidRank[] rank;
        public RaidTop[] members;             // 우리 길드 기여(name, dmg)
        public GRaidRewards rw;
    }

    [Serializable] public class GRaidRank
    {
        public int rank;
        public string name, emblem;
        public int color, count, stage;
        public float pct;
        public bool me;
    }

    // 보상 사다리 — 체력칸(progress)마다 perStage 하나, 단계 처치마다 하나 더, 그리고 순위 보상
    [Serializable] public class GRaidRewards
    {
        public float[] progress;
        public int stageCap;
        public string perStage;
        public RaidItem[] join, rank1, rank23, top10, mvp;
    }
}
