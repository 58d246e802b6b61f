/*
 * Maps each numerology number to fixed Japanese texts through switch expressions, with one method
 * per role: theme, keywords, meaning, karmic debt, personal year, pinnacle, challenge and karmic
 * lesson. No method throws. Any number without a case gets a fallback text asking for
 * recalculation or naming the valid range, so an unreduced value such as 10 yields only that
 * fallback. Ranges differ by method: most cover 1–9 plus 11, 22 and 33, challenges cover 0–8,
 * lessons only 1–9, and karmic debt only 13, 14, 16 and 19. NamingAnalyzer reads Theme for its
 * personal comments.
 */
namespace NumerologyPro.Core.Services;

/// <summary>
/// 数秘学の数値辞書。マスターナンバーは数値を削らない。
/// </summary>
public static class NumberCatalog
{
    public static readonly int[] BaseNumbers = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
    public static readonly int[] MasterNumbers = { 11, 22, 33 };
    /// <summary>
    /// Lists the base numbers followed by the master numbers, written out by hand, so a change to
    /// either array needs the same change here.
    /// </summary>
    public static readonly int[] AllNumbers = { 1, 2, 3, 4, 5, 6, 7, 8, 9, 11, 22, 33 };
    /// <summary>
    /// These are the only values with their own KarmicDebtMeaning text; any other value reaches
    /// that method's fallback, which lists them.
    /// </summary>
    public static readonly int[] KarmicDebtNumbers = { 13, 14, 16, 19 };

    /// <summary>
    /// Master numbers keep their own entries, so 11 gets its own theme rather than that of 2, while
    /// a value such as 0 or 10 reaches the fallback.
    /// </summary>
    public static string Theme(int number) => number switch
    {
        1  => "自立・開始・リーダーシップ",
        2  => "協調・受容・パートナーシップ",
        3  => "表現・創造・社交",
        4  => "基盤・努力・安定",
        5  => "自由・変化・冒険",
        6  => "愛・調和・責任",
        7  => "内省・探求・分析",
        8  => "達成・実行・豊かさ",
        9  => "奉仕・完成・人道性",
        11 => "直感・啓示・感受性",
        22 => "構築・実現・大きな計画",
        33 => "奉仕・癒やし・無条件の愛",
        _  => "基礎数の再計算が必要です",
    };

    /// <summary>
    /// Covers the same twelve numbers as Theme, and its fallback wording differs only in lacking
    /// the closing sentence ending.
    /// </summary>
    public static string Keywords(int number) => number switch
    {
        1  => "独立・先導・決断・自己主張",
        2  => "協力・感受性・調整・支援",
        3  => "会話・楽観・創造・発信",
        4  => "構造化・勤勉・現実性・継続",
        5  => "変化・自由・冒険・適応力",
        6  => "愛情・責任・調和・奉仕",
        7  => "内省・研究・精神性・洞察",
        8  => "達成・管理・実行力・成果",
        9  => "慈悲・完成・奉仕・広い視野",
        11 => "直感・理想・感受性・ひらめき",
        22 => "構想・実現・建設・社会性",
        33 => "奉仕・教育・受容・癒やし",
        _  => "基礎数の再計算が必要",
    };

