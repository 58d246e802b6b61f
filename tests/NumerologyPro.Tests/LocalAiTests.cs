/*
 * The local AI jobs through the kit classes as App.ConfigureServices wires them: the llama host on
 * NumerologyAppPlatform.LocalAi, the llama polisher with the offline polisher as fallback, the chat
 * service with the unavailable guidance, and the llama social-post generator with the offline
 * composer. NumerologyAppPlatform.cs cannot be linked in yet (it also names the data and security
 * kit), so its values are copied here. Every test points NUMEROLOGY_PRO_LLM_MODEL at a temporary
 * path, so no real user folder is looked at; the variables are restored afterwards, and all tests
 * that set them stay in this one class so they never run side by side.
 */
using FortuneKit.Application.Operations;
using FortuneKit.Domain;
using FortuneKit.LocalAi;
using NumerologyPro.Core.Domain;
using NumerologyPro.Core.Services;

namespace NumerologyPro.Tests;

public sealed class LocalAiTests : IDisposable
{
    // NumerologyAppPlatform.LocalAi, OfflinePolisherTrailer and ChatUnavailableGuidance as App uses them.
    private static readonly LocalAiOptions AppOptions = new(
        "NumerologyPro", "NUMEROLOGY_PRO_DISABLE_LLM", "NUMEROLOGY_PRO_LLM_MODEL", "qwen2.5-1.5b-instruct-q4_k_m.gguf",
        "https://huggingface.co/Qwen/Qwen2.5-1.5B-Instruct-GGUF/resolve/main/qwen2.5-1.5b-instruct-q4_k_m.gguf",
        "6a1a2eb6d15622bf3c96857206351ba97e1af16c30d7a74ee38970e434e9407e", 1_117_320_736L, null);
    private const string Trailer = "本鑑定は数秘術上の傾向整理としてお読みください。";
    private const string Guidance = "このPCでは軽量AIが利用できないため、AIによる回答はできません。操作方法は「お読みください」ガイド、占いの用語は「流派・マスタ」→「用語辞典」をご覧ください。";

    private readonly string _dir = Directory.CreateTempSubdirectory("np-localai-").FullName;
    private readonly string? _savedModel = Environment.GetEnvironmentVariable("NUMEROLOGY_PRO_LLM_MODEL");
    private readonly string? _savedDisable = Environment.GetEnvironmentVariable("NUMEROLOGY_PRO_DISABLE_LLM");

