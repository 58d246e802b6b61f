/*
 * Builds the fixed reference tables for the reference screens from domain catalogs.
 * BuildMasterRows fills one list in a set order: one row per letter with its values under both
 * letter systems, then the numbers from NumberCatalog, then karmic debt numbers, then four
 * hand-written convention rows. The lucky and angel builders turn each catalog entry into a
 * display record, with numbers converted to strings. The builders make a new list on every call,
 * while Glossary and LearningFaq are static fields created once and shared by every caller.
 * Glossary entries for 1–9, 11, 22 and 33 take their text from NumberCatalog, so they follow any
 * change to that catalog. No method depends on another having run first.
 */
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// 参考画面用の読み取り専用カタログ（ドメイン層の定義・解釈文から導出する）
/// </summary>
public static class MasterCatalog
{
    /// <summary>文字→数値対応表＋基本数（1〜9・マスター）＋カルミックデット＋規約の参考一覧</summary>
    public static IReadOnlyList<MasterRow> BuildMasterRows()
    {
        // The order in which rows are added is the order the reference screen shows them, because
        // the list is returned as is with no sorting.
        var list = new List<MasterRow>();
        // Only the uppercase letters A to Z are covered, which gives exactly 26 rows; lowercase
        // letters and non-Latin characters never get a row.
        for (var ch = 'A'; ch <= 'Z'; ch++)
        {
            // Y is not in the vowel set, so it gets its own label. That label says whether Y
            // counts as a vowel depends on the school setting, rather than showing a fixed class
            // here.
            var vowel = ch is 'A' or 'E' or 'I' or 'O' or 'U';
            // Each row shows both systems side by side by calling ValueOf twice on the same
            // letter, once with each LetterMapMode. The first column is the section name, which
            // groups the rows on screen.
            list.Add(new MasterRow("文字対応表", ch.ToString(),
                $"ピタゴラス {LetterValueTable.ValueOf(ch, LetterMapMode.Pythagorean)} ／ カルデア {LetterValueTable.ValueOf(ch, LetterMapMode.Chaldean)}",
                vowel ? "母音" : ch == 'Y' ? "Y（判定は流派軸）" : "子音"));
        }

        // Numbers are added in the order AllNumbers gives them. Theme and Keywords become the
        // third and fourth columns.
        foreach (var n in NumberCatalog.AllNumbers)
        {
            // Any number of 11 or more is labelled as a master number and every smaller one as a
            // basic number. For example, 9 is basic and 22 is master.
            list.Add(new MasterRow(n >= 11 ? "マスターナンバー" : "基本数",
                n.ToString(), NumberCatalog.Theme(n), NumberCatalog.Keywords(n)));
        }

        // Karmic debt rows come after the core numbers. Their meaning text comes from
        // NumberCatalog, but the note column is the same fixed phrase for every row.
        foreach (var n in NumberCatalog.KarmicDebtNumbers)
        {
            // The number is turned into text with ToString, so the second column is always a
            // string, as it is in the letter rows.
            list.Add(new MasterRow("カルミックデット", n.ToString(),
                NumberCatalog.KarmicDebtMeaning(n), "過去からの学びのテーマ"));
        }

        // The convention rows are fixed text, not computed, so they do not change with the school
        // settings. If the calculation rules change, these rows must be edited by hand to match.
        list.Add(new MasterRow("規約", "還元規則", "11/22/33で停止（標準）", "マスター保持は流派軸で変更可"));
        list.Add(new MasterRow("規約", "ライフパス", "yyyymmdd 8桁一括合算（標準）", "個別還元方式は流派軸で選択"));
        // As a worked example of the rule text, a life path of 7 puts the end of the first period
        // at 36 − 7 = 29. The next boundaries then fall every 9 years, at 38 and then 47.
        list.Add(new MasterRow("規約", "ピナクル期間", "第1期=0〜(36−LP)、以後9年ごと", "9年周期で区切る"));
        list.Add(new MasterRow("規約", "パーソナルイヤー", "生まれ月＋生まれ日＋対象年（暦年区切り）", "誕生日区切り説もある（参考）"));
        // A new list is built on each call, so callers cannot change a shared instance through
        // this result.
        return list;
    }

    /// <summary>ラッキーナンバー一覧の行（色・曜日・アイテム・相性）</summary>
    public static IReadOnlyList<LuckyRow> BuildLuckyRows() =>
        LuckyCatalog.All.Select(l =>
            new LuckyRow(l.Number.ToString(), l.Color, l.Weekday, l.Item, l.Compatible)).ToList();

    /// <summary>エンジェルナンバー一覧の行（スピリチュアル参考）</summary>
    public static IReadOnlyList<AngelRow> BuildAngelRows() =>
        AngelNumberCatalog.Entries.Select(a => new AngelRow(a.Number, a.Title, a.Meaning)).ToList();