    public static string Meaning(int number) => number switch
    {
        1  => "先頭に立って物事を始める力を持つ数です。自分の判断で道を切り開くことに喜びを感じ、依存よりも自立を選びます。",
        2  => "人と人の間をつなぐ感受性の数です。相手の気持ちを汲み取り、対立を和らげる調整役として信頼されます。",
        3  => "言葉や作品で気持ちを表現する数です。明るさと遊び心があり、場の空気を軽くする発信力を持ちます。",
        4  => "土台を固めてコツコツ積み上げる数です。計画と継続を重んじ、現実的な手順で成果を形にします。",
        5  => "変化と自由を求める行動の数です。新しい環境や経験への適応が早く、行動範囲の広さが強みです。",
        6  => "身近な人への愛情と責任を担う数です。世話役・相談役を自然に引き受け、調和の取れた関係を育てます。",
        7  => "物事の本質を見極めようとする探求の数です。ひとりで考える時間を大切にし、深い専門性を築きます。",
        8  => "目標を実現へ運ぶ実行力の数です。組織や資源を動かす管理能力があり、成果と豊かさに縁があります。",
        9  => "全体を見渡して人のために動く完成の数です。広い視野と慈悲の心で、立場の違う人をまとめます。",
        11 => "鋭い直感とひらめきを持つマスターナンバーです。感受性が強く、理想を言葉にして人を導く役割を担います。",
        22 => "大きな構想を現実の形にするマスターナンバーです。理想と実務の両方を扱い、長期の建設に向きます。",
        33 => "無条件の愛と癒やしを象徴するマスターナンバーです。教える・支える・受け入れることに深い喜びを感じます。",
        _  => "対応表の範囲外の数です。再計算してください。",
    };

    /// <summary>
    /// Each text opens with the debt and its digit sum, e.g. 13 gives 1+3=4, and 19 gives 1+9=10,
    /// then 1+0=1.
    /// </summary>
    public static string KarmicDebtMeaning(int debt) => debt switch
    {
        13 => "13/4: 怠りを努力で取り戻すテーマとされます。地道な積み重ねと計画性を意識すると安定します。",
        14 => "14/5: 自由の使い方を学ぶテーマとされます。節度と柔軟さのバランスが鍵になります。",
        16 => "16/7: プライドの手放しと再生のテーマとされます。内省と謙虚さが転機を支えます。",
        19 => "19/1: 自立と相互扶助のバランスを学ぶテーマとされます。人に頼ること・頼られることの両方を大切にします。",
        _  => "カルミックデットには 13・14・16・19 が該当します。",
    };

    // ---- 個人年・ピナクル・チャレンジ・欠落数の指針文 ----
    public static string PersonalYearGuide(int number) => number switch
    {
        1  => "9年周期の始まりの年。新しいことを始めるほど、その後8年の流れが良くなります。迷ったら「始める」を選んでください",
        2  => "種が根を張る待機と協力の年。成果を急がず、人との関係を育てることが翌年以降の実りにつながります",
        3  => "表現と発信の年。学んだこと・作ったものを外へ出すほど評価と縁が広がります。楽しむことが最大の開運行動です",
        4  => "基盤固めの年。仕組みづくり・習慣づくり・コツコツの努力が最も報われます。地味でも逃げずに固めてください",
        5  => "変化と転機の年。引っ越し・転職・新しい出会いなど、流れが大きく動きます。変化を恐れず、ただし衝動的な決断は避けてください",
        6  => "愛と責任の年。家族・パートナー・身近な人との関係が主題になります。家庭や住まいを整えることが運を支えます",
        7  => "内省と学びの年。外へ広げるより、立ち止まって考え、専門性を深めることが向きます。一人の時間を恐れないでください",
        8  => "収穫と達成の年。これまでの努力が成果・収入・評価の形で返ってきます。実力に見合う対価を堂々と受け取ってください",
        9  => "完成と手放しの年。9年周期の締めくくりとして、終わったものを整理し、感謝で締めることが次の周期の助走になります",
        11 => "直感が冴える特別な年。ひらめき・出会い・気づきが多く訪れます。心の声に従う選択が流れに乗る鍵です",
        22 => "大きな構想に着手できる特別な年。長期計画の起点として、土台づくりに本気で取り組む価値があります",
        33 => "誰かのために動くことが自分を満たす特別な年。貢献・支援・教えることに縁が巡ります",
        _  => "数の再計算が必要です",
    };

