/*
 * Records one stack-trace hash and every time that trace was logged, one timestamp per merged
 * bundle.
 */
using System;
using System.Collections.Generic;

namespace Seldevel.ExceptionManagement
{
	public class ExceptionOccurrence
	{
        public List<DateTime> OccurrenceTimestamps { get; set; } = new List<DateTime>();

        public ExceptionOccurrence() { }

        public string ExceptionHash { get; set; }
	}
}
