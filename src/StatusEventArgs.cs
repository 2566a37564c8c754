/*
 * Carries a status message to handlers; a null message becomes empty.
 */
using System;

namespace Drasaza
{
	public sealed class StatusEventArgs : EventArgs
	{
		public string Message { get; private set; }
		public StatusEventArgs(string message) { Message = message ?? string.Empty; }
	}
}
