/*
 * Groups a rule-set id and display name with the method choices a calculation engine reads. Only
 * the id and name must be supplied; each option left out takes its enum's first member, which is
 * also that enum's zero value.
 */
namespace NumerologyPro.Core.Domain;

/// <summary>
/// Methods/options that cannot stay hard-coded if the app must serve multiple traditions.
/// </summary>
public sealed record CalculationProfile(
    string RuleSetId,
    string DisplayName,
    LetterMapMode LetterMap = LetterMapMode.Pythagorean,
    MasterNumberMode MasterNumber = MasterNumberMode.Keep112233,
    YClassificationMode YClassification = YClassificationMode.AlwaysConsonant,
    LifePathMethod LifePath = LifePathMethod.DigitSumAll,
    KarmicDebtMode KarmicDebt = KarmicDebtMode.Detect,
    BirthdayNumberMode BirthdayNumber = BirthdayNumberMode.PreserveMaster,
    PersonalCycleMode PersonalCycle = PersonalCycleMode.PreserveMaster);

/// <summary>
/// Enum members here have implicit values counting from zero, so inserting or reordering members
/// shifts any stored numeric value and changes which member default returns.
/// </summary>
public enum LetterMapMode
{
    Pythagorean,

    Chaldean
}

public enum MasterNumberMode
{
    Keep112233,
    Keep1122,
    ReduceAll
}

public enum YClassificationMode
{
    AlwaysConsonant,
    VowelWhenIsolated
}

public enum LifePathMethod
{
    /// <summary>
    /// Sum all birth day/month/year digits, then preserve master/reduce according to mode.
    /// </summary>
    DigitSumAll,

    /// <summary>
    /// Reduce full day, full month, full year separately, then reduce their sum.
    /// </summary>
    ComponentReduce
}

public enum KarmicDebtMode
{
    Detect,
    None
}

public enum BirthdayNumberMode
{
    PreserveMaster,
    SingleDigit
}

public enum PersonalCycleMode
{
    PreserveMaster,
    SingleDigit
}
