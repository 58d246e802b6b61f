/*
 * Keeps a fixed list of angel-number meanings. A lookup strips everything that is not a digit from
 * the query and then finds an entry only on an exact match.
 */
using System.Linq;

namespace NumerologyPro.Core.Services;

/// <summary>エンジェルナンバーの解説1件（要件 §3.14）。</summary>
public sealed record AngelNumberEntry(string Number, string Title, string Meaning);

/// <summary>
/// 要件 §3.14 エンジェルナンバー応用機能：番号入力時、該当する事前定義テキストを取得して表示する。
/// 代表的な数字列のみを収録する。
/// </summary>
public static class AngelNumberCatalog
{
    /// <summary>
    /// Keys are compared as whole strings, so only these sequences are found; "0000" or "11" return
    /// null.
    /// </summary>
    public static readonly IReadOnlyList<AngelNumberEntry> Entries =
    [
        new AngelNumberEntry("000", "原点・無限", "ものごとが一巡し、新しいサイクルの入り口にいるサイン。原点に立ち返ると道が見えます。"),
        new AngelNumberEntry("111", "現実化の始まり", "考えていることが形になり始める合図。望む方向に意識を向けるのに良いタイミングです。"),
        new AngelNumberEntry("222", "信じて続ける", "蒔いた種が育っている途中。焦らず、今の方向を信じて続けると実ります。"),
        new AngelNumberEntry("333", "応援が届く", "周囲やご縁の後押しを受けやすいとき。素直に助けを受け取ると流れが整います。"),
        new AngelNumberEntry("444", "土台が整う", "地に足のついた努力が守られているサイン。基礎固めを安心して進めて良いときです。"),
        new AngelNumberEntry("555", "変化の波", "大きな変化・転機が近づく合図。変化を恐れず、流れに乗る準備をすると吉です。"),
        new AngelNumberEntry("666", "バランスの見直し", "現実（仕事・お金・家庭）のバランスを整えるよう促す合図。地に足をつけ直すと安定します。"),
        new AngelNumberEntry("777", "順調・幸運", "歩んできた道が正しいことを示す幸運の数。学びと探求が実を結びやすいときです。"),
        new AngelNumberEntry("888", "豊かさ・収穫", "努力が物質的な実りに変わりやすい合図。受け取ることを遠慮しないでください。"),
        new AngelNumberEntry("999", "ひと区切り・完成", "ひとつのテーマが完了に向かう合図。手放しと感謝が次の扉を開きます。"),
        new AngelNumberEntry("1111", "強い現実化", "願いが叶いやすい強力な節目。前向きな意図を明確にするほど現実が動きます。"),
        new AngelNumberEntry("1212", "ステップアップ", "成長の階段をのぼる流れ。新しい挑戦やレベルアップに踏み出すのに良いときです。"),
        new AngelNumberEntry("1234", "順調な前進", "ものごとが順序よく進むサイン。今の一歩一歩がそのまま前進になります。"),
        new AngelNumberEntry("1818", "豊かさの循環", "経済的な流れが整う合図。与えと受け取りのバランスを意識すると巡りが良くなります。"),
        new AngelNumberEntry("2222", "調和とパートナー", "人間関係・パートナーシップが整う合図。協力し合うことで願いが現実に近づきます。"),
    ];

    /// <summary>数字の文字列から該当する解説を検索する（見つからなければ null）。</summary>
    public static AngelNumberEntry? Find(string number)
    {
        // Stripping non-digits turns "11:11" and "1 111" into "1111", and null into an empty key
        // that matches nothing; full-width digits pass char.IsDigit but never equal these ASCII
        // keys.
        var key = new string((number ?? string.Empty).Where(char.IsDigit).ToArray());
        return Entries.FirstOrDefault(e => e.Number == key);
    }
}
