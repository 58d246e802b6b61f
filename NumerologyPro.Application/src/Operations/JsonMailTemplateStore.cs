/*
 * The mail reading's fixed texts (greeting, closing, disclaimer), kept in one JSON file whose path
 * App passes in. The texts may hold {customerName} and {category}, which the callers fill. A
 * missing file, or a field the file leaves out, gives the default text.
 */
namespace NumerologyPro.Application.Operations;

/// <summary>メール鑑定の定型文（冒頭のあいさつ・結び・免責）。</summary>
public sealed record MailTemplateSet
{
    public string Greeting { get; init; } =
        "{customerName} 様\n\nいつもありがとうございます。\n数秘術の鑑定「{category}」を、以下にお届けいたします。";

    public string Closing { get; init; } =
        "最後までお読みいただき、ありがとうございました。\nご不明な点やご感想がございましたら、どうぞお気軽にこのメールへご返信ください。";

    public string Disclaimer { get; init; } =
        "※本鑑定は数秘術にもとづく傾向と可能性の整理であり、将来を断定するものではありません。医療・法律・投資などのご判断は各分野の専門家にご相談ください。";
}

public interface IMailTemplateStore
{
    MailTemplateSet Load();

    void Save(MailTemplateSet templates);
}

public sealed class JsonMailTemplateStore(string path) : IMailTemplateStore
{
    public MailTemplateSet Load() => JsonFile.Read<MailTemplateSet>(path);

    public void Save(MailTemplateSet templates) => JsonFile.Write(path, templates);
}
