/*
 * Character classes; Chinese is value zero, so an unset category reads as Chinese.
 */
namespace ZenviRix.AuditSystem.Models;

public enum CharacterCategory
{
    Chinese, LatinLetter, Digit, FullWidthLatinLetter, FullWidthDigit,
    ChinesePunctuation, EnglishPunctuation, ArrowSymbol, CircledNumber,
    RomanNumeral, MathematicalSymbol, CurrencySymbol, UnitSymbol,
    BulletSymbol, Whitespace, ZeroWidthCharacter, ControlCharacter, OtherSymbol
}
