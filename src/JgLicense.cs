// 전개도 캐디안 전용판 — 사용 키
using System;

static class JgLicense
{
    /// <summary>
    /// Folds each printable ASCII code (33 to 126) into a rolling hash modulo md, so the result
    /// lies in 0..md-1. For "AB" with mult 131 and md 9973, h goes to 65, then to 65*131+66 = 8581.
    /// </summary>
    static int H(string s, int mult, int md)
    {
        long h = 0;
        foreach (char c in s)
        {
            int b = (int)c;
            if (b < 33 || b > 126) continue;           // 빈칸·ascii 밖을 거른다
            h = (h * mult + b) % md;
        }
        return (int)h;
    }
    /// <summary>
    /// An unset variable becomes empty and letters are uppercased, so letter case never changes the
    /// fingerprint.
    /// </summary>
    static string Env(string k) { string v = Environment.GetEnvironmentVariable(k); return v == null ? "" : v.ToUpperInvariant(); }

    // 이 pc — (COMPUTERNAME | PROCESSOR_IDENTIFIER | CPU 개수) 지문.
    public static int[] Machine()
    {
        string id = Env("COMPUTERNAME") + "|" + Env("PROCESSOR_IDENTIFIER") + "|" + Env("NUMBER_OF_PROCESSORS");
        return new int[] { H(id, 131, 9973), H(id, 137, 9967) };
    }
    public static string MachineText(int[] mm) { return mm[0] + "-" + mm[1]; }
    public static string MachineText() { return MachineText(Machine()); }
}
