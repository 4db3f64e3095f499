/*
 * Internal exception that pairs a descriptive message with the inner exception that caused it.
 */
using System;

namespace RenriMex.NativeKit
{
    internal sealed class GamePatchException : Exception
    {
        public GamePatchException(string message, Exception inner) : base(message, inner) { }
    }
}
