namespace PythonEditor
{
    // One frame of pdb's "where" output. Named like System.Diagnostics.StackFrame, but this
    // namespace's type is the one found first.
    internal sealed class StackFrame
    {
        public string File;
        public int Line;
        public string Function;
        /// <summary>The frame pdb marks with "&gt;", where the program is now.</summary>
        public bool Current;
    }
}
