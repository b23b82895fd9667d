/*
 * Attribute that tags a type with an integer priority, fixed when constructed.
 */
using System;

namespace Agile.Domain
{
	public class PriorityAttribute : Attribute
	{
		public PriorityAttribute(int priority)
		{
			Priority = priority;
		}

		public int Priority { get; private set; }
	}
}
