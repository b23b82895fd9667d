/*
 * Tags a command handler class with an integer priority, which is handed to the PriorityAttribute
 * base constructor.
 */
using System;

namespace Agile.Domain.Commands
{
	[AttributeUsage(AttributeTargets.Class)]
	public class CommandHandlerPriorityAttribute : PriorityAttribute
	{
		public CommandHandlerPriorityAttribute(int priority) : base(priority)
		{
		}
	}
}
