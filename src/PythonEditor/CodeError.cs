namespace PythonEditor
{
    // One error found in the code: by the syntax check, in a traceback, or while debugging.
    // Plain fields, because the window moves Line when lines are inserted or deleted.
    internal sealed class CodeError
    {
        public string File;
        /// <summary>1-based; Column is 1-based too, 0 when unknown.</summary>
        public int Line, Column;
        /// <summary>"syntax", "debug", or anything else for an error while running.</summary>
        public string Kind;
        public string Message;
        /// <summary>Python's full report.</summary>
        public string Details;
    }
}
