using NumerologyPro.Core.Domain;

namespace NumerologyPro.Core.Services
{
    /// <summary>姓名候補1件の算出結果。</summary>
    public sealed record NamingCandidate(
        string Input,
        string NormalizedSpelling,
        CoreNumber Expression,
        CoreNumber SoulUrge,
        CoreNumber Personality,
        bool MatchesTarget,
        bool HarmonizesWithOwner,
        string Comment);
}
