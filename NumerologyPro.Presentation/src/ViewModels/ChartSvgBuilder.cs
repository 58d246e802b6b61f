/*
 * Turns a computed numerology reading into standalone SVG strings, one static method per chart,
 * each appending elements to a StringBuilder inside a fixed viewBox. Build and BuildForReport pass
 * a ChartPresenter or its NumerologyChart to the chart methods and return the strings in display
 * order. The two calendar methods are called separately, with one month's list of days. Each chart
 * places its marks through small local functions that map a reduced digit to a height, an age to
 * an x position, or a digit to an angle around the wheel centre used by Point. The class keeps no
 * state beyond its colour constants.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Presentation.ViewModels;

/// <summary>
/// The 8 numerology charts. Every SVG emitted to the viewer is a procedural
/// chart that encodes a computed structure of the reading.
///   1. Core Number Board  2. Personal Year Cycle  3. Pinnacle/Challenge Timeline
///   4. LifeCycle 90y      5. Inclusion Grid       6. Planes
///   7. Life Essence Timeline  8. Number Wheel
/// </summary>
public static class ChartSvgBuilder
{
    // Palette: navy/gold/enji on cream.
    private const string Navy = "#232B4E";
    /// <summary>
    /// Gold marks master numbers and section headings in every chart, so a master value can be told
    /// apart from an ordinary one by colour alone.
    /// </summary>
    private const string Gold = "#B08534";
    /// <summary>
    /// Enji marks whatever is current, such as the current year, period or age marker, and also
    /// Sunday in the calendars.
    /// </summary>
    private const string Enji = "#8A2433";
    private const string Ink = "#1A1410";
    /// <summary>
    /// Line is the pale stroke shared by grid lines, card borders and bar outlines.
    /// </summary>
    private const string Line = "#D8CDB6";

    /// <summary>The three basic charts.</summary>
    public static IReadOnlyList<string> Build(ChartPresenter presenter) =>
        new[] { CoreNumberBoardSvg(presenter), PersonalYearCycleSvg(presenter.Chart),
                PinnacleTimelineSvg(presenter.Chart) };

    /// <summary>The 8 charts, in the viewer's appearance order.</summary>
    public static List<string> BuildForReport(
        ChartPresenter presenter, INumerologyCalculationEngine engine)
    {
        var chart = presenter.Chart;
        // The essence timeline starts one year before the current age;
        // both values are clamped at 0.
        var nowAge = System.Math.Max(0, chart.ReferenceDate.Year - chart.Input.BirthDate.Year);
        var essenceFromAge = System.Math.Max(0, nowAge - 1);

        // The first three entries are the same charts, in the same order, that Build returns, so
        // indices 0 to 2 agree between the two lists.
        return new List<string>
        {
            CoreNumberBoardSvg(presenter),
            PersonalYearCycleSvg(chart),
            PinnacleTimelineSvg(chart),
            LifeCycleTimelineSvg(chart, engine),
            InclusionGridSvg(chart),
            PlanesSvg(chart),
            EssenceTimelineSvg(chart, fromAge: essenceFromAge, count: 12),
            NumberWheelSvg(chart)
        };
    }

    // --- 1. コアナンバー盤 ----------------------------------------------------

    public static string CoreNumberBoardSvg(ChartPresenter p)
    {
        var sb = new StringBuilder();
        // Card draws a 140x120 tile on a 150x130 pitch, so column 2, row 1 lands at (310,140). It
        // writes into sb, so it may only be called after the opening svg tag has been appended.
        void Card(int col, int row, string title, string number, string sub)
        {
            int x = 10 + col * 150, y = 10 + row * 130;
            sb.Append($"<rect x='{x}' y='{y}' width='140' height='120' fill='#FBF7EE' stroke='{Line}' stroke-width='1.2'/>");
            sb.Append($"<text x='{x + 70}' y='{y + 26}' text-anchor='middle' font-size='12' fill='{Gold}'>{title}</text>");
            sb.Append($"<text x='{x + 70}' y='{y + 68}' text-anchor='middle' font-size='28' font-weight='bold' fill='{Navy}'>{number}</text>");
            sb.Append($"<text x='{x + 70}' y='{y + 98}' text-anchor='middle' font-size='10' fill='{Ink}'>{sub}</text>");
        }
        // The 460x280 viewBox fits the 3x2 tile grid: the last tile ends at x 450 and y 270, which
        // leaves a 10-unit margin.
        sb.Append("<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 460 280' font-family='serif'>");
        Card(0, 0, "ライフパス", p.LifePathLabel, p.LifePathTheme);
        Card(1, 0, "ディスティニー", p.ExpressionLabel, p.ExpressionTheme);
        Card(2, 0, "ソウル", p.SoulUrgeLabel, p.SoulUrgeTheme);
        Card(0, 1, "パーソナリティ", p.PersonalityLabel, p.PersonalityTheme);
        Card(1, 1, "バースデー", p.BirthdayLabel, p.BirthdayTheme);
        Card(2, 1, "マチュリティ", p.MaturityLabel, p.MaturityTheme);
        sb.Append("</svg>");
        return sb.ToString();
    }

    // --- 2. パーソナルイヤーサイクル -------------------------------------------

    public static string PersonalYearCycleSvg(NumerologyChart chart)
    {
        // 12-year window starting two years before the current year; the
        // current year is circled on the wave.
        var engine = new NumerologyCalculationEngine();
        // Starting two years back puts the reference year at index 2 of the 12 points, the third
        // dot from the left.
        int startYear = chart.ReferenceDate.Year - 2;
        var series = engine.PersonalYearSeries(chart, startYear, 12);
        var sb = new StringBuilder();
        double w = 640, h = 260;
        // Y maps a reduced digit onto 146 units above the baseline at 170. Digit 9 sits at y 24
        // and digit 3 at about 121.3. Only the height uses the reduced digit; the label above each
        // dot shows the unreduced Value.
        double Y(CoreNumber n) => 170 - 146 * NumberReducer.ReduceToSingleDigit(n.Value) / 9.0;
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {w} {h}' font-family='serif'>");
        sb.Append($"<line x1='{24 + 16}' y1='170' x2='{w - 16}' y2='170' stroke='{Line}' stroke-width='1'/>");
        // Guide lines are drawn only for the odd digits 1, 3, 5, 7 and 9, using the same height
        // formula as Y.
        for (int i = 1; i <= 9; i += 2)
        {
            double y = 170 - 146 * i / 9.0;
            sb.Append($"<line x1='{24 + 16}' y1='{y:0.#}' x2='{w - 16}' y2='{y:0.#}' stroke='{Line}' stroke-width='0.4'/>");
            sb.Append($"<text x='{24 + 8}' y='{y + 4:0.#}' text-anchor='end' font-size='10' fill='{Ink}'>{i}</text>");
        }
        // With 12 points the step is (640-80)/11, about 50.9, so the last dot lands at x 600.
        // Math.Max keeps the divisor at least 1 when the series has a single point.
        double step = (w - 80) / Math.Max(1, series.Count - 1);
        var path = new StringBuilder();
        for (int i = 0; i < series.Count; i++)
        {
            double x = 24 + 16 + i * step, y = Y(series[i].Number);
            // Path coordinates use the invariant culture so the path data always uses a dot as the
            // decimal separator.
            path.Append(i == 0 ? $"M{x.ToString("0.#", CultureInfo.InvariantCulture)},{y.ToString("0.#", CultureInfo.InvariantCulture)}" : $" L{x.ToString("0.#", CultureInfo.InvariantCulture)},{y.ToString("0.#", CultureInfo.InvariantCulture)}");
        }
        sb.Append($"<path d='{path}' fill='none' stroke='{Navy}' stroke-width='2.2'/>");
        for (int i = 0; i < series.Count; i++)
        {
            var pt = series[i];
            double x = 24 + 16 + i * step, y = Y(pt.Number);
            bool current = pt.Year == chart.ReferenceDate.Year;
            // Master status takes precedence over current for the fill. A current master year is
            // drawn gold, and only its larger radius (6 instead of 4) shows that it is current.
            string fill = pt.Number.IsMaster ? Gold : current ? Enji : Navy;
            sb.Append($"<circle cx='{x:0.#}' cy='{y:0.#}' r='{(current ? 6 : 4)}' fill='{fill}'/>");
            sb.Append($"<text x='{x:0.#}' y='{y - 10:0.#}' text-anchor='middle' font-size='12' font-weight='bold' fill='{fill}'>{pt.Number.Value}</text>");
            // Year labels are equally spaced under each point.
            sb.Append($"<text x='{x:0.#}' y='{h - 72}' text-anchor='middle' font-size='10' fill='{Ink}'>{pt.Year}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // --- 3. ピナクル・チャレンジ 年表 -----------------------------------------

    public static string PinnacleTimelineSvg(NumerologyChart chart)
    {
        var s = new StringBuilder();
        double w = 640, h = 220;
        s.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {w} {h}' font-family='serif'>");
        s.Append($"<text x='24' y='30' font-size='13' fill='{Gold}'>ピナクル（テーマ）</text>");
        s.Append($"<text x='24' y='134' font-size='13' fill='{Gold}'>チャレンジ（課題）</text>");
        // Ages are scaled over 0 to 81, and X clamps anything later to 81. For example, age 27
        // maps to 24 + 592*27/81, about 221.3. An open-ended final period is drawn to the right
        // edge at x 616.
        double maxAge = 81;
        double X(int ageValue)
        {
            double usable = w - 48;
            return 24 + usable * Math.Min(ageValue, maxAge) / maxAge;
        }
        int nowAge = Math.Max(0, chart.ReferenceDate.Year - chart.Input.BirthDate.Year);
        // ピナクル bars
        foreach (var pn in chart.Pinnacles)
        {
            double x1 = X(pn.StartAge), x2 = X(pn.EndAge ?? (int)maxAge);
            // A period counts as current when nowAge lies in its inclusive range, or anywhere from
            // its start onward when EndAge is null.
            bool current = nowAge >= pn.StartAge && (!pn.EndAge.HasValue || nowAge <= pn.EndAge);
            s.Append($"<rect x='{x1:0.#}' y='60' width='{x2 - x1:0.#}' height='46' fill='{(current ? "#EFE8D8" : "#FBF7EE")}' stroke='{Line}' stroke-width='1'/>");
            s.Append($"<text x='{(x1 + x2) / 2:0.#}' y='82' text-anchor='middle' font-size='17' font-weight='bold' fill='{(current ? Enji : Navy)}'>{pn.Number.Value}</text>");
            // When EndAge is null, the range label prints nothing after the dash.
            s.Append($"<text x='{(x1 + x2) / 2:0.#}' y='98' text-anchor='middle' font-size='9' fill='{Ink}'>{pn.StartAge}-{pn.EndAge}</text>");
        }
        // チャレンジ bars
        foreach (var ch in chart.Challenges)
        {
            double x1 = X(ch.StartAge), x2 = X(ch.EndAge ?? (int)maxAge);
            bool current = nowAge >= ch.StartAge && (!ch.EndAge.HasValue || nowAge <= ch.EndAge);
            s.Append($"<rect x='{x1:0.#}' y='150' width='{x2 - x1:0.#}' height='36' fill='{(current ? "#EFE8D8" : "#FFFFFF")}' stroke='{Line}' stroke-width='1'/>");
            s.Append($"<text x='{(x1 + x2) / 2:0.#}' y='174' text-anchor='middle' font-size='15' font-weight='bold' fill='{(current ? Enji : Navy)}'>{ch.Value}</text>");
        }
        // "now" marker
        double now = X(nowAge);
        // The dashed marker runs from y 48 to 194, so it crosses both the pinnacle row and the
        // challenge row at the current age.
        s.Append($"<line x1='{now:0.#}' y1='48' x2='{now:0.#}' y2='194' stroke='{Enji}' stroke-width='1.4' stroke-dasharray='4,3'/>");
        s.Append($"<text x='{now:0.#}' y='42' text-anchor='middle' font-size='10' fill='{Enji}'>イマ {nowAge}</text>");
        s.Append("</svg>");
        return s.ToString();
    }

    // --- 4. LifeCycle 90年 1-9輪のタイムライン --------------------------------

    /// <summary>The 90-year wave of the life cycle: the Personal Year digit of
    /// every year of age, the pinnacle bands below the wave and the challenges
    /// below them, with a marker at the current age.</summary>
    public static string LifeCycleTimelineSvg(NumerologyChart chart, INumerologyCalculationEngine engine)
    {
        // x maps ages 0 to 90 onto 50 to 736, about 7.6 units per year. The wave runs from y 150
        // for digit 1 up to y 40 for digit 9. Below it sit the pinnacle band (170 to 208) and the
        // challenge band, which starts at 214.
        const double maxAge = 90, left = 50, right = 736,
                     y9 = 40, y1 = 150, pinTop = 170, pinBot = 208, chalTop = 214;
        double X(double ageValue) => left + (right - left) * Math.Min(ageValue, maxAge) / maxAge;
        // WaveY interpolates linearly between the two ends: digit 5 gives 150 + (40-150)*4/8 = 95.
        double WaveY(int digit) => y1 + (y9 - y1) * (digit - 1) / 8.0;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 760 290' font-family='serif'>");
        // The loop includes 90, so there are ten vertical guides, at ages 0, 10 and so on up to
        // 90.
        for (int age = 0; age <= maxAge; age += 10)
        {
            double x = X(age);
            sb.Append($"<line x1='{x:0.#}' y1='{y9}' x2='{x:0.#}' y2='270' stroke='{Line}' stroke-width='0.4'/>");
            sb.Append($"<text x='{x:0.#}' y='284' text-anchor='middle' font-size='10' fill='{Ink}'>{age}</text>");
        }
        sb.Append($"<text x='42' y='{y9 + 4}' text-anchor='end' font-size='10' fill='{Gold}'>9</text>");
        sb.Append($"<text x='42' y='{y1 + 4}' text-anchor='end' font-size='10' fill='{Gold}'>1</text>");
        sb.Append($"<text x='{24 + 26}' y='28' font-size='11' fill='{Gold}'>パーソナルイヤー（9年周期）</text>");
        // 91 samples: one per year of age, 0 to 90.
        const int sampleCount = 91;
        // The series starts at the birth year, so sample i is the year the person turns i, and
        // X(i) places it at age i on the same axis as the bands below.
        var samples = engine.PersonalYearSeries(
            chart, chart.Input.BirthDate.Year, sampleCount);
        var path = new StringBuilder();
        for (int age = 0; age < samples.Count; age++)
        {
            double x = X(age), y = WaveY(NumberReducer.ReduceToSingleDigit(samples[age].Number.Value));
            path.Append(age == 0
                ? $"M{x.ToString("0.#", CultureInfo.InvariantCulture)},{y.ToString("0.#", CultureInfo.InvariantCulture)}"
                : $" L{x.ToString("0.#", CultureInfo.InvariantCulture)},{y.ToString("0.#", CultureInfo.InvariantCulture)}");
        }
        sb.Append($"<path d='{path}' fill='none' stroke='{Navy}' stroke-width='1.6'/>");
        // Years that start a new cycle (digit 1) get a gold dot on the wave.
        for (int i = 0; i < samples.Count; i++)
        {
            // Only samples whose reduced digit is 1 get a dot. It is drawn at WaveY(1), exactly
            // where the wave touches bottom in that year.
            if (NumberReducer.ReduceToSingleDigit(samples[i].Number.Value) != 1) continue;
            sb.Append($"<circle cx='{X(i):0.#}' cy='{WaveY(1):0.#}' r='2.4' fill='{Gold}'/>");
        }
        sb.Append($"<text x='50' y='{pinTop - 4}' font-size='11' fill='{Gold}'>ピナクル（人生4期のテーマ）</text>");
        int now = Math.Max(0, chart.ReferenceDate.Year - chart.Input.BirthDate.Year);
        foreach (var pinnacle in chart.Pinnacles)
        {
            double x1 = X(pinnacle.StartAge), x2 = X(pinnacle.EndAge ?? (int)maxAge);
            bool current = now >= pinnacle.StartAge && (pinnacle.EndAge == null || now <= pinnacle.EndAge);
            // Math.Max(1, ...) keeps a period of zero width visible as a 1-unit sliver, for
            // example one that starts at 90 or later and is clamped to x 736.
            sb.Append($"<rect x='{x1:0.#}' y='{pinTop}' width='{Math.Max(1, x2 - x1):0.#}' height='{pinBot - pinTop}' fill='{(current ? "#EFE8D8" : "#FBF7EE")}' stroke='{Line}' stroke-width='0.8'/>");
            sb.Append($"<text x='{(x1 + x2) / 2:0.#}' y='188' text-anchor='middle' font-size='15' font-weight='bold' fill='{(current ? Enji : Navy)}'>{pinnacle.Number.Value}</text>");
            sb.Append($"<text x='{(x1 + x2) / 2:0.#}' y='202' text-anchor='middle' font-size='8' fill='{Ink}'>{pinnacle.StartAge}-{pinnacle.EndAge}</text>");
        }
        sb.Append($"<text x='50' y='{chalTop - 4}' font-size='11' fill='{Gold}'>チャレンジ（課題）</text>");
        // chalBot is 246, and the now marker below ends at the same y so it stops at the challenge
        // row's bottom edge.
        const double chalBot = chalTop + 32;
        foreach (var ch in chart.Challenges)
        {
            double x1 = X(ch.StartAge), x2 = X(ch.EndAge ?? (int)maxAge);
            bool current = now >= ch.StartAge && (ch.EndAge == null || now <= ch.EndAge);
            sb.Append($"<rect x='{x1:0.#}' y='{chalTop}' width='{Math.Max(1, x2 - x1):0.#}' height='{chalBot - chalTop}' fill='{(current ? "#EFE8D8" : "#FFFFFF")}' stroke='{Line}' stroke-width='0.8'/>");
            sb.Append($"<text x='{(x1 + x2) / 2:0.#}' y='235' text-anchor='middle' font-size='14' font-weight='bold' fill='{(current ? Enji : Navy)}'>{ch.Value}</text>");
        }
        double nowLine = X(now);
        // The marker starts at y 36, just under its label at 32, so it also crosses the wave area
        // above the bands.
        sb.Append($"<line x1='{nowLine:0.#}' y1='36' x2='{nowLine:0.#}' y2='246' stroke='{Enji}' stroke-width='1.4' stroke-dasharray='4,3'/>");
        sb.Append($"<text x='{nowLine:0.#}' y='32' text-anchor='middle' font-size='10' fill='{Enji}'>イマ {now}</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    // --- 5. インクルージョン（ピタゴラス表） 9マス ----------------------------

    /// <summary>Inclusion grid (ピタゴラス表): present count with normalized intensity.</summary>
    public static string InclusionGridSvg(NumerologyChart chart)
    {
        // Cells are keyed by Number, so Compute must return at most one cell per number
        // (ToDictionary throws on duplicates), and the lookup at inclusion[n] needs a cell for
        // every digit 1 to 9.
        var inclusion = AdvancedNumerologyCalculator.Compute(chart).Inclusion
            .ToDictionary(c => c.Number);
        double w = 410, h = 296;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {w} {h}' font-family='serif'>");
        for (int n = 1; n <= 9; n++)
        {
            // Digits fill the 3x3 grid row by row. n=5 gives column 1, row 1 at (140,102); n=7
            // gives column 0, row 2 at (10,194).
            int col = (n - 1) % 3, row = (n - 1) / 3;
            int x = 10 + col * 130, y = 10 + row * 92;
            var cell = inclusion[n];
            // The background tint follows the Intensity string: '欠落' gets the pink tint and '突出'
            // the gold tint. The count's colour turns Enji whenever Count is zero, whatever
            // Intensity says.
            string bg = cell.Intensity == "欠落" ? "#FBEEF0" : (cell.Intensity == "突出" ? "#FBF3DC" : "#FBF7EE");
            string color = cell.Count == 0 ? Enji : (cell.Intensity == "突出" ? Gold : Navy);
            sb.Append($"<rect x='{x}' y='{y}' width='124' height='86' fill='{bg}' stroke='{Line}' stroke-width='1'/>");
            sb.Append($"<text x='{x + 14}' y='{y + 30}' font-size='15' font-weight='bold' fill='{Ink}'>{n}</text>");
            sb.Append($"<text x='{x + 130 - 18}' y='{y + 34}' text-anchor='end' font-size='26' font-weight='bold' fill='{color}'>{cell.Count}</text>");
            // Any Intensity other than the four listed strings falls through to the '標準' label.
            string inten = cell.Intensity switch { "欠落" => "ナシ", "突出" => "突出", "多い" => "多", "少ない" => "少", _ => "標準" };
            sb.Append($"<text x='{x + 14}' y='{y + 58}' font-size='11' fill='{Ink}'>{inten}</text>");
            sb.Append($"<text x='{x + 14}' y='{y + 76}' font-size='9' fill='#6B7280'>期待 {cell.Expected:0.#}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // --- 6. プレーン（4平面の強さ） -------------------------------------------

    /// <summary>Expression planes — letters counted against the widest plane.</summary>
    public static string PlanesSvg(NumerologyChart chart)
    {
        var profile = AdvancedNumerologyCalculator.Compute(chart);
        // Clamping the maximum to 1 keeps the bar division below from dividing by zero when no
        // plane has letters. Max itself needs a non-empty Planes list.
        int maxCount = Math.Max(1, profile.Planes.Max(p => p.LetterCount));
        // Any plane value other than the three named ones takes the default label.
        static string Kana(ExpressionPlane plane) => plane switch
        {
            ExpressionPlane.Physical => "カラダ",
            ExpressionPlane.Mental => "アタマ",
            ExpressionPlane.Emotional => "ココロ",
            _ => "ヒラメキ"
        };
        // The height grows with the number of planes: four planes give 16 + 4*48 = 208.
        double rowH = 48, pad = 16, w = 560, h = pad + profile.Planes.Count * rowH;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {w} {h}' font-family='serif'>");
        for (int i = 0; i < profile.Planes.Count; i++)
        {
            var pl = profile.Planes[i];
            double y = pad + i * rowH;
            // All bars share one scale: the 394 units left after a 166-unit margin, measured
            // against the largest count. A count of 6 against a maximum of 8 gives 295.5.
            double barW = (w - 166) * pl.LetterCount / maxCount;
            // Only the plane equal to DominantPlane is gold and fully opaque. When several planes
            // tie on count, only that one is highlighted.
            bool dom = pl.Plane == profile.DominantPlane;
            sb.Append($"<text x='86' y='{y + 15 + 5}' text-anchor='end' font-size='13' fill='{Ink}'>{Kana(pl.Plane)}</text>");
            // A zero-count plane still gets a 2-unit stub, and its text is placed after that same
            // clamped width so the label never overlaps the bar.
            sb.Append($"<rect x='96' y='{y}' width='{Math.Max(2, barW):0.#}' height='30' fill='{(dom ? Gold : Navy)}' opacity='{(dom ? 1.0 : 0.7)}'/>");
            sb.Append($"<text x='{96 + Math.Max(2, barW) + 8:0.#}' y='{y + 15 + 5}' font-size='12' fill='{Ink}'>{pl.LetterCount} - {pl.ReducedValue}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // --- 7. 人生の本質（各年エッセンス）1-9 -----------------------------------

    /// <summary>The 1..9 figure for a Life Essence timeline: the wave of yearly essence numbers, masters in gold, the current age highlighted, with each year's transit letters.</summary>
    public static string EssenceTimelineSvg(NumerologyChart chart, int fromAge, int count)
    {
        double maxX = 720;
        const double axisTop = 168;      // baseline y
        double span = 142;               // y(9)=26
        const double left = 40;
        // Same mapping as the personal-year wave, on a 142-unit span: digit 3 sits at about 120.7.
        // The dot label shows the unreduced Essence value.
        double Y(CoreNumber pt) => axisTop - span * NumberReducer.ReduceToSingleDigit(pt.Value) / 9.0;
        var series = EssenceTransitCalculator.Timeline(chart, fromAge, count);
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {maxX} 230' font-family='serif'>");
        sb.Append($"<line x1='{left}' y1='{axisTop}' x2='{maxX - 16}' y2='{axisTop}' stroke='{Line}' stroke-width='1'/>");
        for (int i = 1; i <= 9; i += 2)
        {
            double y = axisTop - span * i / 9.0;
            sb.Append($"<line x1='{left}' y1='{y:0.#}' x2='{maxX - 16}' y2='{y:0.#}' stroke='{Line}' stroke-width='0.4'/>");
            sb.Append($"<text x='{left - 8}' y='{y + 4:0.#}' text-anchor='end' font-size='10' fill='{Ink}'>{i}</text>");
        }
        // With an empty series only the axes and guides are drawn. The early return skips building
        // a path that would have no starting M command.
        if (series.Count == 0) { sb.Append("</svg>"); return sb.ToString(); }
        // The 640-unit plot width is split into equal gaps: 12 points give about 58.2 per step,
        // ending at x 680.
        double step = (maxX - left - 40) / Math.Max(1, series.Count - 1);
        int now = Math.Max(0, chart.ReferenceDate.Year - chart.Input.BirthDate.Year);
        var path = new StringBuilder();
        for (int i = 0; i < series.Count; i++)
        {
            double x = left + i * step, y = Y(series[i].Essence);
            path.Append(i == 0 ? $"M{x.ToString("0.#", CultureInfo.InvariantCulture)},{y.ToString("0.#", CultureInfo.InvariantCulture)}" : $" L{x.ToString("0.#", CultureInfo.InvariantCulture)},{y.ToString("0.#", CultureInfo.InvariantCulture)}");
        }
        sb.Append($"<path d='{path}' fill='none' stroke='{Navy}' stroke-width='2'/>");
        for (int i = 0; i < series.Count; i++)
        {
            var pt = series[i];
            double x = left + i * step, y = Y(pt.Essence);
            // The current point is matched on Age against the same year-difference age used
            // elsewhere. A window that leaves out that age highlights no point.
            bool current = pt.Age == now;
            string fill = pt.Essence.IsMaster ? Gold : (current ? Enji : Navy);
            sb.Append($"<circle cx='{x:0.#}' cy='{y:0.#}' r='{(current ? 6 : 4)}' fill='{fill}'/>");
            sb.Append($"<text x='{x:0.#}' y='{y - 10:0.#}' text-anchor='middle' font-size='12' font-weight='bold' fill='{fill}'>{pt.Essence.Value}</text>");
            sb.Append($"<text x='{x:0.#}' y='{axisTop + 16}' text-anchor='middle' font-size='9' fill='{Ink}'>{pt.Age}</text>");
            // Each point's transit letters are joined with dashes into one line beneath its age.
            var letters = string.Join("-", pt.Transits.Select(t => t.Letter));
            sb.Append($"<text x='{x:0.#}' y='{axisTop + 30}' text-anchor='middle' font-size='9' fill='#6B7280'>{letters}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // --- 8. ナンバーホイール（円環棒図） --------------------------------------

    /// <summary>Circular 1..9 wheel with linked core numbers and the current cycle.</summary>
    public static string NumberWheelSvg(NumerologyChart chart)
    {
        var sb = new StringBuilder();
        // cx and cy repeat the centre hard-coded in Point (240,230). The outer circle and the
        // digit ring stay aligned only while the two agree.
        const double cx = 240, cy = 230, rOuter = 175, rInner = 140;
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 480 460' font-family='serif'>");
        sb.Append($"<circle cx='{cx}' cy='{cy}' r='{rOuter}' fill='none' stroke='{Line}' stroke-width='0.6'/>");
        // ring of 1-9
        for (int n = 1; n <= 9; n++)
        {
            // Each digit's disc sits on the outer circle at radius 175, at the angle Point gives
            // for that digit.
            var (x, y) = Point(rOuter, n);
            sb.Append($"<circle cx='{x:0.#}' cy='{y:0.#}' r='13' fill='#FBF7EE' stroke='{Line}' stroke-width='1'/>");
            sb.Append($"<text x='{x:0.#}' y='{y + 4:0.#}' text-anchor='middle' font-size='12' fill='{Ink}'>{n}</text>");
        }
        // core numbers — grouped by digit and placed on a single inner radius.
        var cores = new[]
        {
            (Tag: "ライフ", Number: chart.LifePath), (Tag: "ディス", Number: chart.Expression),
            (Tag: "ソウル", Number: chart.SoulUrge), (Tag: "パーソ", Number: chart.Personality),
            (Tag: "バース", Number: chart.Birthday), (Tag: "マチュ", Number: chart.Maturity)
        };
        // Grouping by reduced digit means cores whose values reduce to the same digit share one
        // marker on the inner ring at radius 140.
        var grouped = cores.GroupBy(c => NumberReducer.ReduceToSingleDigit(c.Number.Value)).ToArray();
        // Values keeps only the distinct unreduced values. Two cores of 7 show a single 7, while
        // different values that reduce to the same digit are all shown.
        var positions = grouped.Select(g => (
            Digit: g.Key,
            Tags: g.Select(c => c.Tag).ToArray(),
            Values: g.Select(c => c.Number.Value).Distinct().ToArray(),
            HasMaster: g.Any(c => c.Number.IsMaster),
            Position: Point(rInner, g.Key))).ToArray();
        // Each digit is drawn as one marker holding all of its distinct values;
        // labels wider than two characters get a rounded pill. Dashed gold
        // lines join ライフ/ディス and ソウル/パーソ when they sit on
        // different markers, painted behind the markers.
        var positionByTag = new Dictionary<string, (double X, double Y)>();
        // Tags are unique across the six cores, so each one maps to exactly one marker centre.
        foreach (var g in positions)
            foreach (var tag in g.Tags) positionByTag[tag] = g.Position;
        // Links between two tags on the same marker are suppressed.
        void Bridge(string tagA, string tagB)
        {
            if (!positionByTag.TryGetValue(tagA, out var a) || !positionByTag.TryGetValue(tagB, out var b)) return;
            // Tags in the same group store the same coordinate tuple, so the 0.5-unit tolerance
            // always treats them as the same spot.
            if (Math.Abs(a.X - b.X) < 0.5 && Math.Abs(a.Y - b.Y) < 0.5) return;
            sb.Append($"<line x1='{a.X:0.#}' y1='{a.Y:0.#}' x2='{b.X:0.#}' y2='{b.Y:0.#}' stroke='{Gold}' stroke-width='1.4' stroke-dasharray='3,3'/>");
        }
        Bridge("ライフ", "ディス");
        Bridge("ソウル", "パーソ");
        foreach (var pos in positions)
        {
            var (x, y) = pos.Position;
            string fill = pos.HasMaster ? Gold : Navy;
            string label = string.Join("・", pos.Values);
            // A label of one or two characters fits the radius-16 circle. A label such as '2・11'
            // has four characters and gets a pill 16 + 4*8 = 48 units wide.
            if (label.Length <= 2)
                sb.Append($"<circle cx='{x:0.#}' cy='{y:0.#}' r='16' fill='{fill}'/>");
            else
            {
                int markerW = 16 + label.Length * 8;
                sb.Append($"<rect x='{x - markerW / 2.0:0.#}' y='{y - 13:0.#}' width='{markerW}' height='26' rx='13' fill='{fill}'/>");
            }
            sb.Append($"<text x='{x:0.#}' y='{y + 5:0.#}' text-anchor='middle' font-size='12' font-weight='bold' fill='#FFFFFF'>{label}</text>");
            // Tags are listed two per line below the marker, 12 units apart. Three tags give two
            // lines, the second holding a single tag.
            for (int i = 0; i * 2 < pos.Tags.Length; i++)
            {
                string legend = string.Join("・", pos.Tags.Skip(i * 2).Take(2));
                sb.Append($"<text x='{x:0.#}' y='{y + 27 + i * 12:0.#}' text-anchor='middle' font-size='9' fill='{Ink}'>{legend}</text>");
            }
        }
        // personal year cycle marker
        var py = chart.PersonalYear;
        int pyDigit = NumberReducer.ReduceToSingleDigit(py.Value);
        // The personal-year marker sits outside the ring at radius 205, at the angle of its
        // reduced digit, and is labelled with its full value.
        var (px, pyY) = Point(rOuter + 30, pyDigit);
        string pyFill = py.IsMaster ? Gold : "#C7B896";
        sb.Append($"<circle cx='{px:0.#}' cy='{pyY:0.#}' r='12' fill='{pyFill}' opacity='0.85'/>");
        sb.Append($"<text x='{px:0.#}' y='{pyY + 4:0.#}' text-anchor='middle' font-size='10' font-weight='bold' fill='{Ink}'>{py.Value}</text>");
        sb.Append($"<text x='{px:0.#}' y='{pyY + 22:0.#}' text-anchor='middle' font-size='8' fill='{Ink}'>イマ</text>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>A month calendar of Universal Day numbers: weekday columns,
    /// one cell per day with its Universal Day label and value.</summary>
    public static string UniversalCalendarSvg(
        System.Collections.Generic.IReadOnlyList<UniversalNumbers> days, int year, int month)
    {
        var first = new System.DateOnly(year, month, 1);
        // DayOfWeek converts to 0 for Sunday through 6 for Saturday, which is the column of the
        // first day in a Sunday-first grid.
        int leadings = (int)first.DayOfWeek;
        // The row count covers the leading blanks plus the listed days: 31 days after 5 blanks
        // need ceil(36/7) = 6 rows. This assumes days holds the month's days.
        int rows = (int)Math.Ceiling((days.Count + leadings) / 7.0);
        const int cellW = 88, cellH = 60, pad = 10, headH = 34;
        // The width is fixed at 636 (seven 88-unit columns plus 10 padding each side). Only the
        // height changes with the row count.
        int w = pad * 2 + cellW * 7;
        int h = headH + rows * cellH + 16;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {w} {h}' font-family='serif'>");
        string[] dow = { "日", "月", "火", "水", "木", "金", "土" };
        for (int c = 0; c < 7; c++)
        {
            // The Sunday header is Enji, Saturday is Navy, and the weekdays are Ink.
            sb.Append($"<text x='{pad + c * cellW + cellW / 2}' y='24' text-anchor='middle' font-size='13' fill='{(c == 0 ? Enji : c == 6 ? Navy : Ink)}'>{dow[c]}</text>");
        }
        foreach (var day in days)
        {
            // The cell comes from the day of the month, not from the day's position in the list.
            // With 5 leading blanks, day 10 is cell 14: column 0, row 2.
            int cell = leadings + day.Date.Day - 1;
            int col = cell % 7, row = cell / 7;
            int x = pad + col * cellW, y = headH + row * cellH;
            sb.Append($"<rect x='{x}' y='{y}' width='{cellW - 4}' height='{cellH - 4}' fill='#FFFFFF' stroke='{Line}' stroke-width='0.8'/>");
            sb.Append($"<text x='{x + 8}' y='{y + 18}' font-size='13' font-weight='bold' fill='{Ink}'>{day.Date.Day}</text>");
            sb.Append($"<text x='{x + cellW - 14}' y='{y + 18}' text-anchor='end' font-size='12' fill='{Navy}'>{day.UniversalDay.Label}</text>");
            sb.Append($"<text x='{x + 8}' y='{y + 40}' font-size='10' fill='{Gold}'>UD {day.UniversalDay.Value}</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    /// <summary>A month calendar of lucky days: weekday columns, marked cells.</summary>
    public static string DayCalendarSvg(IReadOnlyList<LuckyDay> days, int year, int month)
    {
        var first = new DateOnly(year, month, 1);
        int leadings = (int)first.DayOfWeek; // Sun-start column index
        // Rows are counted the same way as in the Universal Day calendar. Cells here are 64 tall
        // to make room for the extra master line.
        int rows = (int)Math.Ceiling((days.Count + leadings) / 7.0);
        const int cellW = 88, cellH = 64, pad = 10, headH = 34;
        int w = pad * 2 + cellW * 7;
        int h = headH + rows * cellH + 16;
        var sb = new StringBuilder();
        sb.Append($"<svg xmlns='http://www.w3.org/2000/svg' viewBox='0 0 {w} {h}' font-family='serif'>");
        string[] dow = { "日", "月", "火", "水", "木", "金", "土" };
        for (int c = 0; c < 7; c++)
        {
            sb.Append($"<text x='{pad + c * cellW + cellW / 2}' y='24' text-anchor='middle' font-size='13' fill='{(c == 0 ? Enji : c == 6 ? Navy : Ink)}'>{dow[c]}</text>");
        }
        foreach (var day in days)
        {
            // Cells are placed by day of month exactly as in the Universal Day calendar, so list
            // order does not affect the layout.
            int cell = leadings + day.Date.Day - 1;
            int col = cell % 7, row = cell / 7;
            int x = pad + col * cellW, y = headH + row * cellH;
            // The mark's colour is looked up from its symbol. Any other mark, including an empty
            // one, falls back to grey.
            string mark = day.Mark switch { "◎" => "#1F9D57", "○" => "#2F77C7", "☆" => Gold, "△" => "#D8943B", _ => "#6B7280" };
            // Master days get the gold tint here and the extra 'マスター' line below, so both tint and
            // text follow IsMasterDay.
            sb.Append($"<rect x='{x}' y='{y}' width='{cellW - 4}' height='{cellH - 4}' fill='{(day.IsMasterDay ? "#FBF3DC" : "#FFFFFF")}' stroke='{Line}' stroke-width='0.8'/>");
            sb.Append($"<text x='{x + 8}' y='{y + 18}' font-size='13' font-weight='bold' fill='{Ink}'>{day.Date.Day}</text>");
            sb.Append($"<text x='{x + cellW - 14}' y='{y + 18}' text-anchor='end' font-size='14' font-weight='bold' fill='{mark}'>{day.Mark}</text>");
            sb.Append($"<text x='{x + 8}' y='{y + 40}' font-size='13' font-weight='bold' fill='{Navy}'>{day.PersonalDayLabel}</text>");
            if (day.IsMasterDay)
                sb.Append($"<text x='{x + 8}' y='{y + 54}' font-size='9' fill='{Gold}'>マスター</text>");
        }
        sb.Append("</svg>");
        return sb.ToString();
    }

    // --- helpers --------------------------------------------------------------

    internal static double Angle(int digit) => ((digit - 1) * 40.0 - 90) * Math.PI / 180.0;
    /// <summary>
    /// Point converts a radius and digit into coordinates around the fixed centre (240,230). Angle
    /// starts digit 1 at -90 degrees, straight up, and adds 40 degrees per digit, so the nine
    /// digits close the circle clockwise. For digit 4 at radius 175 the angle is 30 degrees, giving
    /// about (391.6,317.5).
    /// </summary>
    internal static (double X, double Y) Point(double radius, int digit)
    {
        double a = Angle(digit);
        return (240 + radius * Math.Cos(a), 230 + radius * Math.Sin(a));
    }
}
