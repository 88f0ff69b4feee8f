using System;

namespace Synotec.Common.Utils
{
	/// <summary>
	/// An object that adds what it knows of its state to an exception being logged.
	/// </summary>
	public interface IErrorContext
	{
		void AddContextToExceptionData(Exception e);
	}
}
