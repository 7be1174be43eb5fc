/*
 * Prints Error and Info console entries as one JSON object per line, with type and msg fields, and
 * drops every other entry type. Entries marked Continue are buffered under a lock and printed
 * together with the next Write entry.
 */
using System;
using System.Text;
using Oblatix.ManicTime.Shared.ConsoleWriting;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Shared.ConsoleWriting
{
	public class JsonSerializedConsoleWriterOutput : IConsoleWriterOutput
	{
		private readonly object _syncRoot = new();
		private readonly StringBuilder _continueOutputBuffer = new();

		public void Write(ConsoleWriterEntryType entryType, string entry, ConsoleLineEnding lineEnding)
		{
			lock (_syncRoot)
			{
				if (entryType != ConsoleWriterEntryType.Error && entryType != ConsoleWriterEntryType.Info)
				{
					return;
				}

				// For example, "a" with Continue followed by "b" with Write prints msg "ab", and
				// the type comes from the last entry.
				_continueOutputBuffer.Append(entry);

				switch (lineEnding)
				{
					case ConsoleLineEnding.Write:
						Console.WriteLine(JsonConvert.SerializeObject(new
						{
							type = entryType.ToString(),
							msg = _continueOutputBuffer.ToString()
						}));
						_continueOutputBuffer.Clear();
						break;
					case ConsoleLineEnding.Continue:
						break;
					default:
						throw new ArgumentOutOfRangeException(nameof(lineEnding), lineEnding, null);
				}
			}
		}
	}
}
