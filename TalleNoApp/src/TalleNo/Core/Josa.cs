namespace TalleNo.Core
{
    /// <summary>
    /// 조사 — 낱말 뒤에 붙일 조사만 돌려준다(낱말은 부르는 쪽이 앞에 쓴다: name + Josa.Eul(name)).
    /// 끝 글자의 받침으로 고른다. 숫자는 한국어로 읽은 소리(1 일, 3 삼 …), 영문자는 이름 소리(L 엘, M 엠 …)로 본다.
    /// 끝의 괄호·기호·빈칸은 건너뛰고, 읽을 글자가 없으면 "을(를)"처럼 둘 다 적는다.
    /// </summary>
    public static class Josa
    {
        public static string Eul(string word) => Pick(word, "을", "를", "을(를)");
        public static string Ee(string word) => Pick(word, "이", "가", "이(가)");
        // 서술격 — 받침이 있으면 "이", 없으면 아무것도 붙이지 않는다
        public static string Ie(string word) => Pick(word, "이", "", "(이)");

        public static string Ro(string word)
        {
            int f = Final(word);
            // ㄹ 받침은 "로": 길로, 칼로
            return f < 0 ? "(으)로" : f == 0 || f == 8 ? "로" : "으로";
        }

        static string Pick(string word, string withFinal, string without, string unknown)
        {
            int f = Final(word);
            return f < 0 ? unknown : f > 0 ? withFinal : without;
        }

        // 받침 번호(0 없음, 8 ㄹ, 그 밖은 있음), 읽을 글자가 없으면 -1
        static int Final(string word)
        {
            if (string.IsNullOrEmpty(word)) return -1;
            for (int i = word.Length - 1; i >= 0; i--)
            {
                char c = word[i];
                if (c >= '가' && c <= '힣') return (c - '가') % 28;
                // 영 일 이 삼 사 오 육 칠 팔 구
                if (c >= '0' && c <= '9') return DigitFinal[c - '0'];
                if (c >= 'a' && c <= 'z') c = (char)(c - 'a' + 'A');
                // 엘 엠 엔 알 — 다른 영문자 이름은 받침 없이 끝난다
                if (c >= 'A' && c <= 'Z') return c == 'L' || c == 'R' ? 8 : c == 'M' ? 16 : c == 'N' ? 4 : 0;
                if (char.IsLetter(c)) return -1;
            }
            return -1;
        }

        static readonly int[] DigitFinal = { 21, 8, 0, 16, 0, 0, 1, 8, 8, 0 };   // ㅇ ㄹ - ㅁ - - ㄱ ㄹ ㄹ -
    }
}