    /// <summary>用語辞書（用語と補説の一覧）</summary>
    public static readonly IReadOnlyList<GlossaryEntry> Glossary =
    [
        new("ライフパス", "生年月日の数字をすべて足して導く、人生の幹となる最重要の数。運命数・誕生数とも呼ばれる"),
        new("ディスティニー", "名前の全文字の数値合計から導く数。社会の中で果たす役割・表現を示す。表現数・運命数とも呼ばれる"),
        new("ソウル", "名前の母音だけの合計から導く数。心の奥の欲求・本音の願いを示す。魂の欲求数・ハートデザイア"),
        new("パーソナリティ", "名前の子音だけの合計から導く数。周囲に映る第一印象・外面を示す"),
        new("バースデー", "生まれた日（1〜31日）を還元した数。日常でとっさに使える得意技を示す"),
        new("マチュリティ", "ライフパスとディスティニーを足して導く数。人生後半に表面化する成熟テーマ。実現数とも呼ばれる"),
        new("マスターナンバー", "11・22・33の特別な数。1桁に還元せず保持し、強い感受性・使命を示すとされる（保持規則は流派差）"),
        new("カルミックデット", "13・14・16・19の数。過去から持ち越した学びのテーマを示すとされる"),
        new("カルミックレッスン", "名前に1つも現れない数（欠落数）。今生で練習するテーマを示すとされる"),
        new("ヒドゥンパッション", "名前に最も多く現れる数。本人も気づかない情熱・原動力を示す"),
        new("パーソナルイヤー", "生まれ月・生まれ日・対象年から導く、その年の運気テーマ。1〜9の9年周期で巡る"),
        new("パーソナルマンス", "パーソナルイヤーに月を足して導く、その月の運気テーマ"),
        new("パーソナルデー", "パーソナルマンスに日を足して導く、その日の運気テーマ"),
        new("ピナクル", "人生を4期に分けた各期の到達テーマ。第1期は36からライフパスを引いた年齢まで、以後9年ごとに切り替わる"),
        new("チャレンジ", "ピナクルと同じ4期の課題の数。生年月日の数の差から導き、0〜8の値を取る"),
        new("還元", "2桁以上の数の各桁を足して1桁（またはマスターナンバー）まで縮める計算。数字根とも呼ばれる"),
        new("ピタゴラス式", "A=1〜I=9、J=1〜R=9、S=1〜Z=8 の対応表を使う最も普及した方式。本ソフトの標準"),
        new("カルデア式", "古代カルデア起源とされる対応表（1〜8のみ使用）。ピタゴラス式とは名前系の数が変わる（参考）"),
        new("数秘用つづり", "名前の数の計算に使うローマ字表記。つづりが変わると結果も変わるため、本人が普段使う表記を確認して確定する"),
        new("9年周期", "パーソナルイヤーが1（開始）から9（完成）まで巡るサイクル。1で始め、4で固め、8で収穫し、9で手放す流れ"),
        new("ネーミング数秘", "名前・改名候補や屋号・商品名のローマ字つづりから表現数などを出し、目標の数や本人のライフパスとの調和を見る技法。命名・芸名・社名の相談に使う"),
        new("ビジネス数秘", "会社名・屋号・商品名の数から事業の傾向を読む技法。8（繁栄）などの数の縁起も参考にする"),
        new("エンジェルナンバー", "時計やレシートで繰り返し見るゾロ目・連番（111・222・1234など）を前向きなメッセージとして読むスピリチュアルの考え方"),
        new("ラッキーナンバー要素", "各数に対応づけられる色・曜日・アイテム・相性の良い数。鑑定の開運アドバイスの彩りに使う"),
        new("生涯ライフサイクル", "パーソナルイヤーの9年周期と、人生4期のピナクル・チャレンジを重ねて、生涯の運気の流れを年表として見る見方"),
        new("エッセンス", "氏名の文字から導く、その年の内的な成長テーマの数。各文字を「文字の数値ぶんの年数」だけ順に滞在させ、その年に作用する文字（トランジット）の合計を還元して出す。パーソナルイヤーと重ねて読む"),
        new("トランジット", "エッセンスを出すとき、その年齢で各パート（姓・名など）に作用している氏名の文字。文字は数値ぶんの年数だけ滞在し、終わると次の文字へ移る"),
        new("包含表", "氏名に1〜9の数が各何回現れるかを並べた表（インクルージョン表）。出現0はカルミックレッスン、最多はヒドゥンパッションに対応する"),
        new("サブコンシャスセルフ", "名前に現れる数の種類数（9−欠落数）。とっさの場面でどれだけ多様に対応できるかの潜在的な幅を示す"),
        new("表現の四分野", "氏名の文字を身体（現実・行動）・精神（思考）・感情（情緒）・直感（ひらめき）の4つに分け、どの傾向が優勢かを見る技法（プレーン・オブ・エクスプレッション）"),
        new("架け橋", "2つのコアナンバーの1桁差（ブリッジ数）。ライフパス↔ディスティニー、ソウル↔パーソナリティのギャップの埋め方を示す。差0は一致"),
        new("要石・冠石", "氏名の最初の文字（要石＝コーナーストーン）と最後の文字（冠石＝キャップストーン）。物事の始め方・終わらせ方の癖を示す"),
        new("バランスナンバー", "各パートのイニシャル（頭文字）の合計を1桁に還元した数。動揺・ストレス時の立ち直り方を示す"),
        new("世界数", "個人ではなく世の中全体の流れを表す数（ユニバーサルイヤー／マンス／デー）。本人のパーソナルと並べて社会の追い風・向かい風を読む"),
        new("1", $"{NumberCatalog.Theme(1)}。{NumberCatalog.Keywords(1)}"),
        new("2", $"{NumberCatalog.Theme(2)}。{NumberCatalog.Keywords(2)}"),
        new("3", $"{NumberCatalog.Theme(3)}。{NumberCatalog.Keywords(3)}"),
        new("4", $"{NumberCatalog.Theme(4)}。{NumberCatalog.Keywords(4)}"),
        new("5", $"{NumberCatalog.Theme(5)}。{NumberCatalog.Keywords(5)}"),
        new("6", $"{NumberCatalog.Theme(6)}。{NumberCatalog.Keywords(6)}"),
        new("7", $"{NumberCatalog.Theme(7)}。{NumberCatalog.Keywords(7)}"),
        new("8", $"{NumberCatalog.Theme(8)}。{NumberCatalog.Keywords(8)}"),
        new("9", $"{NumberCatalog.Theme(9)}。{NumberCatalog.Keywords(9)}"),
        new("11", $"{NumberCatalog.Theme(11)}。{NumberCatalog.Keywords(11)}"),
        new("22", $"{NumberCatalog.Theme(22)}。{NumberCatalog.Keywords(22)}"),
        new("33", $"{NumberCatalog.Theme(33)}。{NumberCatalog.Keywords(33)}"),
    ];

