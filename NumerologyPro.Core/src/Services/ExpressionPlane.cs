/*
 * Four life-area planes, with implicit values zero through three.
 */
namespace NumerologyPro.Core.Services;

/// <summary>
/// Planes of expression (life areas).
/// </summary>
public enum ExpressionPlane
{
    Physical,
    Mental,
    Emotional,
    Intuitive
}
