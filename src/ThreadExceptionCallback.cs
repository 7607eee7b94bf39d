using System;

namespace IxbeNia
{
	/// <summary>
	/// Method called if an exception occurs during AutoDisable processing.  Runs on seperate thread
	/// </summary>
	/// <param name="e"></param>
	public delegate void ThreadExceptionCallback(Exception e);
}
