using System.Windows.Forms;

namespace PythonEditor
{
    // The code editor: plain text in a rich text control, which takes Tab itself so that
    // MainForm can indent, and speaks through its Announcer.
    internal sealed class CodeEditor : RichTextBox, ISpeaking
    {
        public readonly Announcer Announcer;

        public CodeEditor()
        {
            AcceptsTab = true;
            WordWrap = false;
            HideSelection = false;
            DetectUrls = false;
            Announcer = new Announcer(this, e => AccessibilityNotifyClients(e, -1));
        }

        // Mono's rich text box counts each line break of the selection twice in SelectionLength;
        // the selected text itself is right.
        public override int SelectionLength => SelectedText.Length;

        public void Say(string message)
        {
            Announcer.Say(message);
        }
    }
}
