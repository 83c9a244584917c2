/*
 * Holds the persisted log's contents: the latest bundle per stack trace and each trace's
 * occurrence record.
 */
using System.Collections.Generic;

namespace Seldevel.ExceptionManagement
{
	public class ExceptionLogState
	{
        public List<ExceptionBundle> Bundles { get; set; } = new List<ExceptionBundle>();

        public List<ExceptionOccurrence> Occurrences { get; set; } = new List<ExceptionOccurrence>();
	}
}
