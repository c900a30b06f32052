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
    }
}
