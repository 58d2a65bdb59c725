using System.Collections.Generic;

namespace TalleNo.Core
{
    // 재련할 장비 하나 — 낀 칸(slot, at = -1)이거나 가방 자리(at, slot = -1)
    public class RefTarget
    {
        public int slot, at;
        public string id;
        public int plus, star, sf;     // sf: 실패 누적(재련 확률 보정)
        public float[] roll;
    }

    // 합성할 수 있는 펫 묶음 — 같은 등급 r의 펫 u와 종 sp가 같은 순서로 들어 있다
    public struct PetGroup
    {
        public int r;
        public List<string> us, sps;
    }
}
