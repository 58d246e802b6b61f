/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the host that would run a local
 * llama server on the product's model file (about 1 GB, downloaded from the internet on first use).
 * Neither the server nor the model can be had here, so this stand-in only finds where the model file
 * would be (the options' model-path variable, else ModelBasePathOverride, else the per-user folder)
 * and honours the options' disable variable. It starts no server and downloads nothing, so
 * IsAvailable() is always false here and the AI classes beside it take their offline paths.
 */
namespace FortuneKit.LocalAi;

/// <summary>ローカル軽量AI（llama サーバー）のホスト。この代替実装はサーバーを起動しない。</summary>
public sealed class LlamaServerHost(LocalAiOptions options)
{
    /// <summary>
    /// The model file found, or null when none is there. A path in the model-path variable is used
    /// alone (no fallback), e.g. NUMEROLOGY_PRO_LLM_MODEL=D:\m.gguf; otherwise the file name is looked
    /// for in ModelBasePathOverride or %LOCALAPPDATA%\{ProductName}\models.
    /// </summary>
    public string? ModelPath
    {
        get
        {
            var fromEnvironment = Environment.GetEnvironmentVariable(options.ModelPathEnvironmentVariable);
            var path = !string.IsNullOrWhiteSpace(fromEnvironment)
                ? fromEnvironment.Trim()
                : Path.Combine(options.ModelBasePathOverride
                    ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), options.ProductName, "models"),
                    options.ModelFileName);
            return File.Exists(path) ? path : null;
        }
    }

    /// <summary>
    /// False when the disable variable is set (any value but "0" or "false"), when the model file is
    /// absent, and, in this stand-in, always: no llama server is run here.
    /// </summary>
    public bool IsAvailable()
    {
        var disable = Environment.GetEnvironmentVariable(options.DisableEnvironmentVariable)?.Trim();
        if (!string.IsNullOrEmpty(disable) && disable != "0" && !disable.Equals("false", StringComparison.OrdinalIgnoreCase))
            return false;
        if (ModelPath is null)
            return false;
        // The server itself would be started and health-checked here; the stand-in has none.
        return false;
    }
}
