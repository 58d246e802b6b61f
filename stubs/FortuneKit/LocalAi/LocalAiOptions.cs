/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): where a product's local AI model
 * lives and which environment variables switch it off or point at another model file.
 */
namespace FortuneKit.LocalAi;

public sealed record LocalAiOptions(
    string ProductName,
    string DisableEnvironmentVariable,
    string ModelPathEnvironmentVariable,
    string ModelFileName,
    string ModelUrl,
    string ModelSha256,
    long ModelFileBytes,
    string? ModelBasePathOverride);
