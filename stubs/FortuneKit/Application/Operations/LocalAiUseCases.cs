/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the use cases through which the
 * shell reaches the local AI services: polishing a reading text, asking the assistant and drafting a
 * social post. Each refuses blank input, then hands the work to the service App registers.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Application.Operations;

/// <summary>鑑定文・台本をAI（またはオフライン整文）で整える。</summary>
public sealed class PolishReadingTextUseCase(ILocalTextPolisher polisher)
{
    public Task<TextPolishResult> ExecuteAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(text);
        return polisher.PolishAsync(text, cancellationToken);
    }
}

/// <summary>AIアシスタントに質問する（systemPrompt は製品が組み立てる）。</summary>
public sealed class AskAiAssistantUseCase(ILocalAiChat chat)
{
    public Task<AiChatAnswer> ExecuteAsync(string systemPrompt, string question, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(question);
        return chat.AskAsync(systemPrompt, question.Trim(), cancellationToken);
    }
}

/// <summary>鑑定要約からSNS投稿の下書きを作る。</summary>
public sealed class GenerateSocialPostUseCase(ISocialPostGenerator generator)
{
    public Task<SocialPostDraft> ExecuteAsync(SocialPostRequest request, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(request.TopicSummary);
        return generator.GenerateAsync(request, cancellationToken);
    }
}
