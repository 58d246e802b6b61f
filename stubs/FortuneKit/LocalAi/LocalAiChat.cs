/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the AI assistant's chat. Only a
 * running llama server could answer, and the stand-in host never runs one, so the service answers
 * every question with the product's guidance for a PC without the AI.
 */
namespace FortuneKit.LocalAi;

/// <summary>アシスタントの回答。UsedLocalModel が false なら AI ではなく案内文。</summary>
public sealed record AiChatAnswer(string Text, bool UsedLocalModel);

public interface ILocalAiChat
{
    Task<AiChatAnswer> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default);
}

/// <summary>ローカル軽量AIとの対話。AIが使えないPCでは unavailableGuidance を返す。</summary>
public sealed class LocalAiChatService(LlamaServerHost host, string unavailableGuidance) : ILocalAiChat
{
    public Task<AiChatAnswer> AskAsync(string systemPrompt, string question, CancellationToken cancellationToken = default)
    {
        // A server would be sent systemPrompt and question; the stand-in host never reports one.
        _ = systemPrompt;
        if (host.IsAvailable()) throw new NotSupportedException("この代替ホストは軽量AIサーバーを起動しません。");
        return Task.FromResult(new AiChatAnswer(unavailableGuidance, false));
    }
}
