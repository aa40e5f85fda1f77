/*
 * Maps a virtual-key code, with the shift and caps-lock state, to the character a US keyboard
 * would type, or null for any key not listed.
 */
namespace PackingEvidence.Core.Input;

/// <summary>
/// Virtual key to character for the US keyboard layout, shift-aware and caps-lock aware.
/// </summary>
public static class UsLayout
{
    /// <summary>
    /// Letter codes are cast straight to the uppercase character, and adding 32 gives lowercase.
    /// Shift XOR caps lock picks the case, so both on gives lowercase. Shifted digit-row keys index
    /// the symbol string by their offset, so offset 1 gives '!'. Numpad keys ignore shift and map
    /// to the digit with the same offset.
    /// </summary>
    public static char? ToChar(int vk, bool shift, bool capsLock) =>
        vk switch
        {
            >= (int)VirtualKey.LetterBase and <= (int)VirtualKey.LetterLast =>
                (char)(shift ^ capsLock ? vk : vk + 32),
            >= (int)VirtualKey.DigitBase and <= (int)VirtualKey.DigitLast =>
                shift ? ")!@#$%^&*("[vk - (int)VirtualKey.DigitBase] : (char)vk,
            >= (int)VirtualKey.NumpadBase and <= (int)VirtualKey.NumpadLast => (char)(
                (int)VirtualKey.DigitBase + vk - (int)VirtualKey.NumpadBase),
            (int)VirtualKey.Space => ' ',
            (int)VirtualKey.Multiply => '*',
            (int)VirtualKey.Add => '+',
            (int)VirtualKey.Subtract => '-',
            (int)VirtualKey.Decimal => '.',
            (int)VirtualKey.Divide => '/',
            (int)VirtualKey.OemSemicolon => shift ? ':' : ';',
            (int)VirtualKey.OemPlus => shift ? '+' : '=',
            (int)VirtualKey.OemComma => shift ? '<' : ',',
            (int)VirtualKey.OemMinus => shift ? '_' : '-',
            (int)VirtualKey.OemPeriod => shift ? '>' : '.',
            (int)VirtualKey.OemQuestion => shift ? '?' : '/',
            (int)VirtualKey.OemTilde => shift ? '~' : '`',
            (int)VirtualKey.OemOpenBracket => shift ? '{' : '[',
            (int)VirtualKey.OemPipe => shift ? '|' : '\\',
            (int)VirtualKey.OemCloseBracket => shift ? '}' : ']',
            (int)VirtualKey.OemQuotes => shift ? '"' : '\'',
            _ => null
        };
}
