namespace PythonEditor
{
    /// <summary>
    /// How the user is told about what the code looks like.
    /// </summary>
    internal enum IndentReport
    {
        Off,
        Speech,
        Tones,
        /// <summary>
        /// Speech and tones used together.
        /// </summary>
        SpeechAndTones
    }
}
