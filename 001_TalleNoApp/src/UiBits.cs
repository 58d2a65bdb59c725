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

    // 파견 복귀 연출: 그림판(FxCanvas)이 장면(cam)과 같은 380×640 좌표계 안에 있으므로 장면의 점이 곧 그림판의 점이다
    public static class ItemCarryFx
    {
        public static Vector2 Pt(float x, float y) => new Vector2(x, y);
    }

    // 파견 복귀 연출의 자막
    public static class Narration
    {
        public static string Line() => "광차가 돌아온다…";
    }

    // 화면 시간 — 지난 프레임에서 이번 프레임까지 걸린 초. 아직 프레임이 돌지 않았으면 0
    public static class MtTime
    {
        public static float UiPeriod => Time.unscaledDeltaTime;
    }
}
