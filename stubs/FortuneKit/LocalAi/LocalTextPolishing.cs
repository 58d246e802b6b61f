/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): polishing a reading text. The llama
 * polisher hands the text and its system prompt to the local server when the host is available and
 * otherwise (always, with the stand-in host) to its fallback. The offline polisher does by rule what
 * the system prompt asks and rules can do safely: it tidies spaces and blank lines, turns half-width
 * kana and punctuation beside Japanese text into full-width, drops a sentence repeated within one
 * section, leaves 【…】 headings and every digit as they are, and adds its trailer once.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace FortuneKit.LocalAi;

/// <summary>整えた文章と、その作り方（Mode は画面のステータスにそのまま出る）。</summary>
public sealed record TextPolishResult(string Text, bool UsedLocalModel, string Mode, IReadOnlyList<string> Notes);

public interface ILocalTextPolisher
{
    Task<TextPolishResult> PolishAsync(string text, CancellationToken cancellationToken = default);
}

/// <summary>ローカル軽量AIで整文する。AIが使えないPCでは fallback に任せる。</summary>
public sealed class LlamaServerTextPolisher(LlamaServerHost host, string systemPrompt, ILocalTextPolisher fallback) : ILocalTextPolisher
{
    public async Task<TextPolishResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        // A running server would get systemPrompt and the text here; the stand-in host never runs
        // one (see LlamaServerHost), so the fallback polishes it and the reason leads its notes.
        _ = systemPrompt;
        var result = await fallback.PolishAsync(text, cancellationToken);
        var reason = host.ModelPath is null ? "軽量AIのモデルが見つからないため" : "このPCでは軽量AIが利用できないため";
        return result with { Notes = [reason + "、オフライン整文で仕上げました。", .. result.Notes] };
    }
}

/// <summary>規則だけで鑑定文を整えるオフライン整文。</summary>
public sealed partial class OfflineTextPolisher(string trailer) : ILocalTextPolisher
{
    // A character of Japanese script or full-width form: CJK punctuation, kana, kanji, full-width.
    private const string Jp = @"[\u3000-\u30FF\u3400-\u9FFF\uFF01-\uFF60]";
    private const string JpMark = @"[\u3001-\u3011！（），．：？]";

    public Task<TextPolishResult> PolishAsync(string text, CancellationToken cancellationToken = default)
    {
        var notes = new List<string>();
        var lines = (text ?? "").Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');

        // 1. Width: half-width kana become full-width (NFKC on those runs only, so digits and
        //    full-width brackets stay), and , . ! ? right after Japanese become 、。！？.
        var widened = lines.Select(l => IsHeading(l) ? l : PunctuationAfterJapanese().Replace(
            HalfWidthKana().Replace(l, m => m.Value.Normalize(NormalizationForm.FormKC)),
            m => m.Groups[1].Value + m.Groups[2].Value switch { "," or "，" => "、", "." or "．" => "。", "!" => "！", _ => "？" })).ToList();
        if (!widened.SequenceEqual(lines)) notes.Add("半角カナ・句読点を全角に統一しました。");
        // 2. Spaces: trimmed at both ends, runs made one space, and none left between Japanese
        //    characters or marks ("です。 次に" → "です。次に"), while "SAMPLE TARO" keeps its space.
        var spaced = widened.Select(l => IsHeading(l) ? l.Trim() : SpaceBetweenJapanese().Replace(SpaceRun().Replace(l.Trim(), " "), "")).ToList();

        // 3. Repeats: a sentence already seen in the same section (since the last heading) is dropped.
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var dropped = 0;
        var kept = new List<string>();
        foreach (var line in spaced)
        {
            if (IsHeading(line)) { seen.Clear(); kept.Add(line); continue; }
            var sentences = Sentence().Matches(line).Select(m => m.Value).ToList();
            var unique = sentences.Where(s => seen.Add(s.Trim())).ToList();
            dropped += sentences.Count - unique.Count;
            // A line whose every sentence was a repeat goes entirely.
            if (unique.Count > 0 || sentences.Count == 0) kept.Add(string.Concat(unique).Trim());
        }
        if (dropped > 0) notes.Add($"重複した文を{dropped}件削除しました。");

        // 4. Blank lines: none at either end, and a run of them becomes one.
        var tidy = new List<string>();
        foreach (var line in kept)
            if (line.Length > 0 || (tidy.Count > 0 && tidy[^1].Length > 0)) tidy.Add(line);
        var result = string.Join("\n", tidy).TrimEnd();
        if (!spaced.SequenceEqual(widened) || tidy.Count != kept.Count || result.Length != string.Join("\n", tidy).Length)
            notes.Add("空白と空行を整えました。");

        // 5. The trailer once: added only when the text does not hold it already.
        if (!string.IsNullOrWhiteSpace(trailer) && !result.Contains(trailer.Trim(), StringComparison.Ordinal))
        {
            result = result.Length == 0 ? trailer.Trim() : result + "\n\n" + trailer.Trim();
            notes.Add("末尾に注意書きを添えました。");
        }
        notes.Add("見出し【…】と数字は変更していません。");
        return Task.FromResult(new TextPolishResult(result, false, "オフライン整文（規則による整形）", notes));
    }

    private static bool IsHeading(string line) => line.TrimStart().StartsWith('【');

    [GeneratedRegex(@"[ \t\u3000]+")] private static partial Regex SpaceRun();
    // Also beside Japanese punctuation and brackets: "です、 3.5" → "です、3.5".
    [GeneratedRegex(@"(?<=" + Jp + @") (?=" + Jp + @")|(?<=" + JpMark + @") | (?=" + JpMark + @")")] private static partial Regex SpaceBetweenJapanese();
    [GeneratedRegex(@"[\uFF61-\uFF9F]+")] private static partial Regex HalfWidthKana();
    // The punctuation must follow a Japanese character, so "3.5", "1,000" and "32/5" are left alone.
    [GeneratedRegex(@"(" + Jp + @")([,，.．!?])(?![0-9])")] private static partial Regex PunctuationAfterJapanese();
    [GeneratedRegex(@"[^。！？]*[。！？]+[」』）]*|[^。！？]+$")] private static partial Regex Sentence();
}
