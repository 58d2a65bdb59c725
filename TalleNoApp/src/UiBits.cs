using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace TalleNo.App
{
    // 파견 화면의 카운트다운 하나 — kind 0은 글씨(head + 남은 시간 + tail, 0이 되면 zero 한 번),
    // 1은 줄어드는 막대, 그 밖은 차오르는 막대(whole초 기준). sec0은 t0(realtimeSinceStartup) 때 남은 초.
    public struct DispCd
    {
        public VisualElement ve;
        public int sec0, kind;
        public float t0, whole;
        public string head, tail;
        public Action zero;
    }

    // 던전 머리의 능력치 칸들을 담는 줄
    public struct DgStatRow { public VisualElement row; }

}