    /// <summary>学習ガイドの FAQ</summary>
    public static readonly IReadOnlyList<NumerologyPro.Presentation.Models.LearningFaqRow> LearningFaq =
    [
        new("なぜライフパスは生年月日を全部足すの？",
            "ライフパスは『生まれた瞬間に決まる、変わらない人生の幹』を表すため、生年月日の全桁を足して1つの数に凝縮します。標準では yyyymmdd の8桁を一括で合算し、1桁（または11・22・33）まで還元します。"),
        new("なぜ1桁まで還元するの？",
            "数秘術は1〜9の各数に固有の意味を割り当てるため、2桁以上の数は各桁を足して1桁に縮めます（数字根）。ただし11・22・33は特別な力を持つマスターナンバーとして、還元せずに保持します。"),
        new("マスターナンバー（11・22・33）はなぜ還元しないの？",
            "11・22・33はゾロ目で、対応する1桁（2・4・6）の力を高い次元で併せ持つ『マスターナンバー』とされ、還元せず保持します。優れているという意味ではなく、振れ幅が大きい数です（保持範囲は流派差あり）。"),
        new("なぜYは子音として数えるの？",
            "Yは母音にも子音にもなり得る文字ですが、本ソフトの標準（既存Excel版互換）では一貫性のため常に子音として扱います。前後に母音が無いときだけ母音的に扱う流派もあり、流派設定で切り替えられます。"),
        new("ソウルとパーソナリティはなぜ母音・子音で分けるの？",
            "母音は口の奥から自然に出る音で『内面・本音の欲求（ソウル）』、子音は口の形で作る音で『外から見える印象（パーソナリティ）』に対応させる、という数秘術の考え方によります。"),
        new("カルミックデット（13・14・16・19）とは？なぜ出るの？",
            "還元の途中の合計に13・14・16・19が現れると、過去から持ち越した学びのテーマ（カルミックデット）として記録します。例えば16/7は『16を経た7』として、ただの7とは少し読み方を変えます。"),
        new("カルデア式とピタゴラス式は何が違うの？",
            "文字→数字の対応表が異なります。ピタゴラス式はアルファベット順（A=1〜I=9…）、カルデア式は古代カルデア由来とされる別の対応表（1〜8のみ・9は割り当てない）です。名前系の数（ディスティニー等）が変わります。"),
        new("なぜ無料サイトと数が違うことがあるの？",
            "名前の数は『ローマ字つづり』で決まるため、つづりの取り方（OH表記・長音・別名など）が違うと結果も変わります。また流派により対応表・マスターの扱い・Y判定・ライフパス算法が異なります。本ソフトは選んだ流派の規則で計算します。"),
        new("ヒドゥンパッションとカルミックレッスンは何が違うの？",
            "どちらも名前の数字の出現回数から見ます。最も多く現れる数がヒドゥンパッション（隠れた情熱・原動力）、1つも現れない数がカルミックレッスン（今生で練習するテーマ＝欠落数）です。"),
        new("パーソナルイヤーはなぜ毎年変わるの？",
            "パーソナルイヤーは『生まれ月＋生まれ日＋その年』の合計を還元して出すため、年が変わると数も変わり、1→9→1…と9年周期で巡ります。1で始め、4で固め、8で収穫し、9で手放す流れとされます。"),
    ];
}
