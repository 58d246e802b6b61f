namespace NumerologyPro.Presentation.ViewModels;

// 보고서 행 뷰모델.

// 핵심수 행: 이름 / 해석 / 수 / 테마 / 키워드 / 마스터수 여부 / 부채 표시
public sealed record CoreNumberRow(string Name, string Reading, string NumberLabel, string Theme, string Keywords, bool IsMaster, string DebtMark);

// 알파벳 이름수 표: 문자 / 수 / 모음
public sealed record LetterRow(string Letter, string Value, string VowelMark);

// 숫자 분포: 숫자 / 개수 / 막대너비 / 설명
public sealed record DigitRow(string Digit, int Count, double BarWidth, string Note);

// 정점 행: 기간 / 수 / 테마 / 본문 / 현재 여부
public sealed record PinnacleRow(string Period, string NumberLabel, string Theme, string Guide, bool IsCurrent);

// 도전 행: 기간 / 값 / 본문 / 현재 여부
public sealed record ChallengeRow(string Period, string ValueLabel, string Guide, bool IsCurrent);

// 개인년수 행: 연도 / 나이 / 연수 / 테마 / 본문 / 현재 여부
public sealed record YearRow(string Year, string Age, string NumberLabel, string Theme, string Guide, bool IsCurrent);
