/*
 * Derives a two-part machine number by hashing the upper-cased computer name, processor identifier
 * and processor count twice, with different multipliers and moduli, and formats it as "a-b".
 */
using System;

/// <summary>
/// 설치 프로그램이 컴퓨터 번호 계산에 쓰는 부품
/// </summary>
internal static class JgLicense
{
    /// <summary>
    /// Only characters 33 to 126 count, so spaces and non-ASCII are skipped; "AB" with mult 131 and
    /// md 9973 gives 65, then (65*131+66)%9973 = 8581.
    /// </summary>
    private static int H(string s, int mult, int md)
    {
        long h = 0;
        foreach (char c in s)
        {
            int code = c;
            if (code >= 33 && code <= 126) h = (h * mult + code) % md;
        }
        return (int)h;
    }
    private static string Env(string k)
    {
        string v = Environment.GetEnvironmentVariable(k);
        return v == null ? "" : v.ToUpperInvariant();
    }
    public static int[] Machine()
    {
        string ms = Env("COMPUTERNAME") + "|" + Env("PROCESSOR_IDENTIFIER") + "|"
                  + Env("NUMBER_OF_PROCESSORS");
        return new[] { H(ms, 131, 9973), H(ms, 137, 9967) };
    }
    public static string MachineText(int[] mm) { return mm[0] + "-" + mm[1]; }
    public static string MachineText() { return MachineText(Machine()); }
}
internal static class SetupVer { public const string Ver = "2026.11.04-4"; }
