/*
 * The product's default practitioner profile: the brand and disclaimer printed on reports until
 * the practitioner saves their own.
 */
using FortuneKit.Application.Operations;

namespace NumerologyPro.Application.Operations;

public static class NumerologyBranding
{
    public static PractitionerProfile DefaultProfile { get; } = new(
        Brand: "NumerologyPro 数秘術鑑定",
        Disclaimer: "・本書は数秘術にもとづく傾向と可能性の整理であり、将来を断定するものではありません。\n・医療・法律・投資などの判断は、各分野の専門家にご相談ください。");
}
