/*
 * Stand-in for the maker's shared kit (FortuneKit, not shipped): the gender of a birth profile.
 */
namespace FortuneKit.Domain;

public enum Gender
{
    Unspecified,
    Male,
    Female
}
