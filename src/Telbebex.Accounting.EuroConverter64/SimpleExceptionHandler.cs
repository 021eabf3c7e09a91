using System;
using Telbebex.Framework.Core.Interfaces.Common;

namespace Telbebex.Accounting.EuroConverter64
{
	/// <summary>
	/// Проста имплементация на ICustomExceptionHandler, която не показва диалогови прозорци.
	/// </summary>
	internal class SimpleExceptionHandler : ICustomExceptionHandler
	{
		/// <summary>
		/// Always returns false and shows no window, whatever the exception or policy name.
		/// </summary>
		public bool HandleException(Exception exception, string policyName)
		{
			// В подножен процес не показваме UI за грешки
			return false;
		}
	}
}
