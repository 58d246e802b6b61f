/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): drafting a social-media post from a
 * reading. The llama generator would ask the local server; the stand-in host never runs one, so the
 * offline composer builds the post from the product's topic summary ("key: value" parts separated by
 * ／), its hashtag seeds and its forbidden terms (client names), within the post's length limit.
 */
using System.Text.RegularExpressions;

namespace FortuneKit.LocalAi;

/// <summary>
/// What a post is drafted from. MaxLength defaults to 140, the X limit for a Japanese post; the
/// forbidden terms (null when there are none) must not appear anywhere in the draft.
/// </summary>
public sealed record SocialPostRequest(string TopicSummary, IReadOnlyList<string> HashtagSeeds, IReadOnlyList<string>? ForbiddenTerms, int MaxLength = 140);

public sealed record SocialPostDraft(string Text, bool UsedLocalModel, string Mode);

public interface ISocialPostGenerator
{
    Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default);
}

/// <summary>ローカル軽量AIで投稿文を作る。AIが使えないPCではオフライン作成に任せる。</summary>
public sealed class LlamaServerSocialPostGenerator(LlamaServerHost host, OfflineSocialPostComposer offlineComposer) : ISocialPostGenerator
{
    public Task<SocialPostDraft> GenerateAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        if (host.IsAvailable()) throw new NotSupportedException("この代替ホストは軽量AIサーバーを起動しません。");
        return Task.FromResult(offlineComposer.Compose(request));
    }
}

/// <summary>鑑定要約・ハッシュタグ候補から規則で投稿文を組み立てる。禁止語（顧客名）は出さない。</summary>
public sealed partial class OfflineSocialPostComposer
{
    public SocialPostDraft Compose(SocialPostRequest request)
    {
        // A name is forbidden whole and by each part of two or more characters, so "サンプル 太郎"
        // also keeps "サンプル" and "太郎" out; longer terms are removed first.
        var forbidden = (request.ForbiddenTerms ?? [])
            .SelectMany(t => t.Split([' ', '\u3000'], StringSplitOptions.RemoveEmptyEntries).Where(p => p.Length >= 2).Append(t.Trim()))
            .Where(t => t.Length > 0).Distinct().OrderByDescending(t => t.Length).ToList();
        string Strip(string s)
        {
            while (forbidden.FirstOrDefault(t => s.Contains(t, StringComparison.OrdinalIgnoreCase)) is { } hit)
                s = s.Replace(hit, "", StringComparison.OrdinalIgnoreCase);
            return s.Trim();
        }

        // "ライフパスナンバー: 5" becomes "・ライフパスナンバー：5"; a part without a colon stays as it is.
        var lines = new List<string>();
        foreach (var part in request.TopicSummary.Split(['／', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var m = KeyValue().Match(part);
            var line = m.Success ? (Strip(m.Groups[2].Value) is { Length: > 0 } v ? $"・{Strip(m.Groups[1].Value)}：{v}" : "") : "・" + Strip(part);
            if (line.Length > 1) lines.Add(line);
        }
        var tags = request.HashtagSeeds.Select(s => "#" + Strip(Regex.Replace(s, @"[\s#＃]", ""))).Where(t => t.Length > 1).Distinct().ToList();

        // Over the limit, the closing line goes first, then hashtags from the last (one stays), then
        // summary lines from the last (one stays); what is still too long is cut with "…".
        string? closing = "詳しい鑑定はお気軽にご相談ください。";
        string Join() => string.Join("\n", new[] { "【鑑定メモ】" }.Concat(lines).Append(closing ?? "").Where(l => l.Length > 0)
            .Append(string.Join(" ", tags)).Where(l => l.Length > 0));
        if (Join().Length > request.MaxLength) closing = null;
        while (Join().Length > request.MaxLength && tags.Count > 1) tags.RemoveAt(tags.Count - 1);
        while (Join().Length > request.MaxLength && lines.Count > 1) lines.RemoveAt(lines.Count - 1);
        var text = Join();
        if (text.Length > request.MaxLength) text = text[..Math.Max(0, request.MaxLength - 1)] + "…";
        return new SocialPostDraft(text, false, "オフライン作成（鑑定要約から組み立て）");
    }

    [GeneratedRegex(@"^([^:：]+)[:：]\s*(.*)$")] private static partial Regex KeyValue();
}
