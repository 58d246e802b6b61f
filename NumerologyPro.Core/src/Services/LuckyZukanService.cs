/*
 * Maps each number to a fixed lucky profile of colour, weekday, item, compatible numbers and
 * advice. For looks a number up in a switch, and All applies For to every catalog number.
 */
namespace NumerologyPro.Core.Services;

/// <summary>1〜9 + マスター 11・22・33 の「運を開く」行動指針（軽量ローカル）。</summary>
public sealed record LuckyProfile(
    int Number,
    string Color,
    string Weekday,
    string Item,
    string Compatible,
    string Advice);

public static class LuckyCatalog
{
    /// <summary>
    /// The switch matches the exact value, so the master numbers 11, 22 and 33 get their own rows
    /// instead of their digit sums. Any other value, such as 0 or 10, gets a placeholder profile
    /// that keeps the number but has a dash in every text field.
    /// </summary>
    public static LuckyProfile For(int number) => number switch
    {
        1 => new(1, "赤・ゴールド", "日曜", "一番星・新しい道具・先端のもの", "5・7", "朝いちばんに動くと運が乗りやすい数です。"),
        2 => new(2, "白・パステル", "月曜", "ペアのもの・銀・月モチーフ", "4・8", "誰かと組む・支える行動が運を開く数です。"),
        3 => new(3, "黄・オレンジ", "木曜", "明るい雑貨・花・楽器", "6・9", "笑い・発信・楽しむことが開運行動の数です。"),
        4 => new(4, "緑・ブラウン", "土曜", "手帳・木製品・四角いもの", "2・8", "コツコツ・整える習慣が運を固める数です。"),
        5 => new(5, "水色・ターコイズ", "水曜", "旅道具・乗り物・新しい体験", "1・7", "変化・移動・新しい挑戦が運を呼ぶ数です。"),
        6 => new(6, "ピンク・エメラルド", "金曜", "花・美容アイテム・家まわりのもの", "3・9", "身近な人を大切にする行動が運を育てる数です。"),
        7 => new(7, "紫・藍", "月曜", "本・天然石・静かな空間", "1・5", "ひとり時間・学びが運を深める数です。"),
        8 => new(8, "黒・ゴールド", "土曜", "上質なもの・八角形・財布", "2・4", "目標を数字で決めると運が動く数です。"),
        9 => new(9, "白・虹色", "火曜", "アート・寄付・国際的なもの", "3・6", "人のために動くことが運を広げる数です。"),
        11 => new(11, "シルバー・白", "月曜", "天然石・直感を磨く道具", "2・22", "ひらめきを書き留めると運が冴える数です。"),
        22 => new(22, "ゴールド・紺", "土曜", "長く使う上質なもの・設計図", "4・8", "大きな計画に着手すると運が乗る数です。"),
        33 => new(33, "虹色・ピンク", "金曜", "癒やしのもの・教える道具", "6・9", "見返りなく与える行動が運を満たす数です。"),
        _ => new(number, "—", "—", "—", "—", "数の再計算が必要です。")
    };

    /// <summary>
    /// Builds a new list on every read, in the order that NumberCatalog.AllNumbers gives.
    /// </summary>
    public static IReadOnlyList<LuckyProfile> All => NumberCatalog.AllNumbers.Select(For).ToList();
}
