namespace PythonEditor
{
    // Where and why the debugged program stopped, as PdbSession read it from pdb.
    internal sealed class DebugStop
    {
        public string File;
        public int Line;
        public string Function;
        /// <summary>The source line pdb shows after "-> ".</summary>
        public string Code;
        /// <summary>The value after "->" when a function returns, else null.</summary>
        public string ReturnValue;
        public bool Returning;
        public bool Finished;
        public int ExitStatus;
        public bool Exception;
        public string ExceptionText;
    }
}
