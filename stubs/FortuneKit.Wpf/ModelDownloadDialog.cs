/*
 * Stand-in for the maker's shared kit (FortuneKit.Wpf, not shipped): the dialog that would offer to
 * download the local AI model (about 1 GB) on first start. No model can be downloaded here, so it
 * shows nothing and downloads nothing: it only reports whether a model file is already in place
 * (where LlamaServerHost looks for it); without one the AI classes take their offline paths.
 */
using FortuneKit.LocalAi;

namespace FortuneKit.Wpf;

public static class ModelDownloadDialog
{
    /// <summary>True when the model file is present and the AI is not switched off by the options' variable.</summary>
    public static bool EnsureModel(LocalAiOptions options)
        => Environment.GetEnvironmentVariable(options.DisableEnvironmentVariable) is not ("1" or "true")
           && new LlamaServerHost(options).ModelPath is not null;
}
