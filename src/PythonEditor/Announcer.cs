using System;
using System.Windows.Forms;

namespace PythonEditor
{
    // Speaks through the screen reader of a text field: the message becomes the field's
    // accessible name for a moment, announced with a name change, and then the field's own
    // name comes back without an event, so nothing is read twice.
    internal sealed class Announcer
    {
        private readonly Control owner;
        private readonly Action<AccessibleEvents> notify;
        private readonly Timer restore = new Timer { Interval = 1500 };
        private string baseName;

        /// <summary>notify raises an event through the owner's protected
        /// AccessibilityNotifyClients.</summary>
        public Announcer(Control owner, Action<AccessibleEvents> notify)
        {
            this.owner = owner;
            this.notify = notify;
            restore.Tick += (s, e) =>
            {
                restore.Stop();
                owner.AccessibleName = baseName;
            };
            owner.Disposed += (s, e) => restore.Dispose();
        }

        /// <summary>The field's accessible name at rest, such as "Code: file.py".</summary>
        public string BaseName
        {
            get { return baseName; }
            set
            {
                baseName = value;
                // A message being spoken keeps the name until its pause is over.
                if (!restore.Enabled) owner.AccessibleName = value;
            }
        }

        // A new message replaces one that has not yet been put back.
        public void Say(string message)
        {
            restore.Stop();
            owner.AccessibleName = message;
            notify(AccessibleEvents.NameChange);
            restore.Start();
        }
    }
}
