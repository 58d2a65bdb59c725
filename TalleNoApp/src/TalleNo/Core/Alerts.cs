using System;
using System.Collections.Generic;

namespace TalleNo.Core
{
    // 알림 기록 한 줄 — at은 Unix ms, mine은 내 행동의 결과(아니면 시스템 알림)
    [Serializable] public class AlertEntry { public long at; public string text; public bool mine; }

    // PlayerPrefs "alerts:<uid>"에 JSON으로 통째 저장되는 알림 기록
    [Serializable] public class AlertStore { public List<AlertEntry> list; }
}
