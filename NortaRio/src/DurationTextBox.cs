using System;
using Avalonia.Controls;
using Avalonia.Input;

namespace NortaRio
{
    /// <summary>
    /// A text box whose digits are overwritten rather than typed in like normal text.
    /// </summary>
    public class DurationTextBox : TextBox
    {
        /// <summary>
        /// Use Avalonia's own TextBox template for the visuals.
        /// </summary>
        protected override Type StyleKeyOverride => typeof(TextBox);

        /// <summary>
        /// Typed characters never reach the base handler, so the field's length and separators stay
        /// fixed; a digit replaces the next digit at or after the caret.
        /// </summary>
        protected override void OnTextInput(TextInputEventArgs e)
        {
            // Marked handled before the checks, so letters and punctuation are swallowed rather
            // than inserted.
            e.Handled = true;
            if (IsReadOnly || string.IsNullOrEmpty(e.Text) || !char.IsDigit(e.Text[0]))
            {
                return;
            }

            string text = Text ?? "";
            // With a selection, only its first digit is overwritten; the rest of the selection is
            // left as it was.
            int index = Math.Min(SelectionStart, SelectionEnd);
            while (index < text.Length && !char.IsDigit(text[index]))
            {
                index++;
            }
            if (index >= text.Length)
            {
                return;
            }

            // For "01:30" with the caret before ':', typing 5 skips the separator and gives
            // "01:50" with the caret after the 5.
            SetText(text[..index] + e.Text[0] + text[(index + 1)..], index + 1);
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            // Other keys, such as arrows and Home, keep their normal behaviour.
            if (IsReadOnly || e.Key != Key.Back && e.Key != Key.Delete)
            {
                base.OnKeyDown(e);
                return;
            }
            e.Handled = true;

            string text = Text ?? "";
            int first = Math.Min(SelectionStart, SelectionEnd);
            int last = Math.Max(SelectionStart, SelectionEnd);
            if (first == last)
            {
                // Backspace works on the digit behind the cursor, Delete on the one in front of it,
                // and both move past the separators.
                if (e.Key == Key.Back)
                {
                    first--;
                    while (first >= 0 && !char.IsDigit(text[first]))
                    {
                        first--;
                    }
                    if (first < 0)
                    {
                        return;
                    }
                }
                else
                {
                    while (first < text.Length && !char.IsDigit(text[first]))
                    {
                        first++;
                    }
                    if (first >= text.Length)
                    {
                        return;
                    }
                }
                last = first + 1;
            }

            // Cleared digits become '0' rather than being removed, so "12:34" with all selected
            // becomes "00:00".
            char[] chars = text.ToCharArray();
            for (int i = first; i < last; i++)
            {
                if (char.IsDigit(chars[i]))
                {
                    chars[i] = '0';
                }
            }
            // Backspace leaves the caret where the cleared digit was, so repeated presses walk
            // left; Delete leaves it after, so repeated presses walk right.
            SetText(new string(chars), e.Key == Key.Back ? first : last);
        }

        /// <summary>
        /// Sets the text and places the caret, rather than leaving it at the end of the field.
        /// </summary>
        private void SetText(string text, int caret)
        {
            // Setting Text moves the caret, so the selection and caret are set afterwards.
            Text = text;
            SelectionStart = caret;
            SelectionEnd = caret;
            CaretIndex = caret;
        }
    }
}
