namespace ConnectCompanion.Core.Protocol;

/// <summary>점으로 나눈 버전 비교("0.9.36" &gt; "0.9.4", "1.0" == "1.0.0", "1.2.3-beta" == "1.2.3").</summary>
public static class VersionCompat
{
    /// <summary>a가 b보다 낮으면 음수, 같으면 0, 높으면 양수. null·빈 문자열은 0으로 봅니다.</summary>
    public static int Compare(string? a, string? b)
    {
        var x = Parts(a);
        var y = Parts(b);
        for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
        {
            // 없는 자리는 0으로 칩니다.
            int c = (i < x.Length ? x[i] : 0).CompareTo(i < y.Length ? y[i] : 0);
            if (c != 0) return c;
        }
        return 0;
    }

    // 각 자리의 앞쪽 숫자만 읽습니다("3-beta" → 3).
    private static long[] Parts(string? version) =>
        (version ?? string.Empty).Split('.')
            .Select(p => long.TryParse(new string(p.TakeWhile(char.IsAsciiDigit).ToArray()), out var n) ? n : 0)
            .ToArray();
}