    public LocalAiTests()
    {
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_LLM_MODEL", Path.Combine(_dir, "absent.gguf"));
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DISABLE_LLM", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_LLM_MODEL", _savedModel);
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DISABLE_LLM", _savedDisable);
        Directory.Delete(_dir, true);
    }

    private static PolishReadingTextUseCase PolishUseCase() => new(new LlamaServerTextPolisher(
        new LlamaServerHost(AppOptions), "あなたは数秘術の鑑定文を整える日本語の編集者です。", new OfflineTextPolisher(Trailer)));

    private static GenerateSocialPostUseCase SocialUseCase() =>
        new(new LlamaServerSocialPostGenerator(new LlamaServerHost(AppOptions), new OfflineSocialPostComposer()));

    [Fact]
    public async Task Polish_SectionedReading_IsTidiedOfflineWithHeadingsNumbersAndOneTrailer()
    {
        var input = "【ライフパス 32/5（人生の幹・運命数）】\r\n" +
                    "  変化と自由を求める行動の数です。 新しい環境に馴染みやすいﾀｲﾌﾟです.\n" +
                    "変化と自由を求める行動の数です。\n\n\n" +
                    "【パーソナルイヤー 1】\n" +
                    "今年は1の年です,  3.5か月ごとに見直すと良い流れです!\n";

        var result = await PolishUseCase().ExecuteAsync(input);

        Assert.Equal("【ライフパス 32/5（人生の幹・運命数）】\n" +
                     "変化と自由を求める行動の数です。新しい環境に馴染みやすいタイプです。\n\n" +
                     "【パーソナルイヤー 1】\n" +
                     "今年は1の年です、3.5か月ごとに見直すと良い流れです！\n\n" + Trailer, result.Text);
        Assert.False(result.UsedLocalModel);
        Assert.StartsWith("オフライン整文", result.Mode);
        Assert.Contains("重複した文を1件削除しました。", result.Notes);
        Assert.Contains("軽量AIのモデルが見つからないため、オフライン整文で仕上げました。", result.Notes);
        // Polishing the result again changes nothing: the trailer is not added a second time.
        Assert.Equal(result.Text, (await PolishUseCase().ExecuteAsync(result.Text)).Text);
    }

    [Fact]
    public async Task AskAssistant_WithAiUnavailable_AnswersWithTheGuidance()
    {
        var useCase = new AskAiAssistantUseCase(new LocalAiChatService(new LlamaServerHost(AppOptions), Guidance));

        var answer = await useCase.ExecuteAsync("あなたは数秘術ソフトのアシスタントです。", "マスターナンバーって何ですか？");

        Assert.Equal(new AiChatAnswer(Guidance, false), answer);
    }

    [Fact]
    public async Task SocialPost_OnComputedChart_HoldsNumbersAndHashtagsButNoClientName()
    {
        // SAMPLE TARO, 1985-06-15, in 2026: life path 23+6+6=35→8, destiny 21+18=39→12→3,
        // soul A1+E5+A1+O6=13→4, personal year 6+6+10=22 (kept as a master number).
        var chart = new NumerologyCalculationEngine().Compute(
            new BirthProfile("サンプル 太郎", "さんぷる たろう", "SAMPLE TARO", "", new DateOnly(1985, 6, 15), Gender.Male),
            new CalculationProfile("pythagorean-base", "ピタゴラス式"), new DateOnly(2026, 3, 1));
        // The topic summary as ShellViewModel.BuildSocialPostTopicSummary writes it; the theme was
        // typed with the client's name in it.
        var summary = $"占術: 数秘術／鑑定テーマ: サンプル太郎さんの転職／ライフパスナンバー: {chart.LifePath.Value}" +
                      $"／ディスティニーナンバー: {chart.Expression.Value}／ソウルナンバー: {chart.SoulUrge.Value}" +
                      $"／パーソナルイヤー（{chart.ReferenceDate.Year}年）: {chart.PersonalYear.Value}";

        var draft = await SocialUseCase().ExecuteAsync(new SocialPostRequest(summary, ["数秘術", "#占い"], [chart.Input.DisplayName]));

        Assert.Equal("【鑑定メモ】\n・占術：数秘術\n・鑑定テーマ：さんの転職\n・ライフパスナンバー：8\n・ディスティニーナンバー：3\n" +
                     "・ソウルナンバー：4\n・パーソナルイヤー（2026年）：22\n詳しい鑑定はお気軽にご相談ください。\n#数秘術 #占い", draft.Text);
        Assert.False(draft.UsedLocalModel);
        Assert.DoesNotContain("太郎", draft.Text);
    }

    [Fact]
    public void Host_IsNotAvailable_WhenDisabledOrWhenTheModelIsAbsent()
    {
        var host = new LlamaServerHost(AppOptions);
        Assert.Null(host.ModelPath);
        Assert.False(host.IsAvailable());

        var model = Path.Combine(_dir, "model.gguf");
        File.WriteAllText(model, "gguf");
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_LLM_MODEL", model);
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_DISABLE_LLM", "1");
        Assert.Equal(model, host.ModelPath);
        Assert.False(host.IsAvailable());
    }

    [Fact]
    public void Host_WithoutModelVariable_FindsTheModelUnderTheBasePathOverride()
    {
        Environment.SetEnvironmentVariable("NUMEROLOGY_PRO_LLM_MODEL", null);
        File.WriteAllText(Path.Combine(_dir, AppOptions.ModelFileName), "gguf");

        var host = new LlamaServerHost(AppOptions with { ModelBasePathOverride = _dir });

        Assert.Equal(Path.Combine(_dir, AppOptions.ModelFileName), host.ModelPath);
    }

    [Fact]
    public async Task SocialPost_OverTheLengthLimit_DropsClosingThenHashtagsThenLastLines()
    {
        // In full: 6+7+12+10 summary characters, an 18-character closing and 12 of hashtags on six
        // lines make 70. Without the closing 51, with one hashtag 43, without the soul line 32, and
        // without the life path line 19, which fits in 30.
        var draft = await SocialUseCase().ExecuteAsync(new SocialPostRequest(
            "占術: 数秘術／ライフパスナンバー: 8／ソウルナンバー: 4", ["数秘術", "占い", "開運"], null, MaxLength: 30));

        Assert.Equal("【鑑定メモ】\n・占術：数秘術\n#数秘術", draft.Text);
    }

    [Fact]
    public async Task UseCases_RefuseBlankInput()
    {
        await Assert.ThrowsAsync<ArgumentException>(() => PolishUseCase().ExecuteAsync("  \n"));
        await Assert.ThrowsAsync<ArgumentException>(() => SocialUseCase().ExecuteAsync(new SocialPostRequest(" ", ["数秘術"], null)));
    }
}
