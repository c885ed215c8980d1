/*
 * Declares an exception type that can only be built without arguments, so it carries the default
 * message from the base Exception.
 */
using System;
namespace RemoteControl {
    class NoMatchFoundException : Exception {
        public NoMatchFoundException() : base() { }
    }
}
