using System.Windows.Forms;

namespace CreditLock.Agent.Setup;

internal static class TextBoxExtensions
{
    extension(TextBox box)
    {
        /// <summary>
        /// net48's TextBox has no PlaceholderText; the cue text is kept in the box's Tag.
        /// </summary>
        public string PlaceholderText
        {
            get => box.Tag as string ?? string.Empty;
            set => box.Tag = value;
        }
    }
}
