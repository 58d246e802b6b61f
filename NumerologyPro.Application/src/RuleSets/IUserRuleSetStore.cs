/*
 * Where the one user-defined calculation profile is kept. Load gives null when nothing usable is
 * stored. Declared beside the catalogue contract for the same reason.
 */
using NumerologyPro.Core.Domain;

namespace NumerologyPro.Rulesets;

public interface IUserRuleSetStore
{
    CalculationProfile? Load();
    void Save(CalculationProfile profile);
}
