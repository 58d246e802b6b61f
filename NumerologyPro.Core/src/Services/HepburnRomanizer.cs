/*
 * Turns a kana reading (hiragana or katakana) into a passport-style Hepburn spelling in capitals,
 * the draft of the numerology spelling: long vowels are not written (おう, おお → O; うう → U;
 * ー dropped), ん before B, M or P becomes M, っ doubles the next consonant (T before CH), and
 * words stay apart by one space. Anything that is not kana is left out, so input without kana
 * gives "".
 */
using System.Text;

namespace NumerologyPro.Core.Services;

public static class HepburnRomanizer
{
    private static readonly Dictionary<string, string> Syllables = BuildSyllables();

    /// <summary>"けいじ たろう" → "KEIJI TARO"; "いのうえ こうじ" → "INOUE KOJI"; "ホンマ" → "HOMMA".</summary>
    public static string ToRomaji(string? kana)
    {
        // Katakana to hiragana, so one table serves both.
        var text = new string((kana ?? "").Select(c => c is >= 'ァ' and <= 'ヶ' ? (char)(c - 0x60) : c).ToArray());
        var words = new List<string>();
        foreach (var word in text.Split([' ', '　', '・', '\t'], StringSplitOptions.RemoveEmptyEntries))
        {
            var sb = new StringBuilder();
            var doubleNext = false;
            for (var i = 0; i < word.Length; i++)
            {
                var c = word[i];
                if (c == 'っ') { doubleNext = true; continue; }
                if (c == 'ん')
                {
                    var next = i + 1 < word.Length ? Syllable(word, i + 1, out _) : null;
                    sb.Append(next is not null && next[0] is 'b' or 'm' or 'p' ? 'm' : 'n');
                    continue;
                }
                var roman = Syllable(word, i, out var length);
                if (roman is null) continue; // ー and anything that is not kana
                // A long vowel (o+う, o+お, u+う) is not written unless a vowel kana follows (いのうえ keeps its U).
                var following = i + length < word.Length ? word[i + length] : '\0';
                if (sb.Length > 0 && ((roman == "u" && sb[^1] is 'o' or 'u') || (roman == "o" && sb[^1] == 'o')) && "あいうえお".IndexOf(following) < 0)
                {
                    i += length - 1;
                    continue;
                }
                if (doubleNext) sb.Append(roman.StartsWith("ch", StringComparison.Ordinal) ? 't' : roman[0]);
                doubleNext = false;
                sb.Append(roman);
                i += length - 1;
            }
            if (sb.Length > 0) words.Add(sb.ToString().ToUpperInvariant());
        }
        return string.Join(" ", words);
    }

    /// <summary>The romaji of the two-kana (きゃ, ふぁ …) or one-kana syllable at index, or null.</summary>
    private static string? Syllable(string word, int index, out int length)
    {
        length = 2;
        if (index + 1 < word.Length && Syllables.TryGetValue(word.Substring(index, 2), out var pair)) return pair;
        length = 1;
        return Syllables.GetValueOrDefault(word[index].ToString());
    }

    private static Dictionary<string, string> BuildSyllables()
    {
        var table = new Dictionary<string, string>();
        void Row(string kana, string romaji)
        {
            var parts = romaji.Split(' ');
            for (var i = 0; i < kana.Length; i++) table[kana[i].ToString()] = parts[i];
        }
        Row("あいうえおぁぃぅぇぉ", "a i u e o a i u e o");
        Row("かきくけこがぎぐげご", "ka ki ku ke ko ga gi gu ge go");
        Row("さしすせそざじずぜぞ", "sa shi su se so za ji zu ze zo");
        Row("たちつてとだぢづでど", "ta chi tsu te to da ji zu de do");
        Row("なにぬねのはひふへほ", "na ni nu ne no ha hi fu he ho");
        Row("ばびぶべぼぱぴぷぺぽ", "ba bi bu be bo pa pi pu pe po");
        Row("まみむめもやゆよゃゅょ", "ma mi mu me mo ya yu yo ya yu yo");
        Row("らりるれろわゐゑをゎゔ", "ra ri ru re ro wa i e o wa vu");
        foreach (var (kana, head) in new[] { ("き", "ky"), ("ぎ", "gy"), ("し", "sh"), ("じ", "j"), ("ち", "ch"), ("ぢ", "j"), ("に", "ny"), ("ひ", "hy"), ("び", "by"), ("ぴ", "py"), ("み", "my"), ("り", "ry") })
        {
            table[kana + "ゃ"] = head + "a";
            table[kana + "ゅ"] = head + "u";
            table[kana + "ょ"] = head + "o";
        }
        foreach (var (pair, romaji) in new[] { ("ふぁ", "fa"), ("ふぃ", "fi"), ("ふぇ", "fe"), ("ふぉ", "fo"), ("てぃ", "ti"), ("でぃ", "di"), ("しぇ", "she"), ("じぇ", "je"), ("ちぇ", "che"), ("うぃ", "wi"), ("うぇ", "we"), ("ゔぁ", "va"), ("ゔぃ", "vi"), ("ゔぇ", "ve"), ("ゔぉ", "vo") })
        {
            table[pair] = romaji;
        }
        return table;
    }
}
