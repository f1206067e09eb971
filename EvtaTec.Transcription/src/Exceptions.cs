using System;
using System.IO;

namespace EvtaTec.Transcription
{
    /// <summary>
    /// The model file could not be saved: a file-system failure, told apart from a network one.
    /// </summary>
    public sealed class ModelFileException : IOException
    {
        public ModelFileException(string message, Exception inner) : base(message, inner)
        {
        }
    }

    /// <summary>
    /// The chosen model cannot run in this process.
    /// </summary>
    public sealed class ModelNotSupportedException : NotSupportedException
    {
        public ModelNotSupportedException(string message) : base(message)
        {
        }
    }
}
