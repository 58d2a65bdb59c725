using UnityEngine;

namespace TalleNo.Unity
{
    /// <summary>기기에 남기는 것들.</summary>
    public static class Platform
    {
        const string BlocksPref = "talleno.chat.blocks";

        /// <summary>
        /// 차단 목록을 이 기기에 남긴다(한 줄에 한 이름). 목록의 정본은 서버의 "blocked" 패킷이다.
        /// </summary>
        public static void BlocksSave(string[] names)
        {
            PlayerPrefs.SetString(BlocksPref, names != null ? string.Join("\n", names) : "");
            PlayerPrefs.Save();
        }
    }
}
