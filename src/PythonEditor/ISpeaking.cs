namespace PythonEditor
{
    /// <summary>
    /// A view of the code makes itself speak through this interface, so that an editor pane
    /// speaks through the one speech of the window instead of each having its own.
    /// </summary>
    internal interface ISpeaking
    {
        /// <summary>Speak, stopping what is being spoken now.</summary>
        void Say(string message);
    }
}
