/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the trial's input window. The
 * trial computes charts only for birth dates in one fixed year around its sample customer
 * (1985/06/15); ShellViewModel refuses other dates with OutOfRangeMessage and puts DefaultDate
 * back into the intake form.
 */
namespace FortuneKit.Licensing;

public static class TrialInputPolicy
{
    public static DateOnly WindowStart { get; } = new(1985, 1, 1);

    public static DateOnly WindowEnd { get; } = new(1985, 12, 31);

    public static DateOnly DefaultDate { get; } = new(1985, 6, 15);

    public static string RangeNotice => $"体験版で入力できる生年月日は {WindowStart:yyyy/MM/dd}〜{WindowEnd:yyyy/MM/dd} の範囲です。";

    public static string OutOfRangeMessage => $"体験版では生年月日 {WindowStart:yyyy/MM/dd}〜{WindowEnd:yyyy/MM/dd} の範囲のみ鑑定できます。製品版ではすべての日付をご利用いただけます。";

    /// <summary>True when the date lies inside the window, both ends included.</summary>
    public static bool IsAllowed(DateOnly birthDate) => birthDate >= WindowStart && birthDate <= WindowEnd;
}
