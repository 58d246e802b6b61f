/*
 * Short Japanese guides for the advanced chart blocks (subconscious self, planes, bridges,
 * balance and essence numbers). Number-based guides build on NumberCatalog's themes, so the two
 * catalogs never disagree about what a number stands for.
 */
namespace NumerologyPro.Core.Services;

public static class AdvancedNumberCatalog
{
    public static string SubconsciousSelfGuide(int kinds) => kinds switch
    {
        >= 8 => "名前に多くの数がそろい、想定外の事態にも落ち着いて対応できるタイプです。",
        >= 6 => "標準的な対応力を持ち、経験を重ねるほど臨機応変さが増します。",
        >= 1 => "欠けている数のテーマが多く、慣れない場面では慎重さが必要です。",
        _ => "名前からローマ字が読み取れないため判定できません。",
    };

    public static string PlaneGuide(ExpressionPlane plane) => plane switch
    {
        ExpressionPlane.Physical => "体を動かし、形にすることで力を発揮します。",
        ExpressionPlane.Mental => "考え、整理し、論理で道を開きます。",
        ExpressionPlane.Emotional => "気持ちを感じ取り、共感で人とつながります。",
        _ => "ひらめきと直感で方向を見定めます。",
    };

    public static string BridgeGuide(int gap) => gap == 0
        ? "2つの数の間にギャップはなく、自然体で両立できます。"
        : $"「{NumberCatalog.Theme(gap)}」を意識すると2つの数の橋渡しになります。";

    public static string BalanceGuide(int number) => number is >= 1 and <= 9
        ? $"困ったときは「{NumberCatalog.Theme(number)}」の姿勢でバランスを取り戻せます。"
        : "ローマ字表記がないためバランスナンバーは算出できません。";

    public static string EssenceGuide(int number) => number == 0
        ? "この年のトランジット文字はありません。"
        : $"この年は「{NumberCatalog.Theme(number)}」の経験が巡ってきます。";
}
