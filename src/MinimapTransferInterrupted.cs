/*
 * IOException subtype that carries a message and the inner exception that caused it.
 */
using System;
using System.IO;
internal sealed class MinimapTransferInterrupted : IOException { public MinimapTransferInterrupted(string message, Exception inner) : base(message, inner) { } }
