/*
 * Turns each number into a dictionary entry of Japanese explanatory texts. Each text is built by
 * dropping the number's catalog theme, meaning or personal-year guide into fixed sentence
 * templates. For builds a fresh entry on every call. All is built once, for every number in
 * NumberCatalog.AllNumbers, when the class is first used.
 */
using System.Collections.Generic;
using System.Linq;

namespace NumerologyPro.Core.Services;

public static class NumberDictionary
{
    public static NumberDictionaryEntry For(int number) => Build(number);

    public static IReadOnlyList<NumberDictionaryEntry> All { get; } =
        NumberCatalog.AllNumbers.Select(Build).ToList();

    private static NumberDictionaryEntry Build(int n)
    {
        var theme = NumberCatalog.Theme(n);

        // Numbers 11 and above get a master-number suffix on the label and IsMaster set to true.
        return new NumberDictionaryEntry(
            Number: n,
            Label: n >= 11 ? $"{n}（マスターナンバー）" : n.ToString(),
            Theme: theme,
            Keywords: NumberCatalog.Keywords(n),
            Meaning: NumberCatalog.Meaning(n),
            AsLifePath: "人生の幹として：" + theme + "を軸に生きるテーマ。" + NumberCatalog.Meaning(n),
            AsExpression: "社会での表現として：" + theme + "の形で役割を果たしやすい人です。",
            AsSoul: "心の奥の欲求として：本音では「" + theme + "」を強く求めます。満たされないと不調の原因になります。",
            AsPersonality: "周囲に映る顔として：第一印象は「" + theme + "」の雰囲気で伝わりやすいです。",
            AsPersonalYear: $"パーソナルイヤー{n}の年：{NumberCatalog.PersonalYearGuide(n)}",
            IsMaster: n >= 11);
    }
}
