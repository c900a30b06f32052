using System;
using System.Windows.Forms;

namespace PythonEditor
{
    // The program's output and input fields, which speak through their Announcer.
    internal sealed class SpeakingTextBox : TextBox, ISpeaking
    {
        public readonly Announcer Announcer;

        public SpeakingTextBox()
        {
            Announcer = new Announcer(this, e => AccessibilityNotifyClients(e, -1));
        }

        public void Say(string message)
        {
            Announcer.Say(message);
        }

        // Mono's TextBox counts its lines from 1. These fields do not wrap, so a line is what
        // the newlines before the index end, everywhere.
        public override int GetLineFromCharIndex(int index)
        {
            string text = Text;
            int line = 0;
            for (int i = 0; i < Math.Min(index, text.Length); i++)
                if (text[i] == '\n') line++;
            return line;
        }
    }
}