    /// <summary>
    /// Covers the same twelve numbers as PersonalYearGuide, with the same recalculation fallback.
    /// </summary>
    public static string PinnacleGuide(int number) => number switch
    {
        1  => "自立と挑戦がテーマの期間。人に頼らず自分で決める経験が、この時期の最大の収穫になります",
        2  => "協力と人間関係がテーマの期間。支え合いの中で役割を見つけることが成長につながります",
        3  => "創造と表現がテーマの期間。好きなこと・得意なことを外へ出す機会に恵まれます",
        4  => "努力と基盤づくりがテーマの期間。地道さが試されますが、ここで築いた土台は生涯の財産になります",
        5  => "変化と自由がテーマの期間。環境が動きやすく、適応力と行動力が磨かれます",
        6  => "愛情と責任がテーマの期間。家族・結婚・身近な人のケアが人生の中心になりやすい時期です",
        7  => "内省と専門性がテーマの期間。学び直しや探求に向き、精神的に深まる時期です",
        8  => "達成と実りがテーマの期間。社会的な成功・経済的な成果に最も縁がある時期です",
        9  => "完成と奉仕がテーマの期間。これまでの経験を人のために活かすことが満足につながります",
        11 => "直感と精神性がテーマの特別な期間。感受性が増し、人を導く役割が巡ってきます",
        22 => "大きな構築がテーマの特別な期間。組織・事業・作品など、形に残るものを築く好機です",
        33 => "癒やしと貢献がテーマの特別な期間。見返りを求めない働きが大きな信頼に変わります",
        _  => "数の再計算が必要です",
    };

    /// <summary>
    /// Starts at 0, which no other table has, and stops at 8, so 9 and the master numbers reach the
    /// fallback.
    /// </summary>
    public static string ChallengeGuide(int number) => number switch
    {
        0 => "特定の課題が固定されない期間とされます。自由度が高い分、自分で目標を設定する力が試されます",
        1 => "自分の意見を持ち、主張する勇気が課題の期間。流されずに「私はこうしたい」と言う練習が成長になります",
        2 => "人への配慮と協調が課題の期間。繊細さに飲み込まれず、感じたことを穏やかに伝える力を育ててください",
        3 => "気持ちの表現が課題の期間。引っ込み思案や、逆に軽率な発言に注意し、言葉を磨くことが学びです",
        4 => "コツコツ続ける力が課題の期間。近道を探さず、手順どおりに積み上げる経験が自信になります",
        5 => "自由の使い方が課題の期間。変化への衝動と落ち着きのバランスを取る練習が必要です",
        6 => "責任と理想の折り合いが課題の期間。完璧な家庭・関係を求めすぎず、現実の相手を受け入れる学びです",
        7 => "孤独と向き合う力が課題の期間。一人の時間を恐れず、内面の声を聞く習慣が成長につながります",
        8 => "力とお金との付き合い方が課題の期間。成果を追う中で、手段と目的を取り違えない軸が試されます",
        _ => "数の再計算が必要です",
    };

    /// <summary>
    /// Only 1–9 have texts, and the fallback states that range instead of asking for recalculation.
    /// </summary>
    public static string KarmicLessonMeaning(int number) => number switch
    {
        1 => "自分で決めて踏み出す経験を通じて、自立性を育てるテーマです。",
        2 => "人の気持ちに寄り添い、協力して進める経験を積むテーマです。",
        3 => "気持ちを言葉にして伝える練習が成長につながるテーマです。",
        4 => "計画と継続の習慣づくりが課題になりやすいテーマです。",
        5 => "変化を恐れず新しい経験へ踏み出すことが学びになるテーマです。",
        6 => "身近な人への責任やケアと向き合うテーマです。",
        7 => "立ち止まって考える時間・学び直しが鍵になるテーマです。",
        8 => "お金・組織・成果との健全な付き合い方を学ぶテーマです。",
        9 => "自分以外の誰かのために動く経験が視野を広げるテーマです。",
        _ => "欠落数は 1〜9 の範囲で判定します。",
    };
}

/// <summary>
/// Immutable positional record gathering one number's label and its texts for each role together
/// with a master flag; records compare by value, so two entries with equal fields are equal.
/// </summary>
public sealed record NumberDictionaryEntry(
    int Number,
    string Label,
    string Theme,
    string Keywords,
    string Meaning,
    string AsLifePath,
    string AsExpression,
    string AsSoul,
    string AsPersonality,
    string AsPersonalYear,
    bool IsMaster);
